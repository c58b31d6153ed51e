// Stand-in for the Unity engine (UnityEngine.dll), written from the plug-in's calls only:
// the frame loop, life-cycle messages, coroutines, Time and Debug.
//
// Host-facing loop API:
//   EngineLoop.Frame(float dt = 1/60f)   one frame: clock, pending Start, fixed steps (FixedUpdate,
//                                        physics step, WaitForFixedUpdate), Update, coroutines,
//                                        LateUpdate, Application.onBeforeRender, Camera.onPreCull,
//                                        OnGUI (one pass, for GUILayout calls), WaitForEndOfFrame, then the queued Destroy calls.
//   EngineLoop.Frames(int n, float dt = 1/60f)   n frames.
//   EngineLoop.Reset()                   destroys every GameObject, stops all coroutines, resets
//                                        the clock, input, GUI presets, Camera.main, gravity and
//                                        the layer matrix, and the scenes.
//   EngineLoop.Errors                    exceptions thrown by messages and coroutines (the engine
//                                        logs them and goes on; Debug.LogException records them).
// Fixed steps run while Time.fixedTime < Time.time, Time.fixedTime advancing by
// Time.fixedDeltaTime each step (so about 5 fixed steps per 6 frames at 60 fps and 0.02 s).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Frame(dt); }

        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledTime += dt;
            Time.frameDeltaTime = dt;
            Time.time += Time.frameDeltaTime;

            foreach (MonoBehaviour mb in Behaviours())
                if (mb.awoken && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    if (Messages.Send(mb, Messages.Kind.Start) is IEnumerator e) mb.StartCoroutine(e);
                }

            while (Time.fixedTime < Time.time && Time.fixedDeltaTime > 0f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try
                {
                    Broadcast(Messages.Kind.FixedUpdate);
                    Physics.Step(Time.fixedDeltaTime);
                    Resume(Phase.Fixed);
                }
                finally { Time.inFixedTimeStep = false; }
            }

            Broadcast(Messages.Kind.Update);
            Resume(Phase.Update);
            Broadcast(Messages.Kind.LateUpdate);

            Application.RaiseBeforeRender();
            Camera.RaisePreCull();
            Broadcast(Messages.Kind.OnGUI);
            Resume(Phase.EndOfFrame);

            // Unity says object destruction happens after the current Update loop but always
            // before rendering. Here queued Destroy calls only run at the very end of the frame,
            // after onBeforeRender, onPreCull, OnGUI and end-of-frame coroutines, so those
            // callbacks still see objects destroyed earlier in the frame.
            var due = doomed.FindAll(p => p.Value <= Time.time);
            doomed.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) if (!p.Key.destroyed) p.Key.DestroyNow();
        }

        public static void Reset()
        {
            foreach (Object o in Object.live.ToArray())
                if (o is GameObject g && !g.destroyed && g.transform.parentRef == null) g.DestroyNow();
            routines.Clear();
            doomed.Clear();
            Errors.Clear();
            Time.Reset();
            Input.Reset();
            GUILayout.Reset();
            Camera.main = null;
            Physics.Reset();
            SceneManagement.SceneManager.Reset();
        }

        static List<MonoBehaviour> Behaviours()
        {
            var l = new List<MonoBehaviour>();
            foreach (Object o in Object.live) if (o is MonoBehaviour mb) l.Add(mb);
            return l;
        }

        static void Broadcast(Messages.Kind kind)
        {
            foreach (MonoBehaviour mb in Behaviours())
                if (mb.started && !mb.destroyed && mb.isActiveAndEnabled) Messages.Send(mb, kind);
        }

        internal static void QueueDestroy(Object o, float at) => doomed.Add(new KeyValuePair<Object, float>(o, at));

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            routines.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            routines.Remove(co);
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in routines.ToArray()) if (co.owner == (object)owner) Stop(co);
        }

        enum Phase { Update, Fixed, EndOfFrame }

        static void Resume(Phase phase)
        {
            foreach (Coroutine co in routines.ToArray())
            {
                if (co.done) continue;
                if (Object.IsNull(co.owner) || !co.owner.gameObject.activeInHierarchy) { Stop(co); continue; }
                if (Ready(co, phase)) Advance(co);
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            object w = co.wait;
            switch (phase)
            {
                case Phase.Fixed: return w is WaitForFixedUpdate;
                case Phase.EndOfFrame: return w is WaitForEndOfFrame;
            }
            if (w is WaitForFixedUpdate || w is WaitForEndOfFrame) return false;
            if (w is Coroutine inner) return inner.done;
            if (Time.frameCount <= co.waitFrame) return false;
            if (w is WaitForSeconds) return Time.time >= co.waitUntil;
            return true;
        }

        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(co);
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                if (y is WaitForSeconds s) co.waitUntil = Time.time + s.seconds;
                return;
            }
        }
    }

    // Life-cycle messages found by name on the component's class and its bases (any access).
    internal static partial class Messages
    {
        internal enum Kind { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }
        static readonly Dictionary<Type, MethodInfo[]> cache = new Dictionary<Type, MethodInfo[]>();

        static MethodInfo[] For(Type type)
        {
            if (cache.TryGetValue(type, out var found)) return found;
            string[] names = Enum.GetNames(typeof(Kind));
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) { found[i] = m; break; }
                }
            cache[type] = found;
            return found;
        }

        internal static object Send(MonoBehaviour mb, Kind kind)
        {
            MethodInfo m = For(mb.GetType())[(int)kind];
            if (m == null) return null;
            try { return m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        // A component now on an active object: Awake once, then OnEnable when enabled.
        internal static void Activated(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Send(mb, Kind.Awake);
            }
            if (mb.enabledValue && !mb.destroyed && mb.gameObject.activeInHierarchy) Send(mb, Kind.OnEnable);
        }

        // The object's hierarchy turned active or inactive: Awake/OnEnable or OnDisable down the tree
        // (children whose own activeSelf is off are skipped: their state did not change).
        internal static void HierarchyActivated(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (active) Activated(c);
                else if (c is MonoBehaviour mb && !mb.destroyed && mb.awoken)
                {
                    if (mb.enabledValue) Send(mb, Kind.OnDisable);
                    EngineLoop.StopAll(mb);
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelfValue && !child.destroyed) HierarchyActivated(child.gameObject, active);
        }
    }

    // Field-by-field copy of a component for Instantiate: engine bookkeeping left alone, references
    // to objects of the copied hierarchy moved to their copies, arrays and lists copied likewise.
    internal static partial class Fields
    {
        internal static void Copy(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                // Unity's Instantiate copies only serialized fields, and private fields without
                // SerializeField come back at their defaults. This stub copies every instance
                // field of any access, so copies also carry private runtime state.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object c) ? c : o;
                case Array a:
                    {
                        var copy = (Array)a.Clone();
                        if (!a.GetType().GetElementType().IsValueType)
                            for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                        return copy;
                    }
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, src.Count);
                bool refs = !type.GetGenericArguments()[0].IsValueType;
                foreach (object item in src) copy.Add(refs ? Remap(item, map) : item);
                return copy;
            }
            // Any other reference, such as a Serializable class instance or a dictionary, is
            // shared between the original and its copy. Unity's Instantiate gives a serializable
            // class field a new instance of its own.
            return value;
        }
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal int waitFrame;
        internal float waitUntil;
        internal bool done;
    }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public static partial class Time
    {
        internal static float frameDeltaTime;
        internal static bool inFixedTimeStep;
        public static int frameCount { get; internal set; }
        /// <summary>
        /// Unlike Unity, where Time.time read inside FixedUpdate returns Time.fixedTime, this stub
        /// keeps the frame's time during the fixed steps as well.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : frameDeltaTime;
        public static float unscaledTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Reset()
        {
            frameCount = 0; time = 0f; frameDeltaTime = 0f; unscaledTime = 0f;
            fixedTime = 0f; fixedDeltaTime = 0.02f; inFixedTimeStep = false;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            EngineLoop.Errors.Add(exception);
            Write(LogType.Exception, exception);
        }
        /// <summary>
        /// The stub writes messages to standard output or standard error with a "[Type] " prefix.
        /// Unity sends them to its own log handler and console instead.
        /// </summary>
        static void Write(LogType type, object message) =>
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine("[" + type + "] " + message);
    }
}
