// Stand-in for the game's HUD, pause menu and sound manager (HUDManager, QuickMenuManager, SoundManager): written from the plug-in's calls; not the game's code.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    public TextMeshProUGUI weightCounter;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public Image[] itemSlotIcons = new Image[0];
    public Image[] itemSlotIconFrames = new Image[0];
    public Image itemOnlySlotIcon, holdingTwoHandedItem;
    public AudioSource UIAudio;
    public Behaviour audioListenerLowPass;
    public Animator gasHelmetAnimator, gameOverAnimator;

    public void Awake() => Instance = this;

    public void Start() { }

    public void Update()
    {
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (player == null || weightCounter == null) return;
        weightCounter.text = $"{Mathf.RoundToInt(Mathf.Clamp(player.carryWeight - 1f, 0f, 100f) * 105f)} lb";
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "")
    {
        // Chat lines go only to the console here; the game's version adds them to its on-screen
        // chat box.
        Console.WriteLine(string.IsNullOrEmpty(nameOfUserWhoTyped) ? $"[chat] {chatMessage}" : $"[chat] {nameOfUserWhoTyped}: {chatMessage}");
    }

    public void ChangeControlTipMultiple(string[] allLines)
    {
        for (int i = 0; i < controlTipLines.Length; i++)
            if (controlTipLines[i] != null) controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : "";
    }

    public void ClearControlTips() => ChangeControlTipMultiple(null);

    /// <summary>
    /// The body is empty, so health never shows on the HUD in this stub; the game's version redraws
    /// its on-screen health display.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    /// <summary>
    /// The body is empty in this stub; the game's version tears down its spectator display.
    /// </summary>
    public void RemoveSpectateUI() { }

    public void UpdateBoxesSpectateUI() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public GameObject menuContainer, mainButtonsPanel;
    public bool isMenuOpen;

    public void Update()
    {
        if (isMenuOpen && Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame) CloseQuickMenu();
    }

    public void OpenQuickMenu()
    {
        if (menuContainer != null) menuContainer.SetActive(true);
        if (mainButtonsPanel != null) mainButtonsPanel.SetActive(true);
        isMenuOpen = true;
    }

    public void CloseQuickMenu()
    {
        CloseQuickMenuPanels();
        if (menuContainer != null) menuContainer.SetActive(false);
        isMenuOpen = false;
    }

    public void CloseQuickMenuPanels()
    {
        if (mainButtonsPanel != null) mainButtonsPanel.SetActive(true);
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public float[] playerVoicePitchTargets = { 1f, 1f, 1f, 1f };
    public float[] playerVoicePitches = { 1f, 1f, 1f, 1f };

    public void Awake() => Instance = this;

    public void SetPlayerPitch(float pitch, int playerObjNum) => playerVoicePitches[playerObjNum] = pitch;
}
