/*
 * Gives a player 4 item slots plus one per CarrySlots capability level by resizing
 * PlayerControllerB.ItemSlots and, for the local player, the HUD slot frames. A level change
 * resizes the inventory, with the server also sending the new count to clients when slots are
 * removed; items in removed slots are dropped by hand before the array is truncated. The
 * WalkieTalkie.DiscardItem patches keep walkie controls working when one walkie leaves the
 * inventory while another is still held. ResizeHudSlots clones the first HUD frame for new slots
 * and re-centres the whole row.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Implements the carry slots attribute, which increases the number of item slots for the player.
/// </summary>
[HarmonyPatch]
public static class CarrySlots
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HUDManager), "Start")]
    public static void InitializeLocalHudSlots()
    {
        if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController == null) { return; }
        var levelDownPlayer = LevelDownPlayer.GetForPlayer(StartOfRound.Instance.localPlayerController);
        // Only counts above the base 4 need new frames here.
        var targetSlotCount = 4 + levelDownPlayer.Skills.GetCapabilityLevel(Capability.CarrySlots);
        if (targetSlotCount > 4)
        {
            ResizeHudSlots(targetSlotCount);
        }
    }

    [dev.evdefen.LevelDown.Core.OnCapabilityChange("CarrySlots")]
    public static void OnCarrySlotsChange(LevelDownPlayer levelDownPlayer, int level, int oldLevel)
    {
        var player = levelDownPlayer.GetComponent<PlayerControllerB>();
        Plugin.Logger.LogInfo($"CarrySlots level changed to {level} for player {player.playerUsername}");
        // Negative levels count as 0, so the inventory never drops below 4 slots.
        var targetSlotCount = 4 + Mathf.Max(0, level);
        // Only shrinking is broadcast; going from level 3 to 1 on a 7-slot player sends 5 to
        // clients before the server resizes its own copy.
        if (targetSlotCount < player.ItemSlots.Length && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && player.IsSpawned) // Server owns item slot length
        {
            LevelDownNetworking.Instance.ResizeCarrySlotsClientRpc(levelDownPlayer.GetNetworkId(), targetSlotCount);
        }
        ResizeInventory(player, targetSlotCount);
    }

    /// <summary>
    /// Resizes the player's inventory slots to the target count, including UI elements for all players and item vfx for local player.
    /// If the number of slots increases, new empty slots are added. If the number of slots decreases, items in the removed slots are dropped.
    /// </summary>
    public static void ResizeInventory(PlayerControllerB player, int targetSlotCount)
    {
        var isLocalHud = StartOfRound.Instance != null
                         && player == StartOfRound.Instance.localPlayerController
                         && HUDManager.Instance != null
                         && HUDManager.Instance.itemSlotIconFrames != null
                         && HUDManager.Instance.itemSlotIconFrames.Length > 0;
        // New HUD frames are made before the array grows so added slots have frames; shrinking the
        // HUD waits until overflow items have been dropped.
        if (isLocalHud && targetSlotCount > HUDManager.Instance.itemSlotIconFrames.Length)
        {
            ResizeHudSlots(targetSlotCount);
        }
        // Overflow items must be dropped before Array.Resize, which would otherwise cut their
        // references out of the slots.
        DropOverflowItems(player, targetSlotCount);
        Array.Resize(ref player.ItemSlots, targetSlotCount);
        // If the selected slot was removed, the player switches to the last remaining one; slot 6
        // with 5 slots becomes slot 4.
        if (player.currentItemSlot >= targetSlotCount || player.currentItemSlot < 0)
        {
            player.SwitchToItemSlot(Mathf.Clamp(player.currentItemSlot, 0, targetSlotCount - 1));
        }
        CarryStrength.RecalculateCarryWeight(player);
        if (isLocalHud && HUDManager.Instance.itemSlotIconFrames.Length != targetSlotCount)
        {
            ResizeHudSlots(targetSlotCount);
        }
    }

    static void DropOverflowItems(PlayerControllerB player, int targetSlotCount)
    {
        // The held item is remembered only if its slot survives; otherwise it is dropped below and
        // nothing is restored afterwards.
        var heldBeforeDrop = player.currentItemSlot >= 0 && player.currentItemSlot < targetSlotCount
            ? player.currentlyHeldObjectServer
            : null;
        // These flags are snapshotted so that, when the held item stays, any change made to them
        // while discarding other items is undone.
        var activatingBeforeDrop = player.activatingItem;
        var inspectingBeforeDrop = player.IsInspectingItem;
        var usableItemQE = player.equippedUsableItemQE;
        var droppedAny = false;
        for (var i = targetSlotCount; i < player.ItemSlots.Length; i++)
        {
            var droppedItem = player.ItemSlots[i];
            if (droppedItem == null)
            {
                continue;
            }
            droppedAny = true;
            var wasHeld = droppedItem == player.currentlyHeldObjectServer;
            if (wasHeld)
            {
                if (player.IsOwner)
                {
                    player.SetSpecialGrabAnimationBool(false, droppedItem);
                }
                player.playerBodyAnimator.SetBool("cancelHolding", true);
                player.playerBodyAnimator.SetTrigger("Throw");
            }
            droppedItem.parentObject = null;
            droppedItem.heldByPlayerOnServer = false;
            // The item is re-parented to the elevator transform or props container with its world
            // position kept, then given physics, visible meshes and its original scale back.
            droppedItem.transform.SetParent(
                player.isInElevator ? player.playersManager.elevatorTransform : player.playersManager.propsContainer,
                worldPositionStays: true);
            player.SetItemInElevator(player.isInHangarShipRoom, player.isInElevator, droppedItem);
            droppedItem.EnablePhysics(true);
            droppedItem.EnableItemMeshes(true);
            droppedItem.transform.localScale = droppedItem.originalScale;
            droppedItem.isHeld = false;
            droppedItem.isPocketed = false;
            // startFallingPosition is expressed in the new parent's space before FallToGround
            // runs; fallTime then gets a random start between -0.3 and 0.05.
            droppedItem.startFallingPosition = droppedItem.transform.parent.InverseTransformPoint(droppedItem.transform.position);
            droppedItem.FallToGround(true);
            droppedItem.fallTime = UnityEngine.Random.Range(-0.3f, 0.05f);
            player.ItemSlots[i] = null;
            // Only the owner runs the item's discard handling and hides the slot icon; other peers
            // clear playerHeldBy themselves unless the item syncs its discard function.
            if (player.IsOwner)
            {
                droppedItem.DiscardItemOnClient();
                if (HUDManager.Instance != null && HUDManager.Instance.itemSlotIcons != null && i < HUDManager.Instance.itemSlotIcons.Length)
                {
                    HUDManager.Instance.itemSlotIcons[i].enabled = false;
                }
            }
            else if (!droppedItem.itemProperties.syncDiscardFunction)
            {
                droppedItem.playerHeldBy = null;
            }
            if (wasHeld)
            {
                // Clears every holding flag so the player is empty-handed, and on the owner also
                // the two-handed hint and control tips.
                player.currentlyHeldObjectServer = null;
                player.currentlyHeldObject = null;
                player.isHoldingObject = false;
                player.activatingItem = false;
                player.twoHanded = false;
                player.twoHandedAnimation = false;
                if (player.IsOwner && HUDManager.Instance != null)
                {
                    HUDManager.Instance.holdingTwoHandedItem.enabled = false;
                    HUDManager.Instance.ClearControlTips();
                }
            }
        }
        // Restored only when something was dropped and the held item survived; walkie controls and
        // the item's control tips are then rebuilt.
        if (droppedAny && heldBeforeDrop != null)
        {
            player.activatingItem = activatingBeforeDrop;
            player.IsInspectingItem = inspectingBeforeDrop;
            player.equippedUsableItemQE = usableItemQE;
            RestoreRetainedWalkieControls(player);
            if (player.IsOwner && HUDManager.Instance != null)
            {
                heldBeforeDrop.SetControlTipsForItem();
            }
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.DiscardItem))]
    static void AfterWalkieDiscard(PlayerControllerB __state)
    {
        if (__state != null)
        {
            RestoreRetainedWalkieControls(__state);
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(WalkieTalkie), nameof(WalkieTalkie.DiscardItem))]
    static void BeforeWalkieDiscard(WalkieTalkie __instance, out PlayerControllerB __state)
    {
        var player = __instance.playerHeldBy;
        // The holder is passed to the postfix only when the discarded walkie is already absent
        // from their slots.
        __state = player != null && Array.IndexOf(player.ItemSlots, __instance) < 0
            ? player
            : null;
    }

    static void RestoreRetainedWalkieControls(PlayerControllerB player)
    {
        // Acts only when the current slot is in range and contains the very item the player is
        // holding, and that item is a walkie.
        if (player.currentItemSlot < 0
            || player.currentItemSlot >= player.ItemSlots.Length
            || player.ItemSlots[player.currentItemSlot] != player.currentlyHeldObjectServer
            || player.currentlyHeldObjectServer is not WalkieTalkie)
        {
            return;
        }
        // holdingWalkieTalkie becomes true if any walkie in the slots is in use; voice effects are
        // refreshed only when that value changes.
        player.equippedUsableItemQE = true;
        var previousHolding = player.holdingWalkieTalkie;
        player.holdingWalkieTalkie = false;
        foreach (var item in player.ItemSlots)
        {
            if (item is WalkieTalkie { isBeingUsed: true })
            {
                player.holdingWalkieTalkie = true;
                break;
            }
        }
        if (player.holdingWalkieTalkie != previousHolding)
        {
            StartOfRound.Instance.UpdatePlayerVoiceEffects();
        }
    }

    /// <summary>
    /// Creates or destroys HUD elements for each slot however necessary, then repositions all slots.
    /// </summary>
    static void ResizeHudSlots(int targetSlotCount)
    {
        var hud = HUDManager.Instance;
        var oldSlotCount = hud.itemSlotIconFrames.Length;
        // Slot 0 is the template for new frames and the size and height reference for the layout,
        // so at least one frame must exist.
        var firstFrame = hud.itemSlotIconFrames[0];

        // Pass 1: Create or Destroy UI elements for each slot however necessary

        // Destroy extra slots
        for (var i = targetSlotCount; i < oldSlotCount; i++)
        {
            // Surplus frames are destroyed before Array.Resize drops their references.
            if (hud.itemSlotIconFrames[i] != null)
            {
                UnityEngine.Object.Destroy(hud.itemSlotIconFrames[i].gameObject);
            }
        }

        Array.Resize(ref hud.itemSlotIconFrames, targetSlotCount);
        Array.Resize(ref hud.itemSlotIcons, targetSlotCount);

        // Create new slots
        for (var i = oldSlotCount; i < targetSlotCount; i++)
        {
            var newFrame = UnityEngine.Object.Instantiate(firstFrame, firstFrame.transform.parent);
            newFrame.name = $"Slot{i}[LevelDown]"; // Probably not important 
            newFrame.rectTransform.eulerAngles = firstFrame.rectTransform.eulerAngles; // Make sure it isn't rotated since instantiation copies parent rotation

            var newIcon = newFrame.transform.GetChild(0).GetComponent<Image>();
            newIcon.name = "icon"; // Probably not important
            newIcon.enabled = false; // Start hidden
            newIcon.rectTransform.eulerAngles = firstFrame.transform.GetChild(0).GetComponent<RectTransform>().eulerAngles; // Make sure it isn't rotated since instantiation copies parent rotation

            hud.itemSlotIconFrames[i] = newFrame;
            hud.itemSlotIcons[i] = newIcon;
        }

        // Pass 2: Set positions for all slots

        var width = firstFrame.rectTransform.sizeDelta.x;
        var yPos = firstFrame.rectTransform.anchoredPosition.y;
        var spacing = width + 5f; // Keeping the original x position anchor, but recentering the icons
        // Frames are spaced one width plus 5 apart and centred on x = 0; with width 40 and 6 slots
        // the spacing is 45 and frames run from -112.5 to 112.5.
        var startX = -(targetSlotCount - 1) * spacing / 2f;

        for (var i = 0; i < targetSlotCount; i++)
        {
            var frame = hud.itemSlotIconFrames[i];
            frame.rectTransform.anchoredPosition = new Vector2(startX + (i * spacing), yPos);
        }
    }
}
