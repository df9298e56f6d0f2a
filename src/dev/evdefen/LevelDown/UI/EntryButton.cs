/*
 * Adds a "> Levels" button to the in-game pause menu directly below Resume and opens the level-up
 * screen from it. A Harmony postfix on QuickMenuManager.OpenQuickMenu creates the button once by
 * cloning Resume. On every open it then re-lays out the column of buttons sharing Resume's x
 * position and rewires their up/down navigation. The cloned button is kept in a static field
 * shared across openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace dev.evdefen.LevelDown.UI
{
    [HarmonyPatch]
    public class EntryButton : MonoBehaviour
    {
        private static GameObject? _entryButton;

        /// <summary>
        /// Priority.Last makes this postfix run after other patches on the same method, so buttons
        /// they add are already in place when the column is measured.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
        public static void OpenQuickMenu(QuickMenuManager __instance)
        {
            var mainButtons = __instance.mainButtonsPanel;
            if (mainButtons == null)
                return;

            // Unity's overloaded equality treats a destroyed GameObject as null, so a new button
            // is cloned if the menu was rebuilt.
            if (_entryButton == null)
            {
                CreateButton(mainButtons.transform);
            }

            ReflowButtons(mainButtons.transform);
        }

        private static void CreateButton(Transform mainButtons)
        {
            var resume = mainButtons.Find("Resume");
            if (resume == null)
            {
                Plugin.Logger.LogError("Could not find the Resume button in the pause menu.");
                return;
            }

            _entryButton =
                UnityEngine.Object.Instantiate(resume.gameObject, mainButtons, false);
            _entryButton.name = "LevelDownEntryButton";
            _entryButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = "> Levels";

            var button = _entryButton.GetComponent<Button>();
            // Replacing onClick discards the listeners copied from Resume, so the clone only opens
            // the level screen and does not also run Resume's action.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(OpenLevelUpScreen);
        }

        private static void ReflowButtons(Transform mainButtons)
        {
            var resume = mainButtons.Find("Resume")?.GetComponent<Button>();
            var entry = _entryButton?.GetComponent<Button>();
            if (resume == null || entry == null ||
                !resume.TryGetComponent<RectTransform>(out var resumeRect))
            {
                return;
            }

            var buttons = new List<Button>();
            // Only active buttons within 1 unit of Resume's x count as the same column, so buttons
            // in other columns keep their positions.
            foreach (Transform child in mainButtons)
            {
                var button = child.GetComponent<Button>();
                if (button != null
                    && button.gameObject.activeInHierarchy
                    && button.TryGetComponent<RectTransform>(out var rect)
                    && Mathf.Abs(rect.anchoredPosition.x - resumeRect.anchoredPosition.x) < 1f)
                {
                    buttons.Add(button);
                }
            }

            var ordered = buttons
                .OrderByDescending(button => button.GetComponent<RectTransform>().anchoredPosition.y)
                .ToArray();
            // Spacing is measured over the column with the entry button still in it, before the
            // button is removed for reordering.
            var spacing = GetButtonSpacing(ordered);
            var column = ordered
                .Where(button => button != entry)
                .ToList();
            var resumeIndex = column.IndexOf(resume);
            if (resumeIndex < 0)
            {
                return;
            }

            var topY = column.Max(button => button.GetComponent<RectTransform>().anchoredPosition.y);
            var orderedColumn = new List<Button>(column);
            // Inserting at resumeIndex + 1 places the entry directly under Resume. With topY 100,
            // spacing 40 and a column of Resume, Settings, Quit, the new positions are Resume 100,
            // entry 60, Settings 20, Quit -20.
            orderedColumn.Insert(resumeIndex + 1, entry);
            for (var index = 0; index < orderedColumn.Count; index++)
            {
                var rect = orderedColumn[index].GetComponent<RectTransform>();
                // The entry takes Resume's x so it lines up with the column.
                var x = orderedColumn[index] == entry
                    ? resumeRect.anchoredPosition.x
                    : rect.anchoredPosition.x;
                rect.anchoredPosition = new Vector2(x, topY - spacing * index);
            }

            // Left and right neighbours are read before navigation is rewritten; once a button is
            // Explicit, these calls return its stored links, so side links from an earlier open
            // carry over.
            var sideNeighbors = orderedColumn
                .Select(button => (left: button.FindSelectableOnLeft(), right: button.FindSelectableOnRight()))
                .ToArray();
            for (var index = 0; index < orderedColumn.Count; index++)
            {
                var navigation = orderedColumn[index].navigation;
                navigation.mode = Navigation.Mode.Explicit;
                // The first button gets no up link and the last gets no down link, so navigation
                // stops at the column ends.
                navigation.selectOnUp = index > 0 ? orderedColumn[index - 1] : null;
                navigation.selectOnDown = index + 1 < orderedColumn.Count
                    ? orderedColumn[index + 1]
                    : null;
                navigation.selectOnLeft = sideNeighbors[index].left;
                navigation.selectOnRight = sideNeighbors[index].right;
                orderedColumn[index].navigation = navigation;
            }
        }

        /// <summary>
        /// Takes the upper median of the positive gaps between neighbouring y positions, ignoring
        /// gaps of 0.5 or less from overlapping buttons, and never returns less than the tallest
        /// button's height plus 2. For y values 100, 60, 20, 19.8, the gaps 40, 40, 0.2 become 40,
        /// 40, giving 40; with a height of 30 the floor is 32, so 40 is returned.
        /// </summary>
        private static float GetButtonSpacing(IReadOnlyList<Button> buttons)
        {
            var positions = buttons
                .Select(button => button.GetComponent<RectTransform>().anchoredPosition.y)
                .OrderByDescending(y => y)
                .ToArray();
            var gaps = positions
                .Zip(positions.Skip(1), (upper, lower) => upper - lower)
                .Where(gap => gap > 0.5f)
                .OrderBy(gap => gap)
                .ToArray();
            var measuredSpacing = gaps.Length == 0 ? 0f : gaps[gaps.Length / 2];
            var height = buttons.Max(button => button.GetComponent<RectTransform>().rect.height) + 2f;
            return Mathf.Max(measuredSpacing, height);
        }

        private static void OpenLevelUpScreen()
        {
            // IsOpen keeps a second click from stacking another screen on top of one already open.
            if (LevelUpScreen.IsOpen)
                return;

            // Reads Plugin.AssetBundle, so Plugin.InitializeAssets must already have loaded the
            // bundle.
            var prefab =
                Plugin.AssetBundle.LoadAsset<GameObject>("Assets/UI/LevelUpScreen.prefab");

            if (prefab == null)
            {
                Plugin.Logger.LogError("Asset not found!");
                return;
            }

            var instance = UnityEngine.Object.Instantiate(prefab);
            instance.AddComponent<LevelUpScreen>();
        }
    }
}
