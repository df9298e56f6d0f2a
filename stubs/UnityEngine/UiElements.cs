// Stand-in for Unity's UI Toolkit element tree (UnityEngine.UIElements): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Models an element tree whose panel is found by climbing to a document root, with focus,
    /// scheduling and inline styles, but with no layout engine and no event propagation. An event
    /// goes only to callbacks registered on its target, with no trickle-down or bubble-up as in
    /// Unity.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical }
    public enum ScrollerVisibility { Auto, Hidden }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase { }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }
    public class PointerEnterEvent : EventBase<PointerEnterEvent> { }
    public class PointerLeaveEvent : EventBase<PointerLeaveEvent> { }

    public interface IPanel
    {
        FocusController focusController { get; }
    }

    public class FocusController
    {
        internal VisualElement focused;
        internal IPanel owner;

        // The focused element only counts while it is still attached to this panel.
        public VisualElement focusedElement => focused != null && focused.panel == owner ? focused : null;

        internal void SwitchTo(VisualElement element)
        {
            VisualElement old = focusedElement;
            if (old == element) return;
            focused = element;
            if (old != null) old.Send(new FocusOutEvent());
            if (element != null) element.Send(new FocusInEvent());
        }
    }

    public interface IVisualElementScheduler
    {
        void Execute(Action timerUpdateEvent);
    }

    public struct VisualElementStyleSheetSet
    {
        /// <summary>
        /// This does nothing here, whereas Unity's Clear removes every style sheet from the
        /// element.
        /// </summary>
        public void Clear() { }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public void ForEach(Action<T> funcCall)
        {
            List<T> found = new List<T>();
            Collect(_root, found);
            foreach (T element in found) funcCall(element);
        }

        private void Collect(VisualElement element, List<T> found)
        {
            if (element is T match && (_name == null || element.name == _name)
                && (_className == null || element.classList.Contains(_className)))
                found.Add(match);
            foreach (VisualElement child in element.hierarchyChildren) Collect(child, found);
        }
    }

    public class VisualElement
    {
        private readonly InlineStyle _style = new InlineStyle();
        internal readonly List<VisualElement> hierarchyChildren = new List<VisualElement>();
        internal readonly List<string> classList = new List<string>();
        internal readonly Dictionary<Type, Delegate> callbacks = new Dictionary<Type, Delegate>();
        internal List<Action> scheduled;
        internal UIDocument document;
        private bool _enabledSelf = true;

        public string name { get; set; } = "";
        public bool focusable { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => new Resolved(this);
        public VisualElementStyleSheetSet styleSheets => default;
        public IVisualElementScheduler schedule => new Scheduler(this);
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.hierarchyChildren.Count;
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);

        public IPanel panel
        {
            get
            {
                VisualElement top = this;
                while (top.parent != null) top = top.parent;
                return top.document != null && top.document.IsLive ? top.document.Panel : null;
            }
        }

        public FocusController focusController => panel?.focusController;

        public void Add(VisualElement child)
        {
            VisualElement container = contentContainer;
            if (container != this)
            {
                container.Add(child);
                return;
            }
            child.parent?.HierarchyRemove(child);
            child.parent = this;
            hierarchyChildren.Add(child);
        }

        public void Clear()
        {
            VisualElement container = contentContainer;
            foreach (VisualElement child in container.hierarchyChildren.ToArray()) container.HierarchyRemove(child);
        }

        internal void HierarchyAdd(VisualElement child)
        {
            child.parent = this;
            hierarchyChildren.Add(child);
        }

        private void HierarchyRemove(VisualElement child)
        {
            // An element that leaves the panel loses the focus, as Unity's focus controller does.
            FocusController controller = focusController;
            VisualElement focused = controller?.focusedElement;
            for (VisualElement e = focused; e != null; e = e.parent)
                if (e == child) { controller.SwitchTo(null); break; }
            hierarchyChildren.Remove(child);
            child.parent = null;
        }

        public void SetEnabled(bool value) => _enabledSelf = value;

        public void AddToClassList(string className)
        {
            if (!classList.Contains(className)) classList.Add(className);
        }

        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(this, name, className);

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (VisualElement e = parent; e != null; e = e.parent)
                if (e is T match) return match;
            return null;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            callbacks.TryGetValue(typeof(TEventType), out Delegate current);
            // Registering the same callback twice adds it twice here, so it runs twice, whereas
            // Unity ignores a duplicate registration.
            callbacks[typeof(TEventType)] = Delegate.Combine(current, callback);
        }

        internal void Send<TEventType>(TEventType evt) where TEventType : EventBase<TEventType>, new()
        {
            if (!callbacks.TryGetValue(typeof(TEventType), out Delegate callback)) return;
            // All callbacks for a type form one multicast delegate here, so when one throws, the
            // ones registered after it do not run for that event.
            try { ((EventCallback<TEventType>)callback)(evt); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal bool visibleInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.parent)
                    if (e.style.display.value == DisplayStyle.None) return false;
                return true;
            }
        }

        public void Focus()
        {
            FocusController controller = focusController;
            if (controller == null || !focusable || !enabledInHierarchy || !visibleInHierarchy) return;
            controller.SwitchTo(this);
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;

            public Scheduler(VisualElement element) { _element = element; }

            // Runs at the next PanelHost.Tick while the element is on a live panel.
            public void Execute(Action timerUpdateEvent) => (_element.scheduled ??= new List<Action>()).Add(timerUpdateEvent);
        }

        private sealed class Resolved : IResolvedStyle
        {
            private readonly VisualElement _element;

            public Resolved(VisualElement element) { _element = element; }

            public float width => Size(_element.style.width, PanelHost.PanelWidth);
            public float height => Size(_element.style.height, PanelHost.PanelHeight);

            // No layout engine: a size is known when set in pixels, or for a document's root (the panel size).
            private float Size(StyleLength length, float panelSize)
            {
                // For example, a width of 200 gives 200, while Auto or Percent(50) gives NaN
                // except on a document root, which gets 1920 or 1080; Unity gives the size its
                // layout computed.
                if (length.keyword == StyleKeyword.Undefined && !length.value.percent) return length.value.value;
                return _element.parent == null && _element.document != null ? panelSize : float.NaN;
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
    }

    public class Label : TextElement
    {
        public Label() { }

        public Label(string text) { this.text = text; }
    }

    public class Clickable
    {
        public event Action clicked;

        internal void Invoke()
        {
            try { clicked?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; } = new Clickable();

        public Button() { focusable = true; }
    }

    public class Scroller : VisualElement { }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _content = new VisualElement { name = "unity-content-container" };
        private Vector2 _scrollOffset;

        public VisualElement contentViewport { get; } = new VisualElement { name = "unity-content-viewport" };
        public Scroller verticalScroller { get; } = new Scroller { name = "unity-vertical-scroller" };
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public override VisualElement contentContainer => _content;

        public Vector2 scrollOffset
        {
            get => _scrollOffset;
            // Only negative values are clamped here, whereas Unity also caps the offset at the end
            // of the content.
            set => _scrollOffset = new Vector2(Mathf.Max(0f, value.x), Mathf.Max(0f, value.y));
        }

        /// <summary>
        /// The mode is ignored here, and only a vertical scroller is built.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            VisualElement viewportParent = new VisualElement { name = "unity-content-and-vertical-scroll-container" };
            HierarchyAdd(viewportParent);
            viewportParent.HierarchyAdd(contentViewport);
            contentViewport.HierarchyAdd(_content);
            viewportParent.HierarchyAdd(verticalScroller);
        }

        // No layout here: an element inside the content is already "in view" once it belongs to it.
        public void ScrollTo(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.parent)
                if (e == _content) return;
            throw new ArgumentException("only an element inside this scroll view can be scrolled to");
        }
    }
}
