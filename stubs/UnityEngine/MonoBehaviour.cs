// Stand-in for Unity's engine: MonoBehaviour as a plain empty base class. Unity's own ticking of
// components is played by the caller (see example/).
namespace UnityEngine {
    public class MonoBehaviour {
    }
}
