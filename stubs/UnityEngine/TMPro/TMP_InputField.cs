// Stand-in for the Unity engine's TMP_InputField.
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    /// <summary>A TextMeshPro text field: focused after ActivateInputField while its object stays
    /// selected in the current event system.</summary>
    public class TMP_InputField : MonoBehaviour
    {
        private bool active;

        public bool isFocused => active && isActiveAndEnabled && EventSystem.current != null
            && EventSystem.current.currentSelectedGameObject == gameObject;

        /// <summary>Selects this field and starts text entry; needs an event system.</summary>
        public void ActivateInputField()
        {
            var system = EventSystem.current;
            if (system == null || !isActiveAndEnabled)
                return;
            system.SetSelectedGameObject(gameObject);
            active = true;
        }

        public void DeactivateInputField() => active = false;

        private void OnDisable() => active = false;
    }
}
