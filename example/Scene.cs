/*
 * Builds the minimal game objects that the game's managers and the plug-ins reach for: HUD
 * elements, the two teleporters, the quick menu and the particle sources that effects are copied
 * from. Session.BuildScene calls these builders once per session, after the host has started and
 * the plug-ins have loaded. Catalog also uses BlankParticle for item effects. These builders run
 * no game logic; each only creates objects and wires fields so that code reading those fields
 * finds objects.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LevelDown.Example;

public partial class Session
{
    /// <summary>
    /// Builds four slot frames and a hidden icon for each. The two lists are filled in the same
    /// order, so itemSlotIcons[i] is the icon inside frame i.
    /// </summary>
    private static void BuildHud(HUDManager hud)
    {
        hud.weightCounter = new GameObject("WeightCounter").AddComponent<TextMeshProUGUI>();
        hud.weightCounter.transform.SetParent(hud.transform, false);
        var frames = new List<Image>();
        var icons = new List<Image>();
        for (int i = 0; i < 4; i++)
        {
            var frame = new GameObject($"Slot{i}", typeof(RectTransform)).AddComponent<Image>();
            frame.transform.SetParent(hud.transform, false);
            frame.rectTransform.sizeDelta = new Vector2(40f, 40f);
            // (i - 1.5) centers the row on x 0, 45 apart: slot 0 at -67.5 and slot 3 at 67.5, all
            // at y -200.
            frame.rectTransform.anchoredPosition = new Vector2((i - 1.5f) * 45f, -200f);
            var icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
            icon.transform.SetParent(frame.transform, false);
            icon.rectTransform.sizeDelta = new Vector2(32f, 32f);
            // Icons start hidden; the screen command prints a star only once something enables
            // one.
            icon.enabled = false;
            frames.Add(frame);
            icons.Add(icon);
        }
        hud.itemSlotIconFrames = frames.ToArray();
        hud.itemSlotIcons = icons.ToArray();
        hud.holdingTwoHandedItem = new GameObject("HoldingTwoHanded").AddComponent<Image>();
        hud.holdingTwoHandedItem.transform.SetParent(hud.transform, false);
        hud.holdingTwoHandedItem.enabled = false;
        // The remaining HUD fields get bare objects with nothing in them.
        hud.audioListenerLowPass = new GameObject("AudioListenerLowPass").AddComponent<Behaviour>();
        hud.gasHelmetAnimator = new GameObject("GasHelmet").AddComponent<Animator>();
        hud.gameOverAnimator = new GameObject("GameOverScreen").AddComponent<Animator>();
    }

    /// <summary>
    /// The teleporter's position field is its own transform, placed at the given point.
    /// </summary>
    private static ShipTeleporter BuildTeleporter(string name, Vector3 position, bool inverse)
    {
        var teleporterObject = new GameObject(name);
        teleporterObject.transform.position = position;
        teleporterObject.AddComponent<NetworkObject>();
        var teleporter = teleporterObject.AddComponent<ShipTeleporter>();
        teleporter.isInverseTeleporter = inverse;
        teleporter.teleporterPosition = teleporterObject.transform;
        teleporter.shipTeleporterAudio = teleporterObject.AddComponent<AudioSource>();
        // The clip is 4410 samples at 44100 Hz, mono: one tenth of a second with nothing written
        // into it.
        teleporter.teleporterBeamUpSFX = AudioClip.Create(name + "BeamUp", 4410, 1, 44100, false);
        // Spawned on the network only after all its fields are set.
        teleporterObject.GetComponent<NetworkObject>().Spawn();
        return teleporter;
    }

    /// <summary>
    /// Three buttons stacked downward, each with a text child carrying its name.
    /// </summary>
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
            var buttonObject = new GameObject(names[i]);
            buttonObject.transform.SetParent(quickMenu.mainButtonsPanel.transform, false);
            var rect = buttonObject.AddComponent<RectTransform>();
            // Resume sits at 0, Settings at -40 and Quit at -80.
            rect.anchoredPosition = new Vector2(0f, -40f * i);
            buttonObject.AddComponent<Image>();
            buttonObject.AddComponent<Button>();
            var label = new GameObject("Text").AddComponent<TextMeshProUGUI>();
            label.transform.SetParent(buttonObject.transform, false);
            label.text = names[i];
        }
        // The container is deactivated after its children are built, so the menu starts closed and
        // its buttons are inactive until it opens.
        quickMenu.menuContainer.SetActive(false);
        return quickMenu;
    }

    /// <summary>
    /// The game's particle objects the plug-in copies its effects from: the steam valve's steam in
    /// the scene, and blank sources at the hierarchy paths it looks for (the jetpack and the
    /// Flowerman are prefabs outside the scene).
    /// </summary>
    private static void BuildEffectSources()
    {
        // The valve's steam particle is made a child of the valve object.
        var valve = new GameObject("SteamValve").AddComponent<SteamValveHazard>();
        valve.valveSteamParticle = BlankParticle("ValveSteamParticle", valve.transform);
        // Roots are cached by first path segment, so both HangarShip paths end up under one
        // Environment root.
        var roots = new Dictionary<string, Transform>();
        foreach (string path in new[] { "Environment/HangarShip/AnimatedShipDoor/SparkParticle (2)", "Environment/HangarShip/ShipModels2b/ChargeStation/ZapParticle",
            "JetpackItem/AnimContainer/BackPartMesh/FlameEffects/SmokeTrail", "Flowerman/FlowermanModel/AnimContainer/PoofParticle" })
        {
            // Split only on '/', so a segment such as "SparkParticle (2)" keeps its space and
            // parentheses as its name.
            string[] names = path.Split('/');
            if (!roots.TryGetValue(names[0], out Transform parent))
                roots[names[0]] = parent = (names[0] is "JetpackItem" or "Flowerman" ? EngineLoop.NewPrefab(names[0]) : new GameObject(names[0])).transform;
            // Middle segments are found or created under the running parent, and the last segment
            // becomes the particle itself. For example, ".../ChargeStation/ZapParticle" builds
            // ShipModels2b and ChargeStation under the shared HangarShip, then adds a ZapParticle
            // particle.
            for (int i = 1; i < names.Length - 1; i++)
            {
                // Transform.Find looks at direct children only, one level per step, so the second
                // path reuses the existing HangarShip. Re-parenting an existing child to the same
                // parent leaves it in place.
                Transform child = parent.Find(names[i]) ?? new GameObject(names[i]).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            BlankParticle(names[^1], parent);
        }
    }

    /// <summary>A particle system with nothing of its own to show, rendered with a supported shader.</summary>
    public static ParticleSystem BlankParticle(string name, Transform parent)
    {
        var particleObject = new GameObject(name);
        particleObject.transform.SetParent(parent, false);
        // The renderer is added before the system, and each call gets its own new material, so no
        // two particles share one.
        particleObject.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit"));
        return particleObject.AddComponent<ParticleSystem>();
    }
}
