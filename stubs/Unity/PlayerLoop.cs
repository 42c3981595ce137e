// Stand-in for the Unity engine's player loop: calls the MonoBehaviour messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy) and steps coroutines, one frame per Tick(). The host calls Tick().
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        static readonly object _lock = new object();
        public static int FrameCount { get; private set; }

        internal static void Call(Component c, string message)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // As in Unity, an exception in a message is logged and the loop goes on.
                try
                {
                    var r = m.Invoke(c, null);
                    if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
                }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            if (!mb._awoken) { mb._awoken = true; Call(mb, "Awake"); }
            if (mb.enabled) Call(mb, "OnEnable");
        }

        internal static void HierarchyChanged(GameObject go, bool active)
        {
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true).ToList())
            {
                if (!c.gameObject.activeInHierarchy && active) continue;
                if (active) Activate(c);
                else if (c._awoken && c.enabled) { c._coroutines.Clear(); Call(c, "OnDisable"); }
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour mb)) return;
            if (enabled) Activate(mb);
            else if (mb._awoken) Call(mb, "OnDisable");
        }

        // One frame: Start for new behaviours, Update, coroutines, LateUpdate; then the frame's input is cleared.
        public static void Tick()
        {
            lock (_lock)
            {
                Time.BeginFrame();
                var live = GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components)
                    .OfType<MonoBehaviour>().Where(m => m.isActiveAndEnabled && !m._destroyed).ToList();
                foreach (var mb in live.Where(m => !m._started)) { mb._started = true; Call(mb, "Start"); }
                MouseMessages();
                foreach (var mb in live.Where(m => m.isActiveAndEnabled)) Call(mb, "Update");
                foreach (var mb in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<MonoBehaviour>().ToList())
                    foreach (var co in mb._coroutines.ToList())
                    {
                        try { co.Step(); }
                        catch (Exception ex) { Debug.LogException(ex); mb._coroutines.Remove(co); }
                        if (co.Done) mb._coroutines.Remove(co);
                    }
                foreach (var mb in live.Where(m => m.isActiveAndEnabled)) Call(mb, "LateUpdate");
                Input.EndFrame();
                FrameCount++;
            }
        }

        // OnMouseEnter/Exit/Down go to the behaviours on the collider under the mouse.
        static Collider _over;
        /// <summary>
        /// Only OnMouseEnter, OnMouseExit and OnMouseDown are sent here, unlike Unity, which also
        /// sends OnMouseOver, OnMouseDrag, OnMouseUp and OnMouseUpAsButton.
        /// </summary>
        static void MouseMessages()
        {
            Physics.Raycast(default, out var hit);
            if (hit.collider != _over)
            {
                if (_over != null) foreach (var mb in _over.GetComponents<MonoBehaviour>()) Call(mb, "OnMouseExit");
                _over = hit.collider;
                if (_over != null) foreach (var mb in _over.GetComponents<MonoBehaviour>()) Call(mb, "OnMouseEnter");
            }
            if (_over != null && Input.GetMouseButtonDown(0))
                foreach (var mb in _over.GetComponents<MonoBehaviour>()) Call(mb, "OnMouseDown");
        }

        // Removes every object: a fresh engine, as when the player starts again.
        public static void Reset()
        {
            lock (_lock)
            {
                foreach (var go in GameObject.All.ToList()) Object.Destroy(go);
                GameObject.All.Clear();
                Input.EndFrame();
            }
        }
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : YieldInstruction { public virtual bool keepWaiting => false; }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly DateTime _until;
        public WaitForSecondsRealtime(float time) { _until = DateTime.Now.AddSeconds(time); }
        public override bool keepWaiting => DateTime.Now < _until;
    }

    public class WaitForSeconds : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSeconds(float time) { _until = Time.time + time; }
        public override bool keepWaiting => Time.time < _until;
    }

    /// <summary>
    /// A coroutine waiting on this resumes at the next frame's coroutine pass, because Step only
    /// holds on custom instructions and coroutines, unlike Unity, which resumes it at the end of
    /// the same frame.
    /// </summary>
    public class WaitForEndOfFrame : YieldInstruction { }

    public class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator Routine { get; }
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waiting;
        internal bool Done => _stack.Count == 0;

        internal Coroutine(IEnumerator routine) { Routine = routine; _stack.Push(routine); }

        internal void Step()
        {
            if (_waiting is CustomYieldInstruction w && w.keepWaiting) return;
            if (_waiting is Coroutine c && !c.Done) return;
            _waiting = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator nested) { _stack.Push(nested); continue; }
                _waiting = cur;
                return;
            }
        }
    }

    public static class Time
    {
        static readonly DateTime _start = DateTime.Now;
        static DateTime _last = DateTime.Now;
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)(DateTime.Now - _start).TotalSeconds;
        /// <summary>
        /// Reads the clock on each call, unlike Unity, where unscaledTime stays fixed from the
        /// start of the frame; realtimeSinceStartup here counts from the first use of Time, not
        /// from startup.
        /// </summary>
        public static float unscaledTime => realtimeSinceStartup;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount => PlayerLoop.FrameCount;

        internal static void BeginFrame()
        {
            var now = DateTime.Now;
            // No upper bound is applied, unlike Unity, which caps the scaled deltaTime at
            // Time.maximumDeltaTime, so a long pause here gives one large step in time.
            unscaledDeltaTime = (float)(now - _last).TotalSeconds;
            deltaTime = unscaledDeltaTime * timeScale;
            time += deltaTime;
            _last = now;
        }
    }
}
