// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// scenes with a build index, and the application's render hook.
//
// Host-facing: SceneManager.LoadScene(buildIndex[, mode]) opens a new scene and makes it the
// active one; with Single (the default) the objects of the other scenes go first, save those kept
// by DontDestroyOnLoad. New root GameObjects join the active scene. At start, and after
// EngineLoop.Reset, the active scene has build index 0.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }

        public int buildIndex => SceneManager.scenes.TryGetValue(handle, out int i) ? i : -1;
        public bool IsValid() => SceneManager.scenes.ContainsKey(handle);
        public string name => handle == SceneManager.DontDestroyHandle ? "DontDestroyOnLoad" : IsValid() ? "Scene" + buildIndex : null;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (Object o in Object.live)
                if (o is GameObject g && !g.destroyed && g.transform.parentRef == null && g.sceneHandle == handle) roots.Add(g);
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        // Scene handle -> build index; the DontDestroyOnLoad scene has index -1.
        internal const int DontDestroyHandle = -1;
        internal static readonly Dictionary<int, int> scenes = new Dictionary<int, int>();
        static int nextHandle;
        internal static int ActiveHandle { get; private set; }

        static SceneManager() => Reset();

        public static Scene GetActiveScene() => new Scene(ActiveHandle);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (Object o in Object.live.ToArray())
                    if (o is GameObject g && !g.destroyed && g.transform.parentRef == null && g.sceneHandle != DontDestroyHandle)
                        g.DestroyNow();
                foreach (int h in new List<int>(scenes.Keys)) if (h != DontDestroyHandle) scenes.Remove(h);
            }
            int handle = nextHandle++;
            scenes[handle] = sceneBuildIndex;
            ActiveHandle = handle;
        }

        internal static void Reset()
        {
            scenes.Clear();
            scenes[DontDestroyHandle] = -1;
            scenes[1] = 0;
            nextHandle = 2;
            ActiveHandle = 1;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public static partial class Application
    {
        public static event UnityAction onBeforeRender;
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }
}
