// Stand-in for Unity's uGUI (UnityEngine.UI) and TextMesh Pro text (TMPro): written from the plug-in's calls; not Unity's code.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Navigation is the only behavior here: automatic mode scores the other active selectables by
    /// alignment over squared distance from their transform positions, whereas Unity measures from
    /// the edges of their rects.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public struct Navigation
    {
        [Flags]
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour
    {
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };

        public Selectable FindSelectableOnLeft() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnLeft
            : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(Vector3.left) : null;

        public Selectable FindSelectableOnRight() =>
            navigation.mode == Navigation.Mode.Explicit ? navigation.selectOnRight
            : (navigation.mode & Navigation.Mode.Horizontal) != 0 ? FindSelectable(Vector3.right) : null;

        // Automatic navigation: among the other active selectables that lie in the direction, the one
        // with the best alignment over squared distance.
        private Selectable FindSelectable(Vector3 direction)
        {
            Selectable best = null;
            float bestScore = 0f;
            Vector3 from = transform.position;
            foreach (Selectable other in FindObjectsOfType<Selectable>())
            {
                if (other == this || !other.isActiveAndEnabled || other.navigation.mode == Navigation.Mode.None) continue;
                Vector3 offset = other.transform.position - from;
                float along = Vector3.Dot(direction, offset);
                if (along <= 0f) continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }
    }

    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
