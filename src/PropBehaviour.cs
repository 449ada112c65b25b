using UnityEngine;

/// <summary>
/// The prop's Unity component, referenced by PropPrototype.prefab.
/// </summary>
public class PropBehaviour : MonoBehaviour {
}
