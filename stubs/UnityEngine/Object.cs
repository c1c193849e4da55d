// Stand-in for the Unity engine's Object: identity, names, destruction (a destroyed object
// compares equal to null, like its implicit bool), cloning and lookup of live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        internal bool destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => instanceId;

        /// <summary>
        /// The brackets hold the short type name, as in "Cube (GameObject)". Unity's ToString puts
        /// the namespace-qualified name there instead, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => instanceId;

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj)
                Engine.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                Engine.DestroyNow(obj);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.LiveObjects())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T self)
                    found.Add(self);
                foreach (var component in go.components)
                    if (component is T match && component)
                        found.Add(match);
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
                return found.OrderBy(o => o.GetInstanceID()).ToArray();
            return found.ToArray();
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var copy = Engine.Clone(original, out var root);
            root.transform.SetParent(parent, instantiateInWorldSpace);
            Engine.AwakeTree(root);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Engine.Clone(original, out var root);
            root.transform.position = position;
            root.transform.rotation = rotation;
            Engine.AwakeTree(root);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = Engine.Clone(original, out var root);
            Engine.AwakeTree(root);
            return copy;
        }
    }
}
