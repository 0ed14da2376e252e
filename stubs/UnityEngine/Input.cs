// Stand-in for the Unity engine's keyboard input (UnityEngine.dll can't be had here).
// The host presses keys for one frame with PressKeys; GetKeyDown answers for that frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return s_keysDown.Contains(key);
        }

        /// <summary>Stand-in only: the keys that went down this frame; those of the frame before are released.</summary>
        public static void PressKeys(params KeyCode[] keys)
        {
            s_keysDown.Clear();
            s_keysDown.UnionWith(keys);
        }
    }

    /// <summary>Unity's numbers for the keys that are used.</summary>
    public enum KeyCode
    {
        None = 0,
        G = 103,
        H = 104,
        J = 106,
        K = 107,
        L = 108,
        P = 112
    }
}
