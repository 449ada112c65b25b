// Stand-in for Unity's engine: the part of UnityEngine.Mathf that src/ calls.
using System;

namespace UnityEngine {
    public static class Mathf {
        public static int Min(int a, int b) {
            return Math.Min(a, b);
        }
    }
}
