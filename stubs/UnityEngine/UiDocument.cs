// Stand-in for Unity's UI Toolkit documents and panels (UnityEngine.UIElements): written from the plug-in's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Every UIDocument gets its own panel and focus controller here, whereas Unity's documents
    /// that share panel settings share one panel. The host side lists the live documents by
    /// sortingOrder, runs scheduled callbacks once per Tick, clicks buttons and prints the shown
    /// tree. A root made in Awake starts empty.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        [NonSerialized] private VisualElement _root;
        [NonSerialized] internal DocumentPanel Panel;

        public float sortingOrder;

        public VisualElement rootVisualElement => _root;

        internal bool IsLive => this != null && isActiveAndEnabled;

        private void Awake()
        {
            Panel = new DocumentPanel();
            _root = new VisualElement { name = gameObject.name + "-container", document = this };
            PanelHost.Registered.Add(this);
        }

        private void OnDestroy() => PanelHost.Registered.Remove(this);
    }

    internal class DocumentPanel : IPanel
    {
        public FocusController focusController { get; }

        public DocumentPanel() { focusController = new FocusController { owner = this }; }
    }

    // host side
    public static class PanelHost
    {
        internal static readonly List<UIDocument> Registered = new List<UIDocument>();
        /// <summary>
        /// The panel size is fixed here, whereas Unity's size comes from the panel settings and the
        /// screen.
        /// </summary>
        internal const float PanelWidth = 1920f, PanelHeight = 1080f;
        private static readonly Regex RichTextTag = new Regex("</?(color|b|i|u|s|size|alpha|mark|font|sup|sub)(=[^>]*)?>");

        // host side: the live (enabled, active) documents, by sorting order.
        public static IEnumerable<UIDocument> Documents =>
            Registered.Where(d => d != null && d.IsLive).OrderBy(d => d.sortingOrder).ToArray();

        // host side: runs the scheduled items of every element on a live panel; called once a frame.
        public static void Tick()
        {
            List<VisualElement> due = new List<VisualElement>();
            foreach (UIDocument document in Documents) Walk(document.rootVisualElement, e => { if (e.scheduled != null) due.Add(e); return true; });
            foreach (VisualElement element in due)
            {
                if (element.panel == null || element.scheduled == null) continue;
                List<Action> actions = element.scheduled;
                element.scheduled = null;
                foreach (Action action in actions)
                {
                    try { action(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        // host side
        public static void Reset() => Registered.Clear();

        // host side: a pointer click on the button; false when it cannot be clicked (not shown, or disabled).
        public static bool Click(Button button)
        {
            if (button == null || button.panel == null || !button.visibleInHierarchy || !button.enabledInHierarchy) return false;
            button.Focus();
            button.clickable.Invoke();
            return true;
        }

        // host side: the shown buttons with this name, in tree order.
        public static List<Button> FindButtons(string name)
        {
            List<Button> found = new List<Button>();
            foreach (UIDocument document in Documents)
                Walk(document.rootVisualElement, e =>
                {
                    if (e.style.display.value == DisplayStyle.None) return false;
                    if (e is Button b && b.name == name) found.Add(b);
                    return true;
                });
            return found;
        }

        // host side: each shown document with its shown labels and buttons.
        public static void Dump(TextWriter writer)
        {
            foreach (UIDocument document in Documents)
            {
                writer.WriteLine($"[ui] {document.gameObject.name}");
                VisualElement focused = document.Panel.focusController.focusedElement;
                Walk(document.rootVisualElement, e =>
                {
                    if (e.style.display.value == DisplayStyle.None) return false;
                    if (e is TextElement t && (e is Button || (e is Label && !string.IsNullOrEmpty(t.text))))
                    {
                        string text = t.enableRichText ? RichTextTag.Replace(t.text, "") : t.text;
                        string label = string.IsNullOrEmpty(e.name) ? e.GetType().Name : e.GetType().Name + " " + e.name;
                        writer.WriteLine($"  [{label}] {text.Replace("\n", "\n    ")}"
                            + (e.enabledInHierarchy ? "" : " [disabled]") + (e == focused ? " [focused]" : ""));
                    }
                    return true;
                });
            }
        }

        private static void Walk(VisualElement element, Func<VisualElement, bool> visit)
        {
            if (element == null || !visit(element)) return;
            foreach (VisualElement child in element.hierarchyChildren.ToArray()) Walk(child, visit);
        }
    }
}
