using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LevelDown.Example;

public partial class Session
{
    private static void BuildHud(HUDManager hud)
    {
        hud.weightCounter = new GameObject("WeightCounter").AddComponent<TextMeshProUGUI>();
        hud.weightCounter.transform.SetParent(hud.transform, false);
        var frames = new List<Image>();
        var icons = new List<Image>();
        for (int i = 0; i < 4; i++)
        {
            var frame = new GameObject($"Slot{i}").AddComponent<Image>();
            frame.transform.SetParent(hud.transform, false);
            var icon = new GameObject("Icon").AddComponent<Image>();
            icon.transform.SetParent(frame.transform, false);
            frames.Add(frame);
            icons.Add(icon);
        }
        hud.itemSlotIconFrames = frames.ToArray();
        hud.itemSlotIcons = icons.ToArray();
        hud.holdingTwoHandedItem = new GameObject("HoldingTwoHanded").AddComponent<Image>();
        hud.holdingTwoHandedItem.transform.SetParent(hud.transform, false);
        hud.holdingTwoHandedItem.enabled = false;
    }

    private static ShipTeleporter BuildTeleporter(string name, Vector3 position, bool inverse)
    {
        var teleporterObject = new GameObject(name);
        teleporterObject.transform.position = position;
        teleporterObject.AddComponent<NetworkObject>();
        var teleporter = teleporterObject.AddComponent<ShipTeleporter>();
        teleporter.isInverseTeleporter = inverse;
        teleporter.teleporterPosition = teleporterObject.transform;
        teleporter.shipTeleporterAudio = teleporterObject.AddComponent<AudioSource>();
        teleporter.teleporterBeamUpSFX = AudioClip.Create(name + "BeamUp", 4410, 1, 44100, false);
        teleporterObject.GetComponent<NetworkObject>().Spawn();
        return teleporter;
    }

    private static QuickMenuManager BuildQuickMenu()
    {
        var menuObject = new GameObject("QuickMenuManager");
        var quickMenu = menuObject.AddComponent<QuickMenuManager>();
        quickMenu.menuContainer = new GameObject("MenuContainer");
        quickMenu.menuContainer.transform.SetParent(menuObject.transform, false);
        quickMenu.mainButtonsPanel = new GameObject("MainButtons");
        quickMenu.mainButtonsPanel.transform.SetParent(quickMenu.menuContainer.transform, false);
        string[] names = { "Resume", "Settings", "Quit" };
        for (int i = 0; i < names.Length; i++)
        {
            var buttonObject = new GameObject(names[i] + "Button");
            buttonObject.transform.SetParent(quickMenu.mainButtonsPanel.transform, false);
            var rect = buttonObject.AddComponent<RectTransform>();
            rect.anchoredPosition = new Vector2(0f, -40f * i);
            buttonObject.AddComponent<Image>();
            buttonObject.AddComponent<Button>();
            var label = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(buttonObject.transform, false);
            label.text = names[i];
        }
        quickMenu.menuContainer.SetActive(false);
        return quickMenu;
    }
}
