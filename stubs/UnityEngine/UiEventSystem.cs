// Stand-in for Unity's uGUI event system (UnityEngine.EventSystems): written from the plug-in's calls; not Unity's code.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private static EventSystem _current;

        public bool sendNavigationEvents = true;

        public GameObject currentSelectedGameObject { get; private set; }

        // The most recently woken live event system, else any active one in the scene.
        public static EventSystem current
        {
            get
            {
                if (_current == null || !_current.isActiveAndEnabled) _current = FindObjectOfType<EventSystem>();
                return _current == null ? null : _current;
            }
        }

        private void Awake() => _current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
