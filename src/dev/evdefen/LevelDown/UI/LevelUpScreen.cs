/*
 * Builds and runs a full-screen UI Toolkit overlay where the local player spends a level (one
 * attribute plus one generated offering), sees where each attribute and perk came from, and
 * requests a paid full respec. Start builds the widgets once; after that, RefreshAll reads the
 * local LevelDownPlayer, records what it showed in the _displayed fields, and rewrites the labels,
 * bars and button states. Each frame, Update compares those recorded values with the player,
 * regenerates or refreshes when they differ, and turns gamepad and keyboard input into focus moves
 * and button actions. Level-up and respec requests go out as server RPCs, and the respec answer
 * comes back through the static NotifyRespecResult on the open instance. Sizes are multiples of a
 * shared unit that ApplyResponsiveText recomputes from the root size and reapplies through the
 * registered sizers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LevelDown.Core;
using LevelDown.Core.Offerings;
using LevelDown.Networking;
using dev.evdefen.LevelDown.Patches;
using dev.evdefen.LevelDown.Perks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Attribute = LevelDown.Core.Attribute;

namespace dev.evdefen.LevelDown.UI
{
    /// <summary>
    /// Carries Harmony patch methods as well as the MonoBehaviour logic: the two static
    /// QuickMenuManager hooks at the bottom are found by the class-level HarmonyPatch attribute, so
    /// the class must stay patchable even though the screen itself is created elsewhere.
    /// </summary>
    [HarmonyPatch]
    public class LevelUpScreen : MonoBehaviour
    {
        /// <summary>
        /// Shared palette, parsed once at type initialisation; Hex yields opaque colours from
        /// six-digit strings, while the hand-built colours carry their own alpha for translucent
        /// fills and panels.
        /// </summary>
        private static readonly Color Orange = Hex("#F26B1D");
        private static readonly Color OrangeDim = Hex("#8C3A12");
        private static readonly Color OrangeText = Hex("#D9601C");
        private static readonly Color Faint = new Color(0.95f, 0.42f, 0.11f, 0.10f);
        private static readonly Color Ink = new Color(0.035f, 0.022f, 0.016f, 0.95f);
        private static readonly Color PanelFill = new Color(0.11f, 0.045f, 0.018f, 0.55f);
        private static readonly Color PicaColor = Hex("#F2C94C");
        private static readonly Color BorrowedColor = Hex("#3BC4F2");
        private static readonly Color UnattributedColor = Hex("#6E625A");
        private static readonly Color DangerColor = Hex("#FF4A2E");
        private static readonly Color Muted = Hex("#9A6A4E");
        /// <summary>
        /// Fixed display order for the four attribute rows in both views and for the bar scale
        /// calculation; any attribute missing from this array gets no button, bar or breakdown row.
        /// </summary>
        private static readonly Attribute[] AttributeOrder =
            {Attribute.Strength, Attribute.Dexterity, Attribute.Constitution, Attribute.Luck};
        /// <summary>
        /// Stripe textures cached per (stripe colour, gap colour) pair and shared across all
        /// instances, so every striped segment built on each refresh reuses one texture instead of
        /// allocating a new one.
        /// </summary>
        private static readonly Dictionary<(Color, Color), Texture2D> Stripes = new();
        /// <summary>
        /// Lazily built lookup from capability id to the display name of the offering that grants
        /// it; filled on the first CapabilityName call and kept for the process lifetime.
        /// </summary>
        private static Dictionary<string, string> _capabilityNames;
        /// <summary>
        /// Guards the one-time log of available font names so reopening the screen does not log the
        /// list again.
        /// </summary>
        private static bool _loggedFonts;
        /// <summary>
        /// Cached result of FindHudFont; stays null when no matching font exists, in which case the
        /// search reruns on the next build.
        /// </summary>
        private static Font _hudFont;

        /// <summary>
        /// True only while an instance has run Awake and not yet OnDestroy; the pause-menu patch
        /// below reads it to decide whether B belongs to this screen.
        /// </summary>
        public static bool IsOpen => _instance != null;

        /// <summary>
        /// Picks a size template in MakeButton and a colour rule set in StyleButton; Tab and
        /// Primary get special fills, Danger uses the danger colour, and focused Action buttons
        /// invert to an orange fill.
        /// </summary>
        private enum ButtonKind
        {
            Action,
            Primary,
            Danger,
            Tab,
            Attribute,
            Offering
        }

        /// <summary>
        /// Maps each attribute to its toggle button; Navigate uses the values as the first row and
        /// CycleAttribute walks the keys.
        /// </summary>
        Dictionary<Attribute, Button> _attributeButtons = new();
        /// <summary>
        /// Maps each currently generated offering to its button; GenerateOfferings clears and
        /// rebuilds it, and StyleButton searches it to find which offering (if any) a button shows.
        /// </summary>
        Dictionary<TieredOffering, Button> _offeringButtons = new();

        /// <summary>
        /// Current choices for the pending level-up; both must be set (the offering only while
        /// offerings are enabled) before the confirm button is enabled, and any state change in
        /// Update clears them.
        /// </summary>
        Attribute? selectedAttribute = null;
        TieredOffering? selectedOffering = null;

        /// <summary>
        /// Offerings shown for the current level; the index of the selected one in this array is
        /// what ConfirmLevelUp sends to the server, so the array order must not change between
        /// generation and confirmation.
        /// </summary>
        TieredOffering[] generatedOfferings = new TieredOffering[0];

        VisualElement root;

        /// <summary>
        /// Per-button bookkeeping: the click action reused for gamepad A presses, the kind used for
        /// styling, and an optional predicate that says whether the button counts as selected.
        /// </summary>
        private readonly Dictionary<Button, Action> _buttonActions = new();
        private readonly Dictionary<Button, ButtonKind> _buttonKinds = new();
        private readonly Dictionary<Button, Func<bool>> _buttonSelected = new();
        /// <summary>
        /// Sizing callbacks keyed by element; each receives the element's style and the current
        /// unit, and ApplyResponsiveText replays them all whenever the unit changes.
        /// </summary>
        private readonly Dictionary<VisualElement, Action<IStyle, float>> _sizers = new();
        /// <summary>
        /// Base size in pixels before the root has a resolved layout; ApplyResponsiveText replaces
        /// it with a value clamped to 8–26.
        /// </summary>
        private float _unit = 14f;

        /// <summary>
        /// The open screen, if any; NotifyRespecResult and IsOpen reach the screen through this
        /// static field, and OnDestroy clears it only when it still points at this instance.
        /// </summary>
        private static LevelUpScreen _instance;
        private EventSystem _eventSystem;
        private GameObject _previousSelection;
        private bool _previousNavigationEvents;
        private GameObject _hiddenMenuButtons;
        private Button _focusedButton;
        /// <summary>
        /// Together with _nextNavigationTime, implements held-direction repeat for the d-pad and
        /// stick in Update.
        /// </summary>
        private Vector2Int _lastDirection;
        private float _nextNavigationTime;
        /// <summary>
        /// Values shown by the last RefreshAll; Update compares them with the live player to spot a
        /// level, XP, respec, skill-set or round-flag change without redrawing every frame.
        /// </summary>
        private int _displayedLevel;
        private long _displayedExperience;
        private int _displayedRespecCount;
        private bool _displayedCanLevelUp;
        private SkillSet _displayedSaved;
        private SkillSet _displayedBorrowed;
        private ProvenanceLedger _displayedProvenance;
        private int _displayedApexKills;
        private int _displayedRoundFlags;
        /// <summary>
        /// Frame on which Awake ran; Update ignores input until two frames later.
        /// </summary>
        private int _openedFrame;
        private ScrollView _offeringScroll;
        private Label _candidatePreview;
        /// <summary>
        /// Offering under keyboard/gamepad focus and offering under the pointer; the preview box
        /// shows the hovered one first and falls back to the focused one.
        /// </summary>
        private TieredOffering _focusedOffering;
        private TieredOffering _hoveredOffering;
        private readonly Dictionary<Attribute, VisualElement> _sourceBars = new();
        private readonly Dictionary<Attribute, Label> _sourceValues = new();
        private readonly Dictionary<Attribute, VisualElement> _attributeBars = new();
        private readonly Dictionary<Attribute, Label> _attributeValues = new();
        private Button _respecButton;
        private Button _confirmRespecButton;
        private Button _cancelRespecButton;
        private Label _respecInfo;
        /// <summary>
        /// _confirmingRespec means the confirmation modal is up and awaiting a choice;
        /// _respecPending means the request has been sent and no result has arrived yet. They are
        /// never meant to be true together: ConfirmRespec clears the first as it sets the second.
        /// </summary>
        private bool _confirmingRespec;
        private bool _respecPending;
        /// <summary>
        /// Snapshot taken when the modal opened: the quote plus the respec count, level, XP and
        /// invested XP it was computed from. RefreshRespec treats the quote as expired once any of
        /// the four player values differs, and ConfirmRespec sends these snapshot values rather
        /// than live ones.
        /// </summary>
        private RespecQuote _respecQuote;
        private int _quotedCount;
        private int _quotedLevel;
        private long _quotedExperience;
        private long _quotedInvestment;
        /// <summary>
        /// Message from the last respec result, shown above the respec info line until the next
        /// confirmation is opened.
        /// </summary>
        private string _respecResult;
        private bool _showingSources;
        private Button _levelUpButton;
        private Button _exitButton;
        private Button _levelTab;
        private Button _sourcesTab;
        private VisualElement _levelView;
        private VisualElement _sourcesView;
        private VisualElement _modal;
        private Label _levelLabel;
        private Label _xpLabel;
        private Label _metaLabel;
        private VisualElement _xpTrack;
        private VisualElement _xpFill;
        private Label _offeringHeader;
        private Label _offeringNote;
        private VisualElement _offeringList;
        private Label _preview;
        private VisualElement _attributeBreakdown;
        private VisualElement _perkGroups;
        private ScrollView _perkScroll;
        private ScrollView _sourceScroll;
        private VisualElement _modalRows;
        private Label _modalWarning;
        private Label _modalNote;
        private Label _modalStatus;

        /// <summary>
        /// Runs when the screen object is created. It registers itself as the open instance,
        /// cancels any throw charge in progress, stops the EventSystem from sending navigation
        /// events so uGUI elements underneath do not react to the same gamepad input, and clears
        /// the uGUI selection. The previous selection and navigation setting are stored so
        /// OnDestroy can restore them.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _openedFrame = Time.frameCount;
            BigArms.CancelThrowCharge();
            _eventSystem = EventSystem.current;
            if (_eventSystem != null)
            {
                _previousSelection = _eventSystem.currentSelectedGameObject;
                _previousNavigationEvents = _eventSystem.sendNavigationEvents;
                _eventSystem.sendNavigationEvents = false;
                _eventSystem.SetSelectedGameObject(null);
            }
            // Hides the quick menu's main button panel while the screen is open; the field is kept
            // only when this screen did the hiding, so OnDestroy never re-enables a panel that was
            // already hidden.
            _hiddenMenuButtons = GameNetworkManager.Instance?.localPlayerController?.quickMenuManager?.mainButtonsPanel;
            if (_hiddenMenuButtons != null && _hiddenMenuButtons.activeSelf)
                _hiddenMenuButtons.SetActive(false);
            else
                _hiddenMenuButtons = null;
        }

        /// <summary>
        /// Reverses Awake: clears the static instance if it is still this one, shows the hidden
        /// menu buttons again, restores navigation events, and re-selects the previous uGUI object
        /// only if it is still active in the hierarchy.
        /// </summary>
        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
            if (_hiddenMenuButtons != null)
                _hiddenMenuButtons.SetActive(true);
            if (_eventSystem != null)
            {
                _eventSystem.sendNavigationEvents = _previousNavigationEvents;
                if (_previousSelection != null && _previousSelection.activeInHierarchy)
                    _eventSystem.SetSelectedGameObject(_previousSelection);
            }
        }

        /// <summary>
        /// Builds the layout, generates offerings only when the player can level up right now,
        /// fills every widget, and starts with focus on EXIT. The geometry callback recomputes the
        /// unit on every resize; the direct call covers the case where the root already has a size.
        /// </summary>
        public void Start()
        {
            UIDocument uiDocument = GetComponent<UIDocument>();
            root = uiDocument.rootVisualElement;

            BuildLayout();

            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            if (player.CanLevelUp())
                GenerateOfferings();

            RefreshAll();
            _exitButton.Focus();

            root.RegisterCallback<GeometryChangedEvent>(_ => ApplyResponsiveText());
            ApplyResponsiveText();
        }

        /// <summary>
        /// Replaces everything under the UIDocument root with the HUD: tab row, header, a body that
        /// holds both the level view and the sources view (only one is displayed at a time), the
        /// action row, and the hidden respec modal laid over the whole HUD. ShowSources(false) at
        /// the end picks the starting view and styles the buttons.
        /// </summary>
        private void BuildLayout()
        {
            root.Clear();
            root.styleSheets.Clear();

            VisualElement hud = new()
            {
                name = "LevelDownHud"
            };
            hud.style.position = Position.Absolute;
            hud.style.left = 0;
            hud.style.top = 0;
            hud.style.right = 0;
            hud.style.bottom = 0;
            hud.style.backgroundColor = Ink;
            // Padding is a percentage of the HUD's size rather than unit-based, so it scales with
            // the screen even before ApplyResponsiveText runs.
            hud.style.paddingLeft = Length.Percent(4);
            hud.style.paddingRight = Length.Percent(4);
            hud.style.paddingTop = Length.Percent(1.5f);
            hud.style.paddingBottom = Length.Percent(1.5f);
            hud.style.color = Orange;
            Font hudFont = FindHudFont();
            if (hudFont != null)
                hud.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(hudFont));
            root.Add(hud);

            VisualElement tabs = Row();
            _levelTab = MakeButton("LevelTab", "LEVEL UP", ButtonKind.Tab,
                () => ShowSources(false), () => !_showingSources);
            _sourcesTab = MakeButton("SourcesTab", "SOURCES · Y", ButtonKind.Tab,
                () => ShowSources(true), () => _showingSources);
            tabs.Add(_levelTab);
            tabs.Add(_sourcesTab);
            hud.Add(tabs);

            hud.Add(BuildHeader());

            VisualElement body = new()
            {
                name = "LevelDownBody"
            };
            // A zero flex basis with flex grow and shrink, plus a zero minimum height, lets the
            // body take only the space left between header and actions, so the scroll views inside
            // get a bounded height instead of growing past the screen.
            body.style.flexGrow = 1;
            body.style.flexShrink = 1;
            body.style.flexBasis = 0;
            body.style.minHeight = 0;
            Size(body, (s, u) => { s.marginTop = u * 0.8f; s.marginBottom = u * 0.8f; });
            _levelView = BuildLevelView();
            _sourcesView = BuildSourcesView();
            body.Add(_levelView);
            body.Add(_sourcesView);
            hud.Add(body);

            hud.Add(BuildActions());
            _modal = BuildRespecModal();
            hud.Add(_modal);
            ShowSources(false);
        }

        /// <summary>
        /// Header row: the level label on the left, an XP caption and progress track that take the
        /// remaining width, and the mode/respec meta label on the right. The XP fill width and
        /// track visibility are set later by RefreshAll.
        /// </summary>
        private VisualElement BuildHeader()
        {
            VisualElement row = Panel(null, out _);
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0;

            _levelLabel = Text("", 2f, Orange, 0.08f);
            _levelLabel.name = "LevelLabel";
            _levelLabel.style.flexShrink = 0;
            Size(_levelLabel, (s, u) => s.marginRight = u * 2f);
            row.Add(_levelLabel);

            VisualElement xpBlock = new()
            {
                style =
                {
                    flexGrow = 1,
                    flexShrink = 1,
                    minWidth = 0
                }
            };
            _xpLabel = Text("", 0.7f, OrangeText, 0.2f);
            xpBlock.Add(_xpLabel);
            // The track and fill ignore pointer events so they never take clicks or hover away
            // from the elements around them.
            _xpTrack = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            _xpTrack.style.backgroundColor = Faint;
            Border(_xpTrack, 1f, OrangeDim);
            Size(_xpTrack, (s, u) => { s.height = u * 0.55f; s.marginTop = u * 0.35f; });
            _xpFill = new VisualElement
            {
                pickingMode = PickingMode.Ignore
            };
            _xpFill.style.height = Length.Percent(100);
            _xpFill.style.backgroundColor = Orange;
            _xpTrack.Add(_xpFill);
            xpBlock.Add(_xpTrack);
            row.Add(xpBlock);

            _metaLabel = Text("", 0.7f, OrangeText, 0.12f);
            _metaLabel.style.flexShrink = 0;
            _metaLabel.style.unityTextAlign = TextAnchor.MiddleRight;
            Size(_metaLabel, (s, u) => s.marginLeft = u * 2f);
            row.Add(_metaLabel);
            return row;
        }

        /// <summary>
        /// Level view with three panels: attribute toggles with stacked source bars (36% width), a
        /// scrollable offering list with a note below it (31%), and a preview panel that takes the
        /// rest. The preview scroll holds the hovered/focused offering description above the
        /// general change preview.
        /// </summary>
        private VisualElement BuildLevelView()
        {
            VisualElement content = Row();
            content.name = "LevelDownLevelView";
            content.style.flexGrow = 1;
            content.style.alignItems = Align.Stretch;

            VisualElement attributes = Panel("ATTRIBUTE · LB / RB", out _);
            attributes.style.width = Length.Percent(36);
            foreach (Attribute attribute in AttributeOrder)
            {
                // The lambdas capture the loop variable; foreach gives each iteration its own
                // copy, so every button toggles and reports its own attribute.
                Button button = MakeButton("Attribute" + attribute.Id, attribute.Id, ButtonKind.Attribute,
                    () => ToggleAttribute(attribute), () => selectedAttribute == attribute);
                AddBar(button, out VisualElement bar, out Label value);
                _attributeButtons[attribute] = button;
                _attributeBars[attribute] = bar;
                _attributeValues[attribute] = value;
                attributes.Add(button);
            }
            attributes.Add(Legend());
            content.Add(attributes);

            VisualElement offerings = Panel("OFFERING · LT / RT", out _offeringHeader);
            // The offering list lives inside a scroll view whose height comes from the panel, so
            // many offerings scroll instead of pushing the panel past the screen.
            offerings.style.width = Length.Percent(31);
            Size(offerings, (s, u) => { s.marginLeft = u * 1.2f; s.marginRight = u * 1.2f; });
            _offeringList = new VisualElement { name = "OfferingButtons" };
            _offeringScroll = new ScrollView(ScrollViewMode.Vertical) { focusable = false, name = "LevelDownOfferingScroll" };
            _offeringScroll.style.flexGrow = 1;
            _offeringScroll.style.flexBasis = 0;
            ConfigureVerticalScroll(_offeringScroll);
            _offeringScroll.Add(_offeringList);
            offerings.Add(_offeringScroll);
            _offeringNote = Text("", 0.8f, PicaColor);
            _offeringNote.style.flexShrink = 0;
            Size(_offeringNote, (s, u) => s.marginTop = u * 0.5f);
            offerings.Add(_offeringNote);
            content.Add(offerings);

            VisualElement preview = Panel("PREVIEW", out _);
            preview.style.flexGrow = 1;
            // Zero width plus flex grow makes the preview panel take exactly the width the two
            // fixed-percentage panels leave.
            preview.style.width = 0;
            ScrollView previewScroll = new(ScrollViewMode.Vertical) { focusable = false, name = "LevelDownPreviewScroll" };
            previewScroll.style.flexGrow = 1;
            previewScroll.style.flexBasis = 0;
            ConfigureVerticalScroll(previewScroll);
            _candidatePreview = Text("", 0.9f, Color.white);
            _candidatePreview.name = "OfferingDescription";
            // Hidden until an offering is hovered or focused; RefreshCandidatePreview switches its
            // display and text.
            _candidatePreview.style.display = DisplayStyle.None;
            Size(_candidatePreview, (s, u) => { s.paddingBottom = u * 0.6f; s.marginBottom = u * 0.6f; });
            _candidatePreview.style.borderBottomWidth = 1;
            _candidatePreview.style.borderBottomColor = OrangeDim;
            _preview = Text("", 0.9f, Orange);
            _preview.name = "Preview";
            previewScroll.Add(_candidatePreview);
            previewScroll.Add(_preview);
            preview.Add(previewScroll);
            content.Add(preview);
            return content;
        }

        /// <summary>
        /// Sources view: a left panel with per-attribute bars and a text breakdown, and a right
        /// panel whose perk groups RefreshSources rebuilds on each refresh. Both sit inside scroll
        /// views that Navigate scrolls with vertical input while this view is shown.
        /// </summary>
        private VisualElement BuildSourcesView()
        {
            VisualElement content = Row();
            content.name = "LevelDownSourcesView";
            content.style.flexGrow = 1;
            content.style.alignItems = Align.Stretch;

            VisualElement attributes = Panel("ATTRIBUTES BY SOURCE", out _);
            attributes.style.width = Length.Percent(45);
            Size(attributes, (s, u) => s.marginRight = u * 1.2f);
            _sourceScroll = new ScrollView(ScrollViewMode.Vertical)
            { focusable = false, name = "LevelDownAttributeSources" };
            _sourceScroll.style.flexGrow = 1;
            _sourceScroll.style.flexBasis = 0;
            ConfigureVerticalScroll(_sourceScroll);
            foreach (Attribute attribute in AttributeOrder)
            {
                // Each row is a fixed-height box: the attribute name is absolutely positioned on
                // the left, and AddBar places the bar and value label over the rest of the row.
                VisualElement row = new() { pickingMode = PickingMode.Ignore };
                Size(row, (s, u) => { s.height = u * 2.1f; s.marginBottom = u * 0.3f; });
                Label name = Text(attribute.Id, 1.05f, Orange);
                name.style.position = Position.Absolute;
                name.style.left = 0;
                name.style.top = 0;
                name.style.bottom = 0;
                name.style.unityTextAlign = TextAnchor.MiddleLeft;
                row.Add(name);
                AddBar(row, out VisualElement bar, out Label value);
                _sourceBars[attribute] = bar;
                _sourceValues[attribute] = value;
                _sourceScroll.Add(row);
            }
            _sourceScroll.Add(Legend());
            _attributeBreakdown = new VisualElement();
            Size(_attributeBreakdown, (s, u) => s.marginTop = u * 0.6f);
            _sourceScroll.Add(_attributeBreakdown);
            attributes.Add(_sourceScroll);
            content.Add(attributes);

            VisualElement perks = Panel("PERKS & EFFECTS BY SOURCE", out _);
            perks.style.flexGrow = 1;
            perks.style.width = 0;
            _perkScroll = new ScrollView(ScrollViewMode.Vertical) { focusable = false, name = "LevelDownPerkSources" };
            _perkScroll.style.flexGrow = 1;
            _perkScroll.style.flexBasis = 0;
            ConfigureVerticalScroll(_perkScroll);
            _perkGroups = new VisualElement();
            _perkScroll.Add(_perkGroups);
            perks.Add(_perkScroll);
            content.Add(perks);
            return content;
        }

        /// <summary>
        /// Action row holding confirm, respec and exit buttons, the respec info text that stretches
        /// to fill the gap, and a fixed controls hint on the right. Exit destroys the screen
        /// object, which triggers OnDestroy's cleanup.
        /// </summary>
        private VisualElement BuildActions()
        {
            VisualElement row = Panel(null, out _);
            row.name = "ActionButtons";
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0;

            _levelUpButton = MakeButton("LevelUp", "CONFIRM LEVEL UP", ButtonKind.Primary, ConfirmLevelUp);
            _respecButton = MakeButton("Respec", "FULL RESPEC", ButtonKind.Action, BeginRespecConfirmation);
            _exitButton = MakeButton("Exit", "EXIT", ButtonKind.Action, () => Destroy(gameObject));
            foreach (Button action in new[] { _levelUpButton, _respecButton, _exitButton })
            {
                action.style.flexShrink = 0;
                Size(action, (s, u) => s.marginRight = u * 0.8f);
                row.Add(action);
            }

            _respecInfo = Text("", 0.75f, OrangeText);
            _respecInfo.name = "RespecInfo";
            _respecInfo.style.flexGrow = 1;
            _respecInfo.style.flexShrink = 1;
            _respecInfo.style.minWidth = 0;
            Size(_respecInfo, (s, u) => s.marginLeft = u * 0.6f);
            row.Add(_respecInfo);

            Label controls = Text("A select · B back · Y sources\nLB / RB attribute · LT / RT offering",
                0.7f, Muted);
            controls.name = "LevelDownControls";
            controls.style.flexShrink = 0;
            controls.style.unityTextAlign = TextAnchor.MiddleRight;
            Size(controls, (s, u) => s.marginLeft = u);
            row.Add(controls);
            return row;
        }

        /// <summary>
        /// Full-screen dimmed backdrop centring a bordered dialog with a striped top band, title,
        /// quote rows, warning, note, status and the pay/cancel buttons. It starts hidden;
        /// RefreshRespec shows it only while _confirmingRespec is set and no request is pending.
        /// </summary>
        private VisualElement BuildRespecModal()
        {
            VisualElement backdrop = new()
            {
                name = "RespecModal"
            };
            backdrop.style.position = Position.Absolute;
            backdrop.style.left = 0;
            backdrop.style.top = 0;
            backdrop.style.right = 0;
            backdrop.style.bottom = 0;
            backdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.7f);
            backdrop.style.alignItems = Align.Center;
            backdrop.style.justifyContent = Justify.Center;

            VisualElement modal = new();
            modal.style.width = Length.Percent(56);
            modal.style.maxHeight = Length.Percent(92);
            modal.style.backgroundColor = new Color(0.07f, 0.03f, 0.015f, 0.98f);
            Border(modal, 2f, Orange);
            AddCorners(modal);

            VisualElement danger = new() { pickingMode = PickingMode.Ignore };
            Stripe(danger, Orange, new Color(0.05f, 0.02f, 0.01f, 1f));
            // The band's background tile is 2.2 by 1.1 units, overriding the fixed 10-pixel tile
            // size Stripe sets, so the stripes scale with the unit.
            Size(danger, (s, u) => { s.height = u * 1.1f; s.backgroundSize = new BackgroundSize(new Length(u * 2.2f), new Length(u * 1.1f)); });
            modal.Add(danger);

            VisualElement content = new();
            content.style.flexShrink = 1;
            content.style.minHeight = 0;
            Size(content, (s, u) => { s.paddingLeft = u * 1.4f; s.paddingRight = u * 1.4f; s.paddingTop = u; s.paddingBottom = u * 1.2f; });
            Label title = Text("CONFIRM FULL RESPEC", 1.3f, Orange, 0.18f);
            title.style.borderBottomWidth = 1;
            title.style.borderBottomColor = OrangeDim;
            Size(title, (s, u) => { s.paddingBottom = u * 0.5f; s.marginBottom = u * 0.4f; });
            content.Add(title);
            _modalRows = new VisualElement();
            content.Add(_modalRows);
            _modalWarning = Text("", 0.95f, DangerColor);
            Size(_modalWarning, (s, u) => s.marginTop = u * 0.8f);
            content.Add(_modalWarning);
            _modalNote = Text("", 0.85f, OrangeText);
            Size(_modalNote, (s, u) => s.marginTop = u * 0.4f);
            content.Add(_modalNote);
            _modalStatus = Text("", 0.85f, PicaColor);
            Size(_modalStatus, (s, u) => s.marginTop = u * 0.4f);
            content.Add(_modalStatus);
            VisualElement actions = Row();
            Size(actions, (s, u) => s.marginTop = u);
            _confirmRespecButton = MakeButton("ConfirmRespec", "PAY AND RESET", ButtonKind.Danger,
                ConfirmRespec);
            _cancelRespecButton = MakeButton("CancelRespec", "CANCEL RESPEC", ButtonKind.Action, CancelRespec);
            Size(_confirmRespecButton, (s, u) => s.marginRight = u);
            actions.Add(_confirmRespecButton);
            actions.Add(_cancelRespecButton);
            content.Add(actions);
            modal.Add(content);
            backdrop.Add(modal);
            backdrop.style.display = DisplayStyle.None;
            return backdrop;
        }

        /// <summary>
        /// Colour key for the stacked bar segments; entries flagged as striped draw the same stripe
        /// pattern FillBar uses, so the key matches the bars. The unattributed label uses the muted
        /// colour for readability instead of its swatch colour.
        /// </summary>
        private VisualElement Legend()
        {
            VisualElement row = Row();
            row.style.flexWrap = Wrap.Wrap;
            Size(row, (s, u) => s.marginTop = u * 0.5f);
            foreach ((string label, Color color, bool striped) in new[]
            {
                ("LEVEL-UP", Orange, false), ("PICA", PicaColor, false),
                ("MULTIPLIER", Orange, true), ("BORROWED", BorrowedColor, true),
                ("UNATTRIBUTED", UnattributedColor, false)
            })
            {
                VisualElement item = Row();
                item.style.alignItems = Align.Center;
                Size(item, (s, u) => { s.marginRight = u; s.marginBottom = u * 0.3f; });
                VisualElement swatch = new() { pickingMode = PickingMode.Ignore };
                swatch.style.backgroundColor = color;
                if (striped) Stripe(swatch, color, Darken(color));
                Size(swatch, (s, u) => { s.width = u * 0.9f; s.height = u * 0.6f; s.marginRight = u * 0.35f; });
                item.Add(swatch);
                item.Add(Text(label, 0.65f, color == UnattributedColor ? Muted : color, 0.1f));
                row.Add(item);
            }
            return row;
        }

        /// <summary>
        /// Overlays a stacked bar and a value label on an existing row or button using absolute
        /// positions: the bar spans 17%–83% of the width and the middle 40% of the height, and the
        /// value label starts at 85%. Overflow is hidden so segments whose total exceeds 100% are
        /// clipped, not spilled.
        /// </summary>
        private void AddBar(VisualElement row, out VisualElement bar, out Label value)
        {
            bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.position = Position.Absolute;
            bar.style.left = Length.Percent(17);
            bar.style.right = Length.Percent(17);
            bar.style.top = Length.Percent(30);
            bar.style.bottom = Length.Percent(30);
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.overflow = Overflow.Hidden;
            bar.style.backgroundColor = Faint;
            Border(bar, 1f, OrangeDim);
            row.Add(bar);

            value = Text("", 1f, Orange);
            value.enableRichText = true;
            value.style.position = Position.Absolute;
            value.style.left = Length.Percent(85);
            value.style.right = 0;
            value.style.top = 0;
            value.style.bottom = 0;
            value.style.unityTextAlign = TextAnchor.MiddleLeft;
            row.Add(value);
        }

        /// <summary>
        /// Bordered, padded panel with corner brackets; when a title is given, a header label is
        /// added and returned through header so callers can change its text later, otherwise header
        /// is null.
        /// </summary>
        private VisualElement Panel(string title, out Label header)
        {
            VisualElement panel = new();
            panel.style.backgroundColor = PanelFill;
            panel.style.minHeight = 0;
            panel.style.minWidth = 0;
            Border(panel, 1f, OrangeDim);
            Size(panel, (s, u) => { s.paddingLeft = u * 1.1f; s.paddingRight = u * 1.1f; s.paddingTop = u * 0.7f; s.paddingBottom = u * 0.7f; });
            AddCorners(panel);
            header = null;
            if (title is not null)
            {
                header = Text(title, 0.8f, Orange, 0.22f);
                header.style.flexShrink = 0;
                header.style.borderBottomWidth = 1;
                header.style.borderBottomColor = OrangeDim;
                Size(header, (s, u) => { s.paddingBottom = u * 0.4f; s.marginBottom = u * 0.7f; });
                panel.Add(header);
            }
            return panel;
        }

        /// <summary>
        /// Adds two L-shaped orange brackets, one at the top-left and one at the bottom-right, each
        /// offset 3 pixels outside the panel edge and drawn with only two border sides.
        /// </summary>
        private void AddCorners(VisualElement panel)
        {
            foreach (bool topLeft in new[] { true, false })
            {
                VisualElement corner = new() { pickingMode = PickingMode.Ignore };
                corner.style.position = Position.Absolute;
                if (topLeft)
                {
                    corner.style.left = -3;
                    corner.style.top = -3;
                    corner.style.borderLeftWidth = 3;
                    corner.style.borderTopWidth = 3;
                }
                else
                {
                    corner.style.right = -3;
                    corner.style.bottom = -3;
                    corner.style.borderRightWidth = 3;
                    corner.style.borderBottomWidth = 3;
                }
                corner.style.borderLeftColor = Orange;
                corner.style.borderTopColor = Orange;
                corner.style.borderRightColor = Orange;
                corner.style.borderBottomColor = Orange;
                Size(corner, (s, u) => { s.width = u * 1.1f; s.height = u * 1.1f; });
                panel.Add(corner);
            }
        }

        /// <summary>
        /// Horizontal container that does not shrink, so rows keep their natural height inside
        /// column layouts.
        /// </summary>
        private static VisualElement Row()
        {
            VisualElement row = new();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexShrink = 0;
            return row;
        }

        /// <summary>
        /// Label factory that strips default margins and padding, wraps text, and ignores focus and
        /// pointer events so labels never steal navigation or hover from buttons. Font size and
        /// letter spacing follow the unit: for example scale 0.8 and spacing 0.22 at unit 14 give a
        /// 11.2 px font with 2.464 px spacing.
        /// </summary>
        private Label Text(string text, float scale, Color color, float spacing = 0f)
        {
            Label label = new(text)
            {
                focusable = false,
                pickingMode = PickingMode.Ignore
            };
            label.style.color = color;
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.minWidth = 0;
            label.style.marginLeft = 0;
            label.style.marginRight = 0;
            label.style.marginTop = 0;
            label.style.marginBottom = 0;
            label.style.paddingLeft = 0;
            label.style.paddingRight = 0;
            label.style.paddingTop = 0;
            label.style.paddingBottom = 0;
            label.style.unityTextAlign = TextAnchor.UpperLeft;
            Size(label, (s, u) => { s.fontSize = u * scale; s.letterSpacing = u * scale * spacing; });
            return label;
        }

        /// <summary>
        /// Creates a button with square corners, no margins and clipped, unwrapped text, records
        /// its kind and optional selected predicate, applies the size template for its kind, and
        /// registers its action. Offering buttons switch back to wrapping and keep 6.5 units of
        /// right padding for the rarity tag that GenerateOfferings positions there.
        /// </summary>
        private Button MakeButton(string name, string text, ButtonKind kind,
            Action action, Func<bool> selected = null)
        {
            Button button = new() { name = name, text = text };
            button.enableRichText = true;
            button.style.marginLeft = 0;
            button.style.marginRight = 0;
            button.style.marginTop = 0;
            button.style.marginBottom = 0;
            button.style.borderTopLeftRadius = 0;
            button.style.borderTopRightRadius = 0;
            button.style.borderBottomLeftRadius = 0;
            button.style.borderBottomRightRadius = 0;
            button.style.whiteSpace = WhiteSpace.NoWrap;
            button.style.overflow = Overflow.Hidden;
            _buttonKinds[button] = kind;
            if (selected is not null) _buttonSelected[button] = selected;
            switch (kind)
            {
                case ButtonKind.Attribute:
                    button.style.unityTextAlign = TextAnchor.MiddleLeft;
                    Size(button, (s, u) => { s.height = u * 2.1f; s.marginBottom = u * 0.35f; s.paddingLeft = u * 0.5f; s.fontSize = u * 1.05f; });
                    break;
                case ButtonKind.Offering:
                    button.style.unityTextAlign = TextAnchor.MiddleLeft;
                    Size(button, (s, u) =>
                    {
                        s.minHeight = u * 2.2f;
                        s.marginBottom = u * 0.45f;
                        s.paddingLeft = u * 0.7f;
                        s.paddingRight = u * 6.5f;
                        s.paddingTop = u * 0.3f;
                        s.paddingBottom = u * 0.3f;
                        s.fontSize = u;
                    });
                    button.style.whiteSpace = WhiteSpace.Normal;
                    break;
                case ButtonKind.Tab:
                    Size(button, (s, u) => { s.paddingLeft = u * 1.2f; s.paddingRight = u * 1.2f; s.height = u * 1.9f; s.marginRight = u * 0.4f; s.fontSize = u * 0.85f; s.letterSpacing = u * 0.2f; });
                    break;
                default:
                    Size(button, (s, u) => { s.paddingLeft = u * 1.1f; s.paddingRight = u * 1.1f; s.height = u * 2.2f; s.fontSize = u * 0.9f; s.letterSpacing = u * 0.15f; });
                    break;
            }
            RegisterButton(button, action);
            return button;
        }

        /// <summary>
        /// Wires the click action, stores it for gamepad A presses, and restyles on focus changes.
        /// Focus-in also records the button as _focusedButton, which Navigate and the A handler
        /// read; the focus-out restyle is deferred one scheduler tick, when focusedElement no
        /// longer reports this button.
        /// </summary>
        private void RegisterButton(Button button, Action action)
        {
            _buttonActions[button] = action;
            button.clickable.clicked += action;
            button.RegisterCallback<FocusInEvent>(_ =>
            {
                _focusedButton = button;
                StyleButton(button);
            });
            button.RegisterCallback<FocusOutEvent>(_ => button.schedule.Execute(() => StyleButton(button)));
            StyleButton(button);
        }

        /// <summary>
        /// Computes colours in a fixed order where later rules win: base orange (danger red for
        /// Danger), rarity text for offering buttons, no border for attribute buttons, tab or
        /// selected highlighting, a solid fill for an enabled Primary button, and finally a white
        /// two-pixel border when focused, plus an inverted fill for focused Action buttons.
        /// Disabled buttons drop to 38% opacity, except attribute buttons, which stay fully visible
        /// while the player cannot level up.
        /// </summary>
        private void StyleButton(Button button)
        {
            ButtonKind kind = _buttonKinds[button];
            bool focused = button.focusController?.focusedElement == button;
            bool selected = _buttonSelected.TryGetValue(button, out Func<bool> isSelected) && isSelected();
            bool enabled = button.enabledSelf;
            Color textColor = kind == ButtonKind.Danger ? DangerColor : Orange;
            Color fill = new Color(0, 0, 0, 0);
            Color border = kind == ButtonKind.Danger ? DangerColor : OrangeDim;
            float borderWidth = 1f;
            // Linear search of the offering map; the default pair has a null key, so buttons that
            // are not offering buttons leave isOffering false.
            TieredOffering offering = _offeringButtons.FirstOrDefault(pair => pair.Value == button).Key;
            bool isOffering = offering is not null;
            if (isOffering)
            {
                textColor = RarityTextColor(offering.Rarity);
            }
            if (kind == ButtonKind.Attribute)
            {
                border = new Color(0, 0, 0, 0);
            }
            if (kind == ButtonKind.Tab)
            {
                textColor = selected ? Orange : Muted;
                fill = selected ? Faint : new Color(0, 0, 0, 0);
                border = selected ? Orange : OrangeDim;
            }
            else if (selected)
            {
                fill = new Color(0.95f, 0.42f, 0.11f, 0.12f);
                border = Orange;
                borderWidth = 2f;
            }
            if (kind == ButtonKind.Primary && enabled)
            {
                fill = Orange;
                textColor = Ink;
                border = Orange;
            }
            if (focused)
            {
                border = Color.white;
                borderWidth = 2f;
                if (kind == ButtonKind.Action)
                {
                    fill = Orange;
                    textColor = Ink;
                }
            }
            button.style.backgroundColor = fill;
            button.style.color = textColor;
            Border(button, borderWidth, border);
            button.style.opacity = (enabled || kind == ButtonKind.Attribute) ? 1f : 0.38f;
        }

        /// <summary>
        /// Restyles every known button so selection changes show up, and removes buttons that are
        /// no longer attached to a panel (old offering buttons after regeneration) from the kind
        /// and selection maps. The keys are copied to an array first because entries are removed
        /// during the loop.
        /// </summary>
        private void RestyleButtons()
        {
            foreach (Button button in _buttonKinds.Keys.ToArray())
            {
                if (button.panel is null)
                {
                    _buttonKinds.Remove(button);
                    _buttonSelected.Remove(button);
                }
                else StyleButton(button);
            }
        }

        /// <summary>
        /// Registers a sizing callback and applies it at once with the current unit. A second call
        /// for the same element chains the new callback onto the existing one as a multicast
        /// delegate, so both run on every reapply; this is how MakeButton's template and a caller's
        /// extra margin coexist.
        /// </summary>
        private void Size(VisualElement element, Action<IStyle, float> sizer)
        {
            if (_sizers.TryGetValue(element, out Action<IStyle, float> current))
                sizer = current + sizer;
            _sizers[element] = sizer;
            sizer(element.style, _unit);
        }

        /// <summary>
        /// Recomputes the unit from the root's resolved size and reapplies every sizer. The unit is
        /// the smaller of height/52 and width/92, clamped to 8–26: a 1920×1080 root gives
        /// min(20.77, 20.87) = 20.77, and 1280×720 gives about 13.85. Nothing happens before layout
        /// has produced a positive size, and sizers whose element has left the panel are dropped.
        /// </summary>
        private void ApplyResponsiveText()
        {
            float rootHeight = root.resolvedStyle.height;
            float rootWidth = root.resolvedStyle.width;
            if (float.IsNaN(rootHeight) || float.IsNaN(rootWidth) || rootHeight <= 0 || rootWidth <= 0) return;
            _unit = Mathf.Clamp(Mathf.Min(rootHeight / 52f, rootWidth / 92f), 8f, 26f);
            foreach (var entry in _sizers.ToArray())
            {
                if (entry.Key.panel is null) _sizers.Remove(entry.Key);
                else entry.Value(entry.Key.style, _unit);
            }
        }

        /// <summary>
        /// Makes a ScrollView fill and shrink inside flex layouts by reconfiguring its internal
        /// viewport and content containers, hides the horizontal scroller, and shows a thin,
        /// semi-transparent vertical scroller only when needed. The scroller and all of its
        /// descendants are made non-focusable so focus navigation stays on buttons.
        /// </summary>
        private static void ConfigureVerticalScroll(ScrollView scroll)
        {
            scroll.style.alignSelf = Align.Stretch;
            scroll.style.minWidth = 0;
            scroll.style.minHeight = 0;
            scroll.style.flexShrink = 1;
            scroll.focusable = false;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;

            VisualElement viewport = scroll.contentViewport.parent;
            viewport.style.flexDirection = FlexDirection.Row;
            viewport.style.alignSelf = Align.Stretch;
            viewport.style.flexGrow = 1;
            viewport.style.flexShrink = 1;
            viewport.style.flexBasis = 0;
            viewport.style.minHeight = 0;

            scroll.contentViewport.style.width = StyleKeyword.Auto;
            scroll.contentViewport.style.alignSelf = Align.Stretch;
            scroll.contentViewport.style.flexGrow = 1;
            scroll.contentViewport.style.flexShrink = 1;
            scroll.contentViewport.style.minWidth = 0;
            scroll.contentViewport.style.minHeight = 0;
            scroll.contentContainer.style.flexGrow = 0;

            scroll.verticalScroller.style.width = 10;
            scroll.verticalScroller.style.alignSelf = Align.Stretch;
            scroll.verticalScroller.style.opacity = 0.55f;
            scroll.verticalScroller.focusable = false;
            scroll.verticalScroller.Query<VisualElement>(className: null).ForEach(element => element.focusable = false);
        }

        /// <summary>
        /// Sets all four border widths and colours at once; StyleButton relies on it to repaint the
        /// border on every restyle.
        /// </summary>
        private static void Border(VisualElement element, float width, Color color)
        {
            element.style.borderLeftWidth = width;
            element.style.borderRightWidth = width;
            element.style.borderTopWidth = width;
            element.style.borderBottomWidth = width;
            element.style.borderLeftColor = color;
            element.style.borderRightColor = color;
            element.style.borderTopColor = color;
            element.style.borderBottomColor = color;
        }

        /// <summary>
        /// Paints a repeating diagonal stripe over the gap colour using the cached texture, tiled
        /// every 10 pixels unless the caller overrides the background size afterwards.
        /// </summary>
        private static void Stripe(VisualElement element, Color color, Color gap)
        {
            element.style.backgroundColor = gap;
            element.style.backgroundImage = new StyleBackground(StripeTexture(color, gap));
            element.style.backgroundRepeat = new BackgroundRepeat(Repeat.Repeat, Repeat.Repeat);
            element.style.backgroundSize = new BackgroundSize(new Length(10), new Length(10));
        }

        /// <summary>
        /// Builds or reuses a 16×16 repeating texture in which pixel (x, y) takes the stripe colour
        /// when (x + y) mod 16 is below 8, giving diagonal bands of equal width. The cache entry is
        /// rebuilt if Unity has destroyed the texture, which the != null check detects;
        /// HideAndDontSave keeps it out of the scene and unloads.
        /// </summary>
        private static Texture2D StripeTexture(Color color, Color gap)
        {
            if (Stripes.TryGetValue((color, gap), out Texture2D texture) && texture != null) return texture;
            texture = new Texture2D(16, 16, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    texture.SetPixel(x, y, (x + y) % 16 < 8 ? color : gap);
            texture.Apply();
            Stripes[(color, gap)] = texture;
            return texture;
        }

        /// <summary>
        /// Keeps 35% of the colour's RGB for the stripe gap; the added alpha pushes the result to
        /// fully opaque.
        /// </summary>
        private static Color Darken(Color color) => Color.Lerp(Color.black, color, 0.35f) + new Color(0f, 0f, 0f, 1f);

        private static Color Hex(string hex)
        {
            ColorUtility.TryParseHtmlString(hex, out Color color);
            return color;
        }

        /// <summary>
        /// Formats a colour as #RRGGBB for rich-text color tags; alpha is dropped.
        /// </summary>
        private static string Html(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

        /// <summary>
        /// Searches all loaded Font assets once per process and caches the first whose name
        /// contains "3270", else the first whose name contains "Mono". The list of available names
        /// is logged only on the first search. A null result leaves BuildLayout on the default
        /// font.
        /// </summary>
        private static Font FindHudFont()
        {
            if (_hudFont != null) return _hudFont;
            Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
            if (!_loggedFonts)
            {
                _loggedFonts = true;
                Plugin.Logger.LogInfo("Level-up HUD fonts available: " + string.Join(", ", fonts.Select(font => font.name).Distinct()));
            }
            _hudFont = fonts.FirstOrDefault(font => font.name.IndexOf("3270", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? fonts.FirstOrDefault(font => font.name.IndexOf("Mono", StringComparison.OrdinalIgnoreCase) >= 0);
            return _hudFont;
        }

        /// <summary>
        /// Switches between the level and sources views and restyles the tab buttons; it is ignored
        /// while the respec modal is open. When the sources view opens and the focused button is
        /// not navigable there, focus moves to EXIT.
        /// </summary>
        private void ShowSources(bool show)
        {
            if (_confirmingRespec) return;
            _showingSources = show;
            _levelView.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
            _sourcesView.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (show && _focusedButton is not null && !IsNavigable(_focusedButton)) _exitButton.Focus();
            RestyleButtons();
        }

        /// <summary>
        /// Clicking the selected attribute clears the selection and clicking another replaces it;
        /// nothing changes while the player cannot level up.
        /// </summary>
        private void ToggleAttribute(Attribute attribute)
        {
            if (!LevelDownPlayer.GetLocal().CanLevelUp()) return;
            selectedAttribute = selectedAttribute == attribute ? null : attribute;
            RefreshAll();
        }

        /// <summary>
        /// Sends the chosen attribute and the index of the chosen offering within
        /// generatedOfferings, together with the level and respec count the screen last displayed.
        /// It returns without sending when no attribute is chosen or the offering index is
        /// negative. The selection is cleared and offerings regenerated straight away, without
        /// waiting for the server's reply.
        /// </summary>
        private void ConfirmLevelUp()
        {
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            if (selectedAttribute is null || (selectedOffering is null && enableOfferings)) return;
            int offeringIndex = enableOfferings ? Array.IndexOf(generatedOfferings, selectedOffering) : -1;
            if (offeringIndex < 0) return;
            LevelDownNetworking.Instance.LevelUpServerRpc(player.GetNetworkId(), _displayedLevel, selectedAttribute.Id, offeringIndex, _displayedRespecCount);
            selectedAttribute = null;
            selectedOffering = null;
            GenerateOfferings();
            RefreshAll();
        }

        /// <summary>
        /// Opens the confirmation modal only when respec is available, no request is pending, and
        /// the policy can quote a price. The quote and the player values it was based on are
        /// stored, so RefreshRespec can tell when the quote is stale. Clearing _modalRows forces
        /// RefreshRespec to rebuild the rows, and focus starts on CANCEL.
        /// </summary>
        private void BeginRespecConfirmation()
        {
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            if (player.RespecUnavailableReason(UnityEngine.Object.FindObjectOfType<Terminal>()) is not null
                || _respecPending
                || !RespecPolicy.TryQuote(player.RespecCount, player.InvestedExperience, player.Experience, out _respecQuote)) return;
            _quotedCount = player.RespecCount;
            _quotedLevel = player.Level;
            _quotedExperience = player.Experience;
            _quotedInvestment = player.InvestedExperience;
            _confirmingRespec = true;
            _respecResult = null;
            selectedAttribute = null;
            selectedOffering = null;
            _modalRows.Clear();
            RefreshAll();
            _cancelRespecButton.Focus();
        }

        /// <summary>
        /// Sends the respec request using the snapshot values from when the modal opened, not live
        /// ones. _respecPending blocks repeat sends and hides the modal until NotifyRespecResult
        /// clears it.
        /// </summary>
        private void ConfirmRespec()
        {
            if (!_confirmingRespec || _respecPending) return;
            _respecPending = true;
            _confirmingRespec = false;
            LevelDownNetworking.Instance.RespecServerRpc(LevelDownPlayer.GetLocal().GetNetworkId(), _quotedCount,
                _respecQuote.Credits, _quotedLevel, _quotedExperience, _quotedInvestment);
            RefreshAll();
            _exitButton.Focus();
        }

        /// <summary>
        /// Closes the modal without sending anything; the stored quote stays but is replaced the
        /// next time the modal opens.
        /// </summary>
        private void CancelRespec()
        {
            _confirmingRespec = false;
            RefreshAll();
            _exitButton.Focus();
        }

        /// <summary>
        /// Entry point for the respec outcome. It does nothing when no screen is open or the layout
        /// was never built. Otherwise it clears both respec flags, stores the message for the info
        /// line, regenerates offerings because the player's level state may have changed, and
        /// refreshes.
        /// </summary>
        public static void NotifyRespecResult(string message)
        {
            if (_instance == null || _instance.root == null) return;
            _instance._respecPending = false;
            _instance._confirmingRespec = false;
            _instance._respecResult = message;
            _instance.GenerateOfferings();
            _instance.RefreshAll();
            _instance._exitButton.Focus();
        }

        /// <summary>
        /// Per-frame driver. A change in level, XP, respec count or level-up availability resets
        /// the selection and regenerates offerings; a swapped skill set, provenance ledger, apex
        /// kill count or round flag only redraws. The respec UI refreshes every frame because
        /// terminal credits and availability can change without any of these. Then keyboard Y and
        /// gamepad input are handled.
        /// </summary>
        private void Update()
        {
            // Input and refresh are skipped on the opening frame and the one after it, so a button
            // still registered as pressed in those frames is not acted on here.
            if (root == null || Time.frameCount <= _openedFrame + 1) return;
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            var displayState = (_displayedLevel, _displayedExperience, _displayedRespecCount, _displayedCanLevelUp);
            var currentState = (player.Level, player.Experience, player.RespecCount, player.CanLevelUp());
            if (displayState != currentState)
            {
                selectedAttribute = null;
                selectedOffering = null;
                GenerateOfferings();
                RefreshAll();
                _exitButton.Focus();
            }
            else if (!ReferenceEquals(_displayedSaved, player.SavedSkills)
                || !ReferenceEquals(_displayedBorrowed, player.BorrowedSkills)
                || !ReferenceEquals(_displayedProvenance, player.Provenance)
                || _displayedApexKills != player.ApexPredatorKillsThisRound
                || _displayedRoundFlags != RoundFlags(player))
            {
                RefreshAll();
            }
            RefreshRespec();
            if (Keyboard.current?.yKey.wasPressedThisFrame == true && !_confirmingRespec)
                ShowSources(!_showingSources);
            Gamepad gamepad = Gamepad.current;
            if (gamepad is null) return;
            // B takes priority: on the frame it is pressed, none of the other gamepad buttons or
            // directions are processed.
            if (gamepad.buttonEast.wasPressedThisFrame)
                GoBack();
            else
            {
                if (gamepad.buttonNorth.wasPressedThisFrame && !_confirmingRespec)
                    ShowSources(!_showingSources);
                if (gamepad.leftShoulder.wasPressedThisFrame)
                    CycleAttribute(-1);
                if (gamepad.rightShoulder.wasPressedThisFrame)
                    CycleAttribute(1);
                if (gamepad.leftTrigger.wasPressedThisFrame)
                    CycleOffering(-1);
                if (gamepad.rightTrigger.wasPressedThisFrame)
                    CycleOffering(1);
                // The d-pad wins over the left stick; either must pass a 0.5 magnitude (0.25
                // squared) to count. The larger axis picks the direction, and y is inverted so
                // pushing up gives -1, which Navigate treats as moving to the previous row.
                Vector2 input = gamepad.dpad.ReadValue();
                if (input.sqrMagnitude < 0.25f)
                    input = gamepad.leftStick.ReadValue();
                Vector2Int direction = input.sqrMagnitude < 0.25f ? Vector2Int.zero
                    : Mathf.Abs(input.x) > Mathf.Abs(input.y) ? new Vector2Int(input.x > 0 ? 1 : -1, 0)
                    : new Vector2Int(0, input.y > 0 ? -1 : 1);
                // A new direction navigates at once and waits 0.40 s before repeating; while the
                // same direction is held, each later step waits 0.15 s. Trace: press right at t=0
                // moves and sets the next time to 0.40; holding moves again at 0.40, then at 0.55,
                // 0.70 and so on. Releasing resets _lastDirection to zero, so the next press is
                // immediate.
                if (direction != Vector2Int.zero && (direction != _lastDirection || Time.unscaledTime >= _nextNavigationTime))
                {
                    Navigate(direction);
                    _nextNavigationTime = Time.unscaledTime + (direction == _lastDirection ? 0.15f : 0.40f);
                }
                _lastDirection = direction;
                // A runs the stored action of the focused button, the same one a click would run,
                // and only when the button is enabled in the hierarchy.
                if (gamepad.buttonSouth.wasPressedThisFrame && _focusedButton is not null
                    && _focusedButton.enabledInHierarchy && _buttonActions.TryGetValue(_focusedButton, out Action action))
                    action();
            }
        }

        /// <summary>
        /// Decides which buttons gamepad navigation may land on: in the modal, only its two
        /// buttons; in the sources view, only the three action buttons; otherwise everything except
        /// the modal buttons. Disabled buttons are never navigable.
        /// </summary>
        private bool IsNavigable(Button button)
        {
            if (!button.enabledInHierarchy) return false;
            if (_confirmingRespec) return button == _confirmRespecButton || button == _cancelRespecButton;
            if (_showingSources) return button == _levelUpButton || button == _respecButton || button == _exitButton;
            return button != _confirmRespecButton && button != _cancelRespecButton;
        }

        /// <summary>
        /// In the sources view, vertical input scrolls both scroll views by four units (56 px at
        /// unit 14) instead of moving focus. Otherwise focus moves over a grid of rows (attributes,
        /// offerings, actions, or just the modal pair) with non-navigable buttons and empty rows
        /// removed. Rows and columns wrap. When moving between rows the column is clamped: from the
        /// third attribute button (column 2) down to a two-offering row lands on column 1.
        /// </summary>
        private void Navigate(Vector2Int direction)
        {
            if (_showingSources && !_confirmingRespec && direction.y != 0)
            {
                foreach (ScrollView scroll in new[] { _perkScroll, _sourceScroll })
                    scroll.scrollOffset += new Vector2(0f, direction.y * _unit * 4f);
                return;
            }
            Button[][] rows = (_confirmingRespec
                ? new[] { new[] { _confirmRespecButton, _cancelRespecButton } }
                : new[] { _attributeButtons.Values.ToArray(), _offeringButtons.Values.ToArray(),
                    new[] { _levelUpButton, _respecButton, _exitButton } })
                .Select(row => row.Where(IsNavigable).ToArray()).Where(row => row.Length > 0).ToArray();
            if (rows.Length == 0) return;
            int rowIndex = Array.FindIndex(rows, row => Array.IndexOf(row, _focusedButton) >= 0);
            // When focus is on none of the grid's buttons (for example a tab, or a button that was
            // just removed), the first navigable button gets focus instead of moving.
            if (rowIndex < 0)
            {
                rows[0][0].Focus();
                return;
            }
            int columnIndex = Array.IndexOf(rows[rowIndex], _focusedButton);
            if (direction.y != 0)
            {
                rowIndex = (rowIndex + direction.y + rows.Length) % rows.Length;
                columnIndex = Mathf.Min(columnIndex, rows[rowIndex].Length - 1);
            }
            else
                columnIndex = (columnIndex + direction.x + rows[rowIndex].Length) % rows[rowIndex].Length;
            rows[rowIndex][columnIndex].Focus();
        }

        /// <summary>
        /// Selects the next or previous attribute with wraparound and focuses its button, switching
        /// back to the level view first. With nothing selected, +1 picks the first and -1 the last;
        /// from index 3 of 4, +1 gives (3 + 1 + 4) % 4 = 0. It does nothing during respec or when
        /// the player cannot level up.
        /// </summary>
        private void CycleAttribute(int direction)
        {
            if (_confirmingRespec || _respecPending || !LevelDownPlayer.GetLocal().CanLevelUp()) return;
            ShowSources(false);
            Attribute[] attributes = _attributeButtons.Keys.ToArray();
            int index = Array.IndexOf(attributes, selectedAttribute);
            index = index < 0
                ? (direction > 0 ? 0 : attributes.Length - 1)
                : (index + direction + attributes.Length) % attributes.Length;
            selectedAttribute = attributes[index];
            _attributeButtons[selectedAttribute].Focus();
            RefreshAll();
        }

        /// <summary>
        /// Same cycling as CycleAttribute over generatedOfferings; it also does nothing when no
        /// offerings exist, which keeps the modulo off a zero length.
        /// </summary>
        private void CycleOffering(int direction)
        {
            if (_confirmingRespec || _respecPending || !LevelDownPlayer.GetLocal().CanLevelUp() || generatedOfferings.Length == 0) return;
            ShowSources(false);
            int index = Array.IndexOf(generatedOfferings, selectedOffering);
            index = index < 0
                ? (direction > 0 ? 0 : generatedOfferings.Length - 1)
                : (index + direction + generatedOfferings.Length) % generatedOfferings.Length;
            selectedOffering = generatedOfferings[index];
            _offeringButtons[selectedOffering].Focus();
            RefreshAll();
        }

        /// <summary>
        /// B unwinds one layer at a time: close the respec modal, else leave the sources view, else
        /// clear any selection, and only when none of these apply, close the screen.
        /// </summary>
        private void GoBack()
        {
            if (_confirmingRespec)
                CancelRespec();
            else if (_showingSources)
                ShowSources(false);
            else if (selectedOffering is not null || selectedAttribute is not null)
            {
                selectedOffering = null;
                selectedAttribute = null;
                RefreshAll();
                _exitButton.Focus();
            }
            else
                Destroy(gameObject);
        }

        /// <summary>
        /// Button caption for an offering; item offerings carry a suffix while the player is
        /// replaying an item level that was already rewarded. RefreshAll rewrites every caption so
        /// the suffix follows that flag.
        /// </summary>
        string StringifyOffering(TieredOffering offering)
        {
            string text = offering.Offering.Name;
            if (offering.Offering is ItemOffering && LevelDownPlayer.GetLocal().IsRebuildingItemLevel)
                text += " (already rewarded; no item)";
            return text;
        }

        /// <summary>
        /// Rarity accent colours; unlisted rarities fall back to grey. Chaos is black, so text on
        /// dark backgrounds uses RarityTextColor, and the rarity tag draws it white on black
        /// instead.
        /// </summary>
        static Color RarityColor(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Uncommon:
                    return Hex("#00DB1C");
                case Rarity.Rare:
                    return Hex("#4069FF");
                case Rarity.Epic:
                    return Hex("#C500FF");
                case Rarity.Legendary:
                    return Hex("#FFC640");
                case Rarity.Chaos:
                    return Color.black;
                default:
                    return Hex("#A6A6A6");
            }
        }

        static Color RarityTextColor(Rarity rarity) => rarity == Rarity.Chaos ? Hex("#E6E6E6") : RarityColor(rarity);

        /// <summary>
        /// Discards the old offering buttons (their map entries go now; their sizers are pruned on
        /// the next ApplyResponsiveText once detached) and resets the focused and hovered offering
        /// and the preview box. New offerings are generated only while offerings are enabled and
        /// the player can level up; otherwise generatedOfferings stays empty. Each offering gets a
        /// button, a rarity tag and focus/hover callbacks that drive the candidate preview.
        /// </summary>
        public void GenerateOfferings()
        {
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            foreach (Button oldButton in _offeringButtons.Values)
            {
                _buttonActions.Remove(oldButton);
                _buttonKinds.Remove(oldButton);
                _buttonSelected.Remove(oldButton);
            }
            _offeringList.Clear();
            _offeringButtons.Clear();
            generatedOfferings = Array.Empty<TieredOffering>();
            _focusedOffering = null;
            _hoveredOffering = null;
            RefreshCandidatePreview();

            if (!enableOfferings || !player.CanLevelUp())
                return;

            var offerings = Offerings.GenerateOfferings(player);
            generatedOfferings = offerings;
            Plugin.Logger.LogInfo($"Generated {offerings.Length} offerings");

            foreach (TieredOffering offering in offerings)
            {
                Button button = MakeButton("Offering", StringifyOffering(offering), ButtonKind.Offering, () =>
                {
                    // Clicking the chosen offering deselects it and clicking another selects it;
                    // the lambda captures this iteration's offering.
                    selectedOffering = selectedOffering == offering ? null : offering;
                    RefreshAll();
                }, () => selectedOffering == offering);
                _offeringButtons[offering] = button;
                StyleButton(button);

                Label rarity = Text(offering.Rarity.ToString().ToUpperInvariant(), 0.6f,
                    offering.Rarity == Rarity.Chaos ? Color.white : RarityColor(offering.Rarity), 0.12f);
                rarity.style.position = Position.Absolute;
                // Top at 50% with a -50% translate centres the tag vertically whatever the
                // button's wrapped height; the right offset comes from the sizer.
                rarity.style.top = Length.Percent(50);
                rarity.style.translate = new Translate(0, Length.Percent(-50));
                rarity.style.unityTextAlign = TextAnchor.MiddleCenter;
                rarity.style.backgroundColor = offering.Rarity == Rarity.Chaos
                    ? Color.black
                    : new Color(0f, 0f, 0f, 0.35f);
                Border(rarity, 1f, offering.Rarity == Rarity.Chaos ? Color.white : RarityColor(offering.Rarity));
                Size(rarity, (s, u) => { s.right = u * 0.6f; s.paddingLeft = u * 0.35f; s.paddingRight = u * 0.35f; s.paddingTop = u * 0.1f; s.paddingBottom = u * 0.1f; });
                button.Add(rarity);

                button.RegisterCallback<FocusInEvent>(_ =>
                {
                    _focusedOffering = offering;
                    RefreshCandidatePreview();
                    // Scrolls immediately and again on the next scheduler tick, so the focused
                    // button ends up visible even if layout has not yet settled on the first call.
                    _offeringScroll.ScrollTo(button);
                    button.schedule.Execute(() => _offeringScroll.ScrollTo(button));
                });
                button.RegisterCallback<FocusOutEvent>(_ =>
                {
                    // Focus-out and pointer-leave only clear the value if it still refers to this
                    // offering, so moving between two buttons cannot wipe the newer one's value
                    // when the events arrive out of order.
                    if (_focusedOffering == offering) { _focusedOffering = null; RefreshCandidatePreview(); }
                });
                button.RegisterCallback<PointerEnterEvent>(_ => { _hoveredOffering = offering; RefreshCandidatePreview(); });
                button.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    if (_hoveredOffering == offering) { _hoveredOffering = null; RefreshCandidatePreview(); }
                });
                _offeringList.Add(button);
            }
            // New buttons and tags registered sizers using the current unit; running the full
            // reapply also prunes the sizers of the discarded buttons.
            ApplyResponsiveText();
        }

        /// <summary>
        /// Shows the hovered offering, or failing that the focused one, as a name-and-rarity
        /// heading with its description computed against the player's current skills; for an
        /// already-rewarded item level it shows the no-item notice instead. The preview scroll
        /// jumps back to the top whenever an offering is shown.
        /// </summary>
        private void RefreshCandidatePreview()
        {
            TieredOffering offering = _hoveredOffering ?? _focusedOffering;
            _candidatePreview.style.display = offering is null ? DisplayStyle.None : DisplayStyle.Flex;
            _candidatePreview.text = offering is null ? "" :
                $"{offering.Offering.Name} ({offering.Rarity})\n" +
                (offering.Offering is ItemOffering && LevelDownPlayer.GetLocal().IsRebuildingItemLevel
                    ? "Already rewarded at this level: no additional item; attribute still granted."
                    : offering.Offering.Describe(LevelDownPlayer.GetLocal().Skills));
            if (offering is not null)
                _candidatePreview.GetFirstAncestorOfType<ScrollView>().scrollOffset = UnityEngine.Vector2.zero;
        }

        /// <summary>
        /// Text summary of XP progress. Example: level 3, 120 XP, cost 200, cap 10 gives "Level 3
        /// XP: 120/200 (80 XP needed)"; with 250 XP and readyToSpend false it ends with the
        /// round-end notice instead. At or above the cap only the level, "(max)" and the XP are
        /// shown.
        /// </summary>
        public static string FormatExperienceProgress(int level, long experience, int cost, int hardCap, bool readyToSpend)
        {
            if (level >= hardCap) return $"Level {level} (max)  XP: {experience}";
            string progress = $"Level {level}  XP: {experience}/{cost}";
            if (experience < cost)
                return progress + $" ({cost - experience} XP needed)";
            return progress + (readyToSpend ? "" : " (level choice unlocks at round end)");
        }

        /// <summary>
        /// Group-separated integer in invariant culture, e.g. 12345 becomes "12,345" whatever the
        /// system locale.
        /// </summary>
        static string N(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Packs the three once-per-round usage flags into bits 1, 2 and 4 so Update can detect a
        /// change with one integer compare; Pica and soul grafting both used gives 5.
        /// </summary>
        private static int RoundFlags(LevelDownPlayer player) =>
            (player.PicaPowerUsedThisRound ? 1 : 0)
            | (player.CannibalisticTendenciesUsedThisRound ? 2 : 0)
            | (player.SoulGraftingUsedThisRound ? 4 : 0);

        /// <summary>
        /// Redraws everything from the local player and records what it showed for Update's change
        /// check. It fills the header, the XP label and bar (or the round-based captions outside XP
        /// mode), the attribute bars, offering captions and note, and the preview text, then
        /// enables buttons and refreshes the sources view and respec UI. Buttons are restyled last
        /// so enabled and selected states are final.
        /// </summary>
        public void RefreshAll()
        {
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            LevelDownNetworking networking = LevelDownNetworking.Instance;
            bool canLevelUp = player.CanLevelUp();
            bool xpMode = networking.levelingMode == LevelingMode.Xp;
            _displayedLevel = player.Level;
            _displayedExperience = player.Experience;
            _displayedRespecCount = player.RespecCount;
            _displayedCanLevelUp = canLevelUp;
            _displayedSaved = player.SavedSkills;
            _displayedBorrowed = player.BorrowedSkills;
            _displayedProvenance = player.Provenance;
            _displayedApexKills = player.ApexPredatorKillsThisRound;
            _displayedRoundFlags = RoundFlags(player);
            // While a respec is being confirmed or is pending, attribute and offering buttons and
            // the confirm button are disabled.
            bool modalOpen = _confirmingRespec || _respecPending;
            int nextCost = ExperienceProgression.GetLevelCost(player.Level + 1);
            bool atHardCap = player.Level >= networking.levelHardCap;
            _levelLabel.text = canLevelUp
                ? $"LVL {player.Level} <color={Html(Muted)}>»</color> {player.Level + 1}"
                : $"LVL {player.Level}";
            if (xpMode)
            {
                _xpLabel.text = atHardCap ? $"XP BANK {N(player.Experience)} · MAX LEVEL"
                    : $"XP BANK {N(player.Experience)} · NEXT LEVEL {N(nextCost)}"
                        + (player.Experience < nextCost ? $" · {N(nextCost - player.Experience)} NEEDED"
                            : (player.ExperienceReadyToSpend ? "" : " · UNLOCKS AT ROUND END"));
                _xpTrack.style.display = DisplayStyle.Flex;
                // Fill fraction is XP over the next level's cost, clamped to 0–1: 150 of 200 gives
                // 75%. At the cap, or when the cost is zero or negative, the bar shows full, which
                // also keeps the division off zero.
                _xpFill.style.width = Length.Percent(atHardCap || nextCost <= 0
                    ? 100 : Mathf.Clamp01((float)player.Experience / nextCost) * 100);
            }
            else
            {
                _xpLabel.text = canLevelUp ? "LEVEL CHOICE AVAILABLE" : "NEXT LEVEL UNLOCKS AT ROUND END";
                _xpTrack.style.display = DisplayStyle.None;
            }
            string modeLabel = networking.levelingMode == LevelingMode.Xp ? "XP" : (networking.levelingMode == LevelingMode.Free ? "FREE" : "ONCE PER ROUND");
            _metaLabel.text = string.Format("MODE {0} · RESPECS {1}", modeLabel, player.RespecCount);

            // Preview pipeline: start from current skills, add one point to the chosen attribute,
            // apply the chosen offering, then let ProcessModifiers resolve effects relative to the
            // unmodified skills. Everything below compares beforePreview with this result.
            SkillSet beforePreview = player.Skills;
            SkillSet previewSkills = player.Skills;
            if (selectedAttribute is not null)
                previewSkills = previewSkills.Add(selectedAttribute, 1);
            if (selectedOffering is not null)
                previewSkills = selectedOffering.Offering.ApplySkillSet(previewSkills);
            previewSkills = SkillSet.ProcessModifiers(previewSkills, beforePreview);

            foreach (Button button in _attributeButtons.Values)
                button.SetEnabled(canLevelUp && !modalOpen);
            foreach (KeyValuePair<TieredOffering, Button> pair in _offeringButtons)
            {
                pair.Value.text = StringifyOffering(pair.Key);
                pair.Value.SetEnabled(!modalOpen);
            }
            RefreshBars(player, beforePreview, previewSkills);

            bool hasItemOfferings = generatedOfferings.Any(offering => offering.Offering is ItemOffering);
            _offeringHeader.text = generatedOfferings.Length == 0 ? "OFFERING" : (hasItemOfferings ? "ITEM OFFERING" : "ABILITY OFFERING") + " · LT / RT";
            _offeringNote.text = !canLevelUp
                ? xpMode
                    ? atHardCap ? "Maximum level reached."
                        : player.Experience < nextCost ? $"Earn {N(nextCost - player.Experience)} more XP to level up."
                        : "Level choice unlocks at round end."
                    : "Next level unlocks at round end."
                : hasItemOfferings && player.IsRebuildingItemLevel
                    ? "! REPLAYED LEVEL: already rewarded, so no item will spawn; the attribute is still granted."
                    : "";
            _offeringNote.style.color = canLevelUp ? PicaColor : OrangeText;

            List<string> lines = new();
            if (selectedAttribute is not null)
            {
                lines.Add($"{selectedAttribute.Id} {beforePreview.GetAttributeLevel(selectedAttribute)} -> "
                    + $"{previewSkills.GetAttributeLevel(selectedAttribute)}");
            }
            // Lists each capability whose level differs in the preview: "+" for a new capability,
            // "·" with old and new descriptions for a change.
            foreach (var entry in previewSkills.GetAllCapabilities())
            {
                int oldValue = beforePreview.GetCapabilityLevel(entry.Key);
                if (oldValue == entry.Value) continue;
                lines.Add(oldValue == 0
                    ? "+ " + entry.Key.Describe(entry.Value)
                    : "· " + entry.Key.Describe(oldValue) + " -> " + entry.Key.Describe(entry.Value));
            }
            if (selectedOffering?.Offering is ItemOffering)
            {
                lines.Add(player.IsRebuildingItemLevel
                    ? "Already rewarded at this level: no additional item; attribute still granted."
                    : selectedOffering.Offering.Describe(player.Skills));
            }
            // The bank line appears only when there is already something to preview, in XP mode
            // while a level can be bought; it shows the XP left after paying the next level's
            // cost.
            if (lines.Count > 0 && xpMode && canLevelUp)
                lines.Add($"\nBANK {N(player.Experience)} -> {N(player.Experience - nextCost)} XP");
            // With nothing selected, the preview shows the current perks when no level is
            // available, otherwise a prompt to pick.
            if (lines.Count == 0)
                lines.Add(!canLevelUp
                    ? "Current perks:\n" + (player.Skills.DescribeAll() is {Length: > 0} perks ? perks : "None yet.")
                    : "Pick an attribute and an offering to preview the change.");

            _preview.text = string.Join("\n", lines);
            _levelUpButton.SetEnabled(canLevelUp && !modalOpen && selectedAttribute is not null
                && (selectedOffering is not null || !enableOfferings));
            RefreshSources(player);
            RefreshRespec();
            RestyleButtons();
        }

        /// <summary>
        /// Builds stacked segments for each attribute from the provenance breakdown of saved points
        /// (level-ups, Pica, multipliers, unattributed) plus borrowed points, then draws two sets
        /// of bars. Source bars share one scale; level-view bars share a scale large enough to also
        /// fit the white preview gain. Example: totals of 12, 5, 3 and 0 give a source scale of 12
        /// (never below 10); adding one preview point to the 12 gives a preview scale of 13, so
        /// each point is about 7.7% of the bar.
        /// </summary>
        private void RefreshBars(LevelDownPlayer player, SkillSet current, SkillSet preview)
        {
            Dictionary<Attribute, List<(int Value, Color Color, bool Striped)>> segments = new();
            foreach (Attribute attribute in AttributeOrder)
            {
                int saved = player.SavedSkills.GetAttributeLevel(attribute);
                AttributeAttribution attribution = player.Provenance.AttributeBreakdown(attribute.Id, saved);
                segments[attribute] = new()
                {
                    (attribution.LevelUps, Orange, false), (attribution.Pica, PicaColor, false),
                    (attribution.Multiplier, Orange, true), (player.BorrowedSkills.GetAttributeLevel(attribute), BorrowedColor, true),
                    (attribution.Unattributed, UnattributedColor, false)
                };
            }
            int sourceScale = Math.Max(10, segments.Values.Max(list => list.Sum(segment => Math.Max(0, segment.Value))));
            int previewScale = Math.Max(sourceScale, AttributeOrder.Max(attribute =>
                segments[attribute].Sum(segment => Math.Max(0, segment.Value))
                + Math.Max(0, preview.GetAttributeLevel(attribute) - current.GetAttributeLevel(attribute))));
            foreach (Attribute attribute in AttributeOrder)
            {
                int before = current.GetAttributeLevel(attribute);
                int previewAmount = preview.GetAttributeLevel(attribute) - before;
                List<(int Value, Color Color, bool Striped)> previewSegments = segments[attribute].ToList();
                // The preview gain is appended as a white segment only when it is positive; the
                // label shows it as "+n" in white rich text next to the current level.
                if (previewAmount > 0) previewSegments.Add((previewAmount, Color.white, false));
                FillBar(_attributeBars[attribute], previewSegments, previewScale);
                _attributeValues[attribute].text = previewAmount > 0 ? $"{before} <color=#FFFFFF>+{previewAmount}</color>" : before.ToString();
                FillBar(_sourceBars[attribute], segments[attribute], sourceScale);
                _sourceValues[attribute].text = before.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the bar's children as left-to-right segments whose widths are value/scale
        /// percent of the bar; zero or negative values are skipped. A one-pixel dark right border
        /// separates adjacent segments.
        /// </summary>
        private static void FillBar(VisualElement bar, List<(int Value, Color Color, bool Striped)> segments, int scale)
        {
            bar.Clear();
            foreach ((int value, Color color, bool striped) in segments)
            {
                if (value <= 0) continue;
                VisualElement element = new() { pickingMode = PickingMode.Ignore };
                element.style.width = Length.Percent(100f * value / scale);
                element.style.height = Length.Percent(100);
                element.style.flexShrink = 0;
                element.style.backgroundColor = color;
                element.style.borderRightWidth = 1;
                element.style.borderRightColor = Ink;
                if (striped) Stripe(element, color, Darken(color));
                bar.Add(element);
            }
        }

        /// <summary>
        /// Display name for a capability id: the cached offering name if one grants it, else ids
        /// starting with "Multiply" become "&lt;rest&gt; multiplier" ("MultiplyStrength" gives
        /// "Strength multiplier"), else a space is inserted at each lower-to-upper case boundary
        /// ("SomeName" gives "Some Name").
        /// </summary>
        private static string CapabilityName(string id)
        {
            if (_capabilityNames is null)
            {
                _capabilityNames = new Dictionary<string, string>();
                foreach (TieredOffering tiered in Offerings.skillOfferings)
                    if (tiered.Offering is CapabilityOffering capability) _capabilityNames[capability.Capability.Id] = capability.Name;
            }
            if (_capabilityNames.TryGetValue(id, out string name)) return name;
            if (id.StartsWith("Multiply", StringComparison.Ordinal)) return id["Multiply".Length..] + " multiplier";
            return Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Looks up a capability by id and returns null when GetById throws
        /// InvalidOperationException, so callers can test for an unknown id without a try block.
        /// </summary>
        private static Capability TryCapability(string id)
        {
            try { return Capability.GetById(id); } catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Label that interprets rich-text colour tags, used for the source and quote rows built
        /// from formatted strings.
        /// </summary>
        private Label SourceText(string text, float scale, Color color)
        {
            Label label = Text(text, scale, color);
            label.enableRichText = true;
            return label;
        }

        /// <summary>
        /// Two-column source row: the left label grows and shrinks with the space available, and
        /// the optional right label keeps its width (capped at 16 units) and wraps within it. An
        /// empty or null right text leaves the row with one label.
        /// </summary>
        private VisualElement SourceRow(string left, string right, Color color, Color rightColor)
        {
            VisualElement row = Row();
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = new Color(OrangeDim.r, OrangeDim.g, OrangeDim.b, 0.45f);
            Size(row, (s, u) => { s.paddingTop = u * 0.3f; s.paddingBottom = u * 0.3f; s.paddingLeft = u * 0.4f; });
            Label main = SourceText(left, 0.9f, color);
            main.style.flexShrink = 1;
            main.style.flexGrow = 1;
            row.Add(main);
            if (!string.IsNullOrEmpty(right))
            {
                Label meta = SourceText(right, 0.8f, rightColor);
                meta.style.flexShrink = 0;
                meta.style.unityTextAlign = TextAnchor.UpperRight;
                Size(meta, (s, u) => { s.marginLeft = u; s.maxWidth = u * 16f; });
                meta.style.whiteSpace = WhiteSpace.Normal;
                row.Add(meta);
            }
            return row;
        }

        /// <summary>
        /// Appends a heading followed by its rows to the perk panel; an empty group adds nothing,
        /// so only groups with content show.
        /// </summary>
        private void SourceGroup(string title, Color color, List<VisualElement> rows)
        {
            if (rows.Count == 0) return;
            Label heading = Text("» " + title, 0.7f, color, 0.2f);
            Size(heading, (s, u) => { s.marginTop = u * 0.8f; s.marginBottom = u * 0.2f; });
            _perkGroups.Add(heading);
            foreach (VisualElement row in rows) _perkGroups.Add(row);
        }

        /// <summary>
        /// Rebuilds both halves of the sources view. The left half lists, per attribute with any
        /// saved or borrowed points, where the points came from; the right half groups perks into
        /// level-up choices, perk grants, borrowed effects, this-round state, attribute-derived
        /// passives and unattributed older entries. Each part shows a placeholder when it ends up
        /// empty.
        /// </summary>
        private void RefreshSources(LevelDownPlayer player)
        {
            ProvenanceLedger ledger = player.Provenance;
            SkillSet saved = player.SavedSkills;
            SkillSet borrowed = player.BorrowedSkills;
            string donor = string.IsNullOrEmpty(player.BorrowedFrom) ? "a corpse" : player.BorrowedFrom;

            _attributeBreakdown.Clear();
            foreach (Attribute attribute in AttributeOrder)
            {
                int savedValue = saved.GetAttributeLevel(attribute);
                int borrowedValue = borrowed.GetAttributeLevel(attribute);
                // Attributes with no saved or borrowed points get no breakdown row at all.
                if (savedValue + borrowedValue == 0) continue;
                AttributeAttribution attribution = ledger.AttributeBreakdown(attribute.Id, savedValue);
                List<string> lines = new();
                if (attribution.LevelUps > 0)
                    lines.Add($"<color={Html(Orange)}>{attribution.LevelUps} level-up{(attribution.LevelUps == 1 ? "" : "s")}</color> " +
                        $"<color={Html(Muted)}>{string.Join(" ", attribution.LevelUpLevels.Select(level => "L" + level))}</color>");
                if (attribution.Pica > 0)
                    lines.Add($"<color={Html(PicaColor)}>{attribution.Pica} Pica Power</color> <color={Html(Muted)}>permanent</color>");
                // Multiplier entries for this attribute are summed per source, so several entries
                // from one perk collapse into one line: amounts 1 and 1 from the same source show
                // "+2" with their distinct levels. Groups that net to zero are skipped.
                foreach (var group in ledger.Entries.Where(entry => entry.IsAttribute && entry.Target == attribute.Id
                    && entry.Kind == ProvenanceKind.Multiplier).GroupBy(entry => entry.Source))
                {
                    int amount = group.Sum(entry => entry.Amount);
                    if (amount == 0) continue;
                    lines.Add($"<color={Html(Orange)}>{amount:+0;-0} {CapabilityName(group.Key)}</color> " +
                        $"<color={Html(Muted)}>{string.Join(" ", group.Select(entry => "L" + entry.Level).Distinct())}</color>");
                }
                if (borrowedValue > 0)
                    lines.Add($"<color={Html(BorrowedColor)}>+{borrowedValue} {donor}</color> <color={Html(Muted)}>until round end</color>");
                if (attribution.Unattributed > 0)
                    lines.Add($"<color={Html(Muted)}>{attribution.Unattributed} earlier, unattributed (older save)</color>");

                VisualElement row = Row();
                row.style.borderBottomWidth = 1;
                row.style.borderBottomColor = new Color(OrangeDim.r, OrangeDim.g, OrangeDim.b, 0.45f);
                Size(row, (s, u) => { s.paddingTop = u * 0.3f; s.paddingBottom = u * 0.3f; });
                Label name = Text($"{attribute.Id} {savedValue + borrowedValue}", 0.9f, Orange);
                name.style.flexShrink = 0;
                Size(name, (s, u) => s.width = u * 4.5f);
                row.Add(name);
                Label detail = SourceText(string.Join("\n", lines), 0.85f, Orange);
                detail.style.flexShrink = 1;
                detail.style.flexGrow = 1;
                row.Add(detail);
                _attributeBreakdown.Add(row);
            }
            if (_attributeBreakdown.childCount == 0)
                _attributeBreakdown.Add(SourceText("No attribute points yet.", 0.85f, Muted));

            _perkGroups.Clear();
            // Level-up choices and perk grants list only ledger entries with a positive amount, in
            // level order, with "×n" added when an entry counts more than once.
            List<VisualElement> choices = ledger.Entries
                .Where(entry => !entry.IsAttribute && entry.Kind == ProvenanceKind.Choice && entry.Amount > 0)
                .OrderBy(entry => entry.Level)
                .Select(entry => SourceRow(CapabilityName(entry.Target) + (entry.Amount > 1 ? $" ×{entry.Amount}" : ""), "L" + entry.Level, Orange, Muted))
                .ToList();
            SourceGroup("LEVEL-UP CHOICES · PERMANENT", OrangeText, choices);

            List<VisualElement> permanent = ledger.Entries
                .Where(entry => !entry.IsAttribute && entry.Kind == ProvenanceKind.Granted && entry.Amount > 0)
                .OrderBy(entry => entry.Level)
                .Select(entry => SourceRow(CapabilityName(entry.Target) + (entry.Amount > 1 ? $" ×{entry.Amount}" : ""),
                    $"via {CapabilityName(entry.Source)} · L{entry.Level}", Orange, Muted))
                .ToList();
            SourceGroup("GRANTED BY PERKS · PERMANENT", OrangeText, permanent);

            List<VisualElement> borrowedRows = new();
            string[] borrowedAttributes = AttributeOrder.Where(attribute => borrowed.GetAttributeLevel(attribute) > 0)
                .Select(attribute => $"{attribute.Id} +{borrowed.GetAttributeLevel(attribute)}").ToArray();
            if (borrowedAttributes.Length > 0)
                borrowedRows.Add(SourceRow(string.Join(" · ", borrowedAttributes), "temporary", BorrowedColor, Muted));
            foreach (var entry in borrowed.GetAllCapabilities())
            {
                // Only the part of a borrowed capability not explained by borrowed attribute
                // levels gets its own row: level 2 with 1 from attributes leaves 1, so it is
                // listed; level 1 fully from attributes is not.
                int fromOffering = entry.Value - borrowed.CountCapabilityFromAttributes(entry.Key);
                if (fromOffering > 0)
                    borrowedRows.Add(SourceRow(CapabilityName(entry.Key.Id), "temporary", BorrowedColor, Muted));
            }
            SourceGroup("BORROWED FROM " + donor.ToUpperInvariant() + " · UNTIL ROUND END", BorrowedColor, borrowedRows);

            List<VisualElement> roundRows = new();
            SkillSet skills = player.Skills;
            if (skills.GetCapabilityLevel(Capability.ApexPredator) > 0)
            {
                int kills = player.ApexPredatorKillsThisRound;
                // Move bonus is 10% plus 5% per kill, capped at 50%: 3 kills give 25%, and 8 or
                // more kills give 50%.
                float bonus = Mathf.Min(0.5f, 0.1f + kills * 0.05f);
                roundRows.Add(SourceRow($"Apex Predator · {kills} kill{(kills == 1 ? "" : "s")}",
                    $"+{bonus * 100f:0}% move · +{Perks.ApexPredator.GetMeleeCritChanceBonus(player) * 100f:0}% melee crit", PicaColor, PicaColor));
            }
            foreach ((Capability capability, bool used, string label) in new[]
            {
                (Capability.PicaPower, player.PicaPowerUsedThisRound, "Pica Power"),
                (Capability.CannibalisticTendencies, player.CannibalisticTendenciesUsedThisRound, "Cannibalistic Tendencies"),
                (Capability.AdvancedSoulGrafting, player.SoulGraftingUsedThisRound, "Advanced Soul Grafting")
            })
            {
                if (skills.GetCapabilityLevel(capability) > 0)
                    roundRows.Add(SourceRow(label, used ? "used this round" : "ready this round", PicaColor, used ? Muted : PicaColor));
            }
            SourceGroup("THIS ROUND", PicaColor, roundRows);

            List<VisualElement> passive = new();
            List<VisualElement> previous = new();
            // For each saved capability, the part granted by attribute levels is shown as a
            // passive row naming the attributes that grant it at some level from 1 to their
            // current level (a level-0 attribute checks nothing); the ledger's unattributed
            // remainder goes into the older-save group.
            foreach (var capability in saved.GetAllCapabilities())
            {
                int fromAttributes = saved.CountCapabilityFromAttributes(capability.Key);
                CapabilityAttribution attribution = ledger.CapabilityBreakdown(capability.Key.Id, capability.Value, fromAttributes);
                if (fromAttributes > 0)
                {
                    string from = string.Join(" · ", AttributeOrder.Where(attribute =>
                        Enumerable.Range(1, saved.GetAttributeLevel(attribute)).Any(level =>
                            attribute.GetCapabilities(level).Contains(capability.Key))).Select(attribute =>
                        $"{attribute.Id} {saved.GetAttributeLevel(attribute)}"));
                    passive.Add(SourceRow(capability.Key.Describe(fromAttributes), from, Orange, Muted));
                }
                if (attribution.Unattributed > 0)
                {
                    previous.Add(SourceRow(CapabilityName(capability.Key.Id) + (attribution.Unattributed > 1 ? $" ×{attribution.Unattributed}" : ""),
                        "older save", Hex("#B8A99E"), Muted));
                }
            }
            SourceGroup("FROM ATTRIBUTES · PASSIVE", OrangeText, passive);
            SourceGroup("EARLIER · UNATTRIBUTED (OLDER SAVE)", Muted, previous);

            if (_perkGroups.childCount == 0)
                _perkGroups.Add(SourceText("No perks or effects yet. Level up to earn attributes and perks.", 0.85f, Muted));
            // Reapplies sizing because the rows built above were sized with the unit in force when
            // they were created.
            ApplyResponsiveText();
        }

        /// <summary>
        /// Called from RefreshAll and every frame from Update. It shows or hides the modal, enables
        /// the respec buttons, and updates the respec caption and info line, then, while the modal
        /// is open, fills the quote. The pay button needs the modal open, respec available, and a
        /// quote still matching the player's current count, level, XP and invested XP.
        /// </summary>
        private void RefreshRespec()
        {
            LevelDownPlayer player = LevelDownPlayer.GetLocal();
            Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            string unavailable = player.RespecUnavailableReason(terminal);
            bool quoteFresh = _quotedCount == player.RespecCount && _quotedLevel == player.Level
                && _quotedExperience == player.Experience && _quotedInvestment == player.InvestedExperience;
            bool modal = _confirmingRespec && !_respecPending;
            _modal.style.display = modal ? DisplayStyle.Flex : DisplayStyle.None;
            _confirmRespecButton.SetEnabled(modal && unavailable is null && quoteFresh);
            _cancelRespecButton.SetEnabled(modal);
            _respecButton.SetEnabled(!_respecPending && !_confirmingRespec && unavailable is null);
            string price = GetRespecPrice(player);
            string respecText = unavailable is null && price != "unavailable"
                ? "FULL RESPEC · " + price + " CR" : "FULL RESPEC";
            // Texts are compared before assignment so the per-frame calls do not rewrite unchanged
            // labels.
            if (_respecButton.text != respecText) _respecButton.text = respecText;
            StyleButton(_respecButton);
            StyleButton(_confirmRespecButton);
            StyleButton(_cancelRespecButton);
            // The info line shows the pending notice while waiting; otherwise it shows the last
            // result (if any) above either the unavailability reason or the price summary.
            string info = _respecPending ? "Respec pending server confirmation..."
                : (_respecResult is null ? "" : _respecResult + "\n") + (unavailable is not null ? "Respec unavailable: " + unavailable
                    : "Full respec: " + price + " crew credits + 25% of spent XP. Review before paying.");
            if (_respecInfo.text != info) _respecInfo.text = info;
            if (!modal) return;

            string status = unavailable ?? (quoteFresh ? "This cannot be undone." : "Quote expired; cancel and review again.");
            // The quote rows are rebuilt only when the status text changes or the rows were
            // cleared (BeginRespecConfirmation clears them), so the modal is not rebuilt every
            // frame while it stays open.
            if (_modalStatus.text == status && _modalRows.childCount > 0) return;

            _modalStatus.text = status;
            _modalStatus.style.color = unavailable is null && quoteFresh ? PicaColor : DangerColor;
            _modalRows.Clear();
            // The ship's current credits come from the terminal found in the scene and are shown
            // next to the fee only when one exists.
            string ship = terminal != null ? "  <color=" + Html(Muted) + ">(ship " + N(terminal.groupCredits) + ")</color>" : "";
            AddQuoteRow("Fee", $"<color={Html(PicaColor)}>{N(_respecQuote.Credits)} crew credits</color>" + ship, false, 1f);
            AddQuoteRow("Spent XP", N(_quotedInvestment), false, 1f);
            AddQuoteRow("Refund 75% (rounded down)", "+" + N(_respecQuote.RefundedXp), true, 1f);
            AddQuoteRow("Lost 25%", "-" + N(_respecQuote.LostXp), true, 1f, DangerColor);
            AddQuoteRow("Banked XP kept", N(_quotedExperience), false, 1f);
            AddQuoteRow("Rebuild bank", N(_respecQuote.TotalXp) + " XP", false, 1.35f);
            // Counts the permanent Pica attribute points recorded in the ledger so the warning can
            // state how many the reset removes.
            int permanentPica = player.Provenance.Entries
                .Where(entry => entry.IsAttribute && entry.Kind == ProvenanceKind.Pica)
                .Sum(entry => entry.Amount);
            _modalWarning.text = "RESETS ALL attributes and perks, including permanent Pica Power bonuses"
                + (permanentPica > 0 ? $" (+{permanentPica})" : "")
                + " and borrowed / round effects.";
            _modalNote.text = "Surplus XP stays banked even at the level cap. New offerings are deterministic after payment. Replayed item levels spawn no new items. Carried gear is kept; items in removed extra slots drop safely.";
            ApplyResponsiveText();
        }

        /// <summary>
        /// Adds one name/value line to the modal: the name shrinks if space is short, the value
        /// keeps its width and is right-aligned, and indented rows are pushed in by 1.2 units.
        /// Scale enlarges the value text, as for the rebuild bank line.
        /// </summary>
        private void AddQuoteRow(string name, string value, bool indent, float scale,
            Color? valueColor = null)
        {
            VisualElement row = Row();
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.alignItems = Align.Center;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = new Color(OrangeDim.r, OrangeDim.g, OrangeDim.b, 0.5f);
            Size(row, (s, u) => { s.paddingTop = u * 0.3f; s.paddingBottom = u * 0.3f; s.paddingLeft = indent ? u * 1.2f : u * 0.3f; s.paddingRight = u * 0.3f; });
            Label label = Text(name, 0.9f, Orange);
            label.style.flexShrink = 1;
            row.Add(label);
            Label amount = SourceText(value, 0.9f * scale, valueColor ?? Orange);
            amount.style.flexShrink = 0;
            amount.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(amount);
            _modalRows.Add(row);
        }

        /// <summary>
        /// Price caption for the respec button: the formatted credit fee when the policy can quote
        /// one, or "unavailable", which RefreshRespec checks to omit the price.
        /// </summary>
        private static string GetRespecPrice(LevelDownPlayer player)
        {
            return RespecPolicy.TryQuote(player.RespecCount, player.InvestedExperience, player.Experience, out RespecQuote quote)
                ? N(quote.Credits) : "unavailable";
        }

        /// <summary>
        /// Prefix on CloseQuickMenu: returning false skips the original. While this screen is open
        /// and gamepad B was pressed this frame, the quick menu stays open, so B is handled by
        /// GoBack here.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
        private static bool KeepPauseMenuBehindControllerPanel()
        {
            return !(IsOpen && Gamepad.current is not null && Gamepad.current.buttonEast.wasPressedThisFrame);
        }

        /// <summary>
        /// Postfix on CloseQuickMenuPanels: whenever the quick menu closes its panels, any open
        /// level-up screen is destroyed as well.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenuPanels))]
        public static void OnCloseQuickMenuPanels()
        {
            LevelUpScreen screen = FindObjectOfType<LevelUpScreen>();
            if (screen != null)
            {
                Destroy(screen.gameObject);
            }
        }

        /// <summary>
        /// When false, GenerateOfferings creates none and the confirm button no longer waits for an
        /// offering to be chosen.
        /// </summary>
        private static bool enableOfferings = true;
    }
}
