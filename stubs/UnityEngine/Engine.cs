// Stand-in for the Unity engine's player loop, and the driver that steps it: the frame loop
// (Awake, Start, FixedUpdate, Update, coroutines, LateUpdate, destroys), simulated time, keys,
// object cloning and the list of live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly HashSet<KeyCode> pressedNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> releasedNext = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> tapped = new HashSet<KeyCode>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Driver: every exception a message method or coroutine threw, as Unity would log it.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Driver: runs one frame of the given length in seconds.</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Input.Down.Clear();
            foreach (var key in pressedNext)
            {
                Input.Down.Add(key);
                Input.Held.Add(key);
            }
            foreach (var key in releasedNext)
                Input.Held.Remove(key);
            pressedNext.Clear();
            releasedNext.Clear();
            releasedNext.UnionWith(tapped);
            tapped.Clear();

            foreach (var behaviour in Behaviours())
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            foreach (var behaviour in Behaviours())
                Send(behaviour, "FixedUpdate");
            foreach (var behaviour in Behaviours())
                Send(behaviour, "Update");
            RunCoroutines();
            foreach (var behaviour in Behaviours())
                Send(behaviour, "LateUpdate");
            FlushDestroys();
        }

        /// <summary>Driver: runs frames of the given length until the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime)
                Step(deltaTime);
        }

        /// <summary>Driver: holds a key down from the next frame on (GetKeyDown is true on that frame).</summary>
        public static void HoldKey(KeyCode key) => pressedNext.Add(key);

        /// <summary>Driver: releases a held key on the next frame.</summary>
        public static void ReleaseKey(KeyCode key) => releasedNext.Add(key);

        /// <summary>Driver: presses a key for the next frame only; it is released on the frame after.</summary>
        public static void PressKey(KeyCode key)
        {
            pressedNext.Add(key);
            releasedNext.Remove(key);
            tapped.Add(key);
        }

        /// <summary>Driver: destroys every object and clears keys and errors. The clock (and the frame
        /// count) keeps running, as it does in one Unity process: static throttles (next-scan times,
        /// frame latches) outlive a reset and must never see time run backwards.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToList())
                if (go && go.transform.parent == null)
                    DestroyNow(go);
            objects.Clear();
            pendingDestroys.Clear();
            coroutines.Clear();
            Input.Held.Clear();
            Input.Down.Clear();
            pressedNext.Clear();
            releasedNext.Clear();
            tapped.Clear();
            Errors.Clear();
        }

        internal static IEnumerable<GameObject> LiveObjects() => objects.Where(o => o).ToList();

        internal static void Register(GameObject go) => objects.Add(go);

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in objects.ToList())
                if (go && go.activeInHierarchy)
                    foreach (var component in go.components.ToList())
                        if (component is MonoBehaviour behaviour && behaviour && behaviour.enabled && behaviour.awoken)
                            list.Add(behaviour);
            return list;
        }

        internal static void Send(Component target, string message)
        {
            if (target.destroyed && message != "OnDestroy" && message != "OnDisable")
                return;
            var method = Message(target.GetType(), message);
            if (method == null)
                return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Report(exception.InnerException);
            }
        }

        private static void Report(Exception exception)
        {
            Errors.Add(exception);
            Console.WriteLine("[Error  :     Unity] " + exception);
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var cached))
                return cached;
            MethodInfo found = null;
            for (var t = type; t != null && found == null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, name)] = found;
            return found;
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || behaviour.awoken)
                return;
            behaviour.awoken = true;
            Send(behaviour, "Awake");
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                Send(behaviour, "OnEnable");
        }

        internal static void AwakeTree(GameObject root)
        {
            if (!root.activeInHierarchy)
                return;
            foreach (var component in root.components.ToList())
                Awaken(component);
            foreach (var child in root.transform.children.ToList())
                AwakeTree(child.gameObject);
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (active)
            {
                foreach (var component in go.components.ToList())
                    if (component is MonoBehaviour behaviour && behaviour.awoken && behaviour.enabled)
                        Send(behaviour, "OnEnable");
                AwakeTree(go);
                foreach (var child in go.transform.children.ToList())
                    if (child.gameObject.activeSelf)
                        ActivationChanged(child.gameObject, true);
                return;
            }
            foreach (var component in go.components.ToList())
                if (component is MonoBehaviour behaviour && behaviour.awoken && behaviour.enabled)
                    Send(behaviour, "OnDisable");
            coroutines.RemoveAll(c => c.owner.gameObject == go);
            foreach (var child in go.transform.children.ToList())
                if (child.gameObject.activeSelf)
                    ActivationChanged(child.gameObject, false);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!pendingDestroys.Contains(obj))
                pendingDestroys.Add(obj);
        }

        private static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToList();
                pendingDestroys.Clear();
                foreach (var obj in batch)
                    if (obj)
                        DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is Component component && !(obj is Transform))
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
                return;
            }
            // Destroying a Transform here takes down its whole object. Unity refuses to destroy a
            // Transform component and leaves the object in place.
            var go = obj as GameObject ?? (obj as Transform)?.gameObject;
            if (ReferenceEquals(go, null))
            {
                // An asset (mesh, render texture...): it is simply gone.
                obj.destroyed = true;
                return;
            }
            if (go.destroyed)
                return;
            foreach (var child in go.transform.children.ToList())
                DestroyNow(child.gameObject);
            foreach (var c in go.components.ToList())
                DestroyComponent(c);
            go.transform.parent?.children.Remove(go.transform);
            go.transform.ReplaceParentLink(null);
            go.destroyed = true;
            objects.Remove(go);
        }

        private static void DestroyComponent(Component component)
        {
            if (component.destroyed)
                return;
            if (component is MonoBehaviour behaviour && behaviour.awoken)
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
                coroutines.RemoveAll(c => c.owner == behaviour);
            }
            component.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner };
            coroutine.frames.Push(routine);
            coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        private static void RunCoroutines()
        {
            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.done || !coroutines.Contains(coroutine))
                    continue;
                if (coroutine.waitingFor != null && !coroutine.waitingFor.done)
                    continue;
                float now = coroutine.realtime ? Time.realtimeSinceStartup : Time.time;
                if (now < coroutine.resumeTime)
                    continue;
                Advance(coroutine);
            }
        }

        private static void Advance(Coroutine coroutine)
        {
            coroutine.waitingFor = null;
            coroutine.resumeTime = float.MinValue;
            while (coroutine.frames.Count > 0)
            {
                var frame = coroutine.frames.Peek();
                bool moved;
                try
                {
                    moved = coroutine.owner && frame.MoveNext();
                }
                catch (Exception exception)
                {
                    Report(exception);
                    moved = false;
                    coroutine.frames.Clear();
                    break;
                }
                if (!moved)
                {
                    coroutine.frames.Pop();
                    continue;
                }
                switch (frame.Current)
                {
                    case IEnumerator nested:
                        coroutine.frames.Push(nested);
                        continue;
                    case Coroutine other:
                        coroutine.waitingFor = other;
                        return;
                    case WaitForSeconds wait:
                        coroutine.realtime = false;
                        coroutine.resumeTime = Time.time + wait.seconds;
                        return;
                    case WaitForSecondsRealtime wait:
                        coroutine.realtime = true;
                        coroutine.resumeTime = Time.realtimeSinceStartup + wait.seconds;
                        return;
                    // Any other yielded value, null included, just waits for the next frame's
                    // coroutine pass, which comes after Update. A Unity yield instruction with
                    // timing of its own, such as WaitForEndOfFrame, gets none here unless a case
                    // above matches it.
                    default:
                        return;
                }
            }
            coroutine.done = true;
            coroutines.Remove(coroutine);
        }

        /// <summary>Copies an object's whole hierarchy: new objects, new components with their fields
        /// copied, references inside the hierarchy pointed at the copies.</summary>
        internal static T Clone<T>(T original, out GameObject root) where T : Object
        {
            var sourceRoot = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new ArgumentException("Only game objects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            root = CloneTree(sourceRoot, null, map);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform))
                    CopyFields(source, (Component)pair.Value, map);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name + (parent == null ? "(Clone)" : ""));
            copy.SetActiveSilently(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            if (source.transform is RectTransform)
                copy.Attach(new RectTransform());
            copy.transform.CopyLocal(source.transform);
            if (parent != null)
            {
                copy.transform.ReplaceParentLink(parent);
                parent.children.Add(copy.transform);
            }
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components)
            {
                if (component is Transform || !component)
                    continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(MonoBehaviour) || type == typeof(Behaviour) && field.Name != "isEnabled")
                        continue;
                    var value = field.GetValue(source);
                    if (value is Object reference && map.TryGetValue(reference, out var mapped))
                        value = mapped;
                    // Every instance field is copied, private and non-serialized ones too. The
                    // copy is shallow: a list or array is shared with the original, and references
                    // held inside it are not pointed at the copies. Unity's Instantiate copies
                    // only serialized fields and gives the clone its own collections.
                    field.SetValue(target, value);
                }
        }
    }
}
