// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// keyboard input, set by the host.
//
// Host-facing: Input.Press(key) / Input.Release(key) hold or let go a key. GetKey follows the held
// state; GetKeyDown (GetKeyUp) is true from the Press (Release) until the end of the next frame
// that EngineLoop.Frame runs, i.e. while Time.frameCount is the call's frame count or the one after.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> downAt = new Dictionary<KeyCode, int>();
        static readonly Dictionary<KeyCode, int> upAt = new Dictionary<KeyCode, int>();

        public static void Press(KeyCode key) { if (held.Add(key)) downAt[key] = Time.frameCount; }
        public static void Release(KeyCode key) { if (held.Remove(key)) upAt[key] = Time.frameCount; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Edge(downAt, key);
        public static bool GetKeyUp(KeyCode key) => Edge(upAt, key);

        static bool Edge(Dictionary<KeyCode, int> at, KeyCode key) =>
            at.TryGetValue(key, out int f) && (Time.frameCount == f || Time.frameCount == f + 1);

        internal static void Reset() { held.Clear(); downAt.Clear(); upAt.Clear(); }
    }
}
