// Stand-in for the Unity engine's Component: a part of a GameObject, with lookups that go
// through its object.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject owner;

        public GameObject gameObject
        {
            get => owner;
            internal set
            {
                owner = value;
                name = value.name;
            }
        }

        /// <summary>
        /// Gives null when no object is set, while every other member here goes through the object
        /// directly and throws instead; in Unity a component always has an object, so this case
        /// does not arise there.
        /// </summary>
        public Transform transform => gameObject?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                if (this is MonoBehaviour && gameObject != null && gameObject.activeInHierarchy && !destroyed)
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
