// Stand-in for the Unity engine's EventSystem.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    /// <summary>Keeps which UI object is selected. Enabled event systems are listed in the order
    /// they were enabled; the first is the current one.</summary>
    public class EventSystem : MonoBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        /// <summary>The first enabled event system, or null. Setting moves an enabled one to the front.</summary>
        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => !s);
                return systems.Count > 0 ? systems[0] : null;
            }
            set
            {
                if (value != null && systems.Remove(value))
                    systems.Insert(0, value);
            }
        }

        /// <summary>The selected object; a destroyed one reads as null.</summary>
        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

        private void OnEnable()
        {
            if (!systems.Contains(this))
                systems.Add(this);
        }

        private void OnDisable() => systems.Remove(this);
    }
}
