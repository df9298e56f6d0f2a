// Stand-in for the game's items (Item, GrabbableObject and its kinds): written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public float weight = 1f;
    public bool twoHanded, isScrap, syncDiscardFunction;
    public int creditsWorth, minValue, maxValue;
    public GameObject spawnPrefab;
    public string[] toolTips = new string[0];
}

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true, isHeld, isPocketed, heldByPlayerOnServer, isHeldByEnemy, isInShipRoom, isInElevator, isBeingUsed;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public float fallTime;
    public bool reachedFloorTarget, hasHitGround;
    public Vector3 startFallingPosition, targetFloorPosition, originalScale = Vector3.one;

    public virtual void Start()
    {
        originalScale = transform.localScale;
        if (!isHeld && startFallingPosition == Vector3.zero && targetFloorPosition == Vector3.zero) FallToGround();
    }

    public virtual void Update()
    {
        if (isHeld || parentObject != null || reachedFloorTarget) return;
        fallTime += Time.deltaTime * 4f;
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, Mathf.Clamp01(fallTime));
        if (fallTime < 1f) return;
        reachedFloorTarget = true;
        hasHitGround = true;
    }

    public virtual void LateUpdate()
    {
        if (!isHeld || parentObject == null) return;
        transform.position = parentObject.position + Vector3.up + parentObject.forward * 0.4f;
        transform.rotation = parentObject.rotation;
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;

    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = enable;
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayersCollideWithMask : -5;
        Collider[] own = Array.FindAll(GetComponentsInChildren<Collider>(true), c => c.enabled);
        foreach (Collider c in own) c.enabled = false;
        bool found = Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore);
        foreach (Collider c in own) c.enabled = true;
        return found ? hit.point : startPosition;
    }

    public void FallToGround(bool randomizePosition = false)
    {
        Vector3 floor = GetItemFloorPosition();
        if (randomizePosition) floor += new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), 0f, UnityEngine.Random.Range(-0.2f, 0.2f));
        fallTime = 0f;
        reachedFloorTarget = false;
        hasHitGround = false;
        startFallingPosition = transform.localPosition;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!isHeld || playerHeldBy == null || isPocketed) return;
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public void DiscardItemOnClient() => DiscardItem();

    public virtual void DiscardItem()
    {
        if (playerHeldBy != null && playerHeldBy.IsOwner && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        playerHeldBy = null;
    }

    public void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips);
    }

    protected List<IHittable> HittablesInFront(PlayerControllerB player)
    {
        var struck = new List<IHittable>();
        if (player == null || player.gameplayCamera == null) return struck;
        Transform eye = player.gameplayCamera.transform;
        foreach (RaycastHit hit in Physics.SphereCastAll(eye.position, 0.8f, eye.forward, 1.5f, -1, QueryTriggerInteraction.Collide))
        {
            IHittable hittable = hit.collider.GetComponentInParent<IHittable>();
            if (hittable != null && !struck.Contains(hittable) && !hit.collider.transform.IsChildOf(player.transform)) struck.Add(hittable);
        }
        return struck;
    }
}

public class Shovel : GrabbableObject
{
    public int shovelHitForce = 1;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown) HitShovel();
    }

    public void HitShovel(bool cancel = false)
    {
        PlayerControllerB player = playerHeldBy;
        if (cancel || player == null) return;
        foreach (IHittable hittable in HittablesInFront(player))
            hittable.Hit(shovelHitForce, player.gameplayCamera.transform.forward, player, true, 1);
    }
}

public class KnifeItem : GrabbableObject
{
    public int knifeHitForce = 1;
    public ParticleSystem bloodParticle;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown) HitKnife();
    }

    public void HitKnife(bool cancel = false)
    {
        PlayerControllerB player = playerHeldBy;
        if (cancel || player == null) return;
        foreach (IHittable hittable in HittablesInFront(player))
            if (hittable.Hit(knifeHitForce, player.gameplayCamera.transform.forward, player, true, 5) && bloodParticle != null) bloodParticle.Play();
    }
}

public class WalkieTalkie : GrabbableObject
{
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!buttonDown || playerHeldBy == null) return;
        isBeingUsed = !isBeingUsed;
        playerHeldBy.holdingWalkieTalkie = isBeingUsed;
        playerHeldBy.equippedUsableItemQE = true;
        if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerVoiceEffects();
    }

    public override void DiscardItem()
    {
        if (playerHeldBy != null)
        {
            playerHeldBy.holdingWalkieTalkie = false;
            playerHeldBy.equippedUsableItemQE = false;
        }
        base.DiscardItem();
        if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerVoiceEffects();
    }
}

public class RagdollGrabbableObject : GrabbableObject { }

public class GiftBoxItem : GrabbableObject
{
    const uint OpenGiftBoxServerRpcId = 2878544999u;

    public GameObject objectInPresent;
    public int objectInPresentValue;
    public PlayerControllerB previousPlayerHeldBy;
    public ParticleSystem PoofParticle;
    bool _opened;

    public override void Start()
    {
        base.Start();
        RoundManager round = RoundManager.Instance;
        if (objectInPresent != null || round == null || round.currentLevel == null) return;
        List<SpawnableItemWithRarity> choices = round.currentLevel.spawnableScrap.FindAll(s =>
            s.spawnableItem != null && s.spawnableItem.spawnPrefab != null && s.spawnableItem.spawnPrefab.GetComponent<GiftBoxItem>() == null);
        if (choices.Count == 0) return;
        Item content = choices[UnityEngine.Random.Range(0, choices.Count)].spawnableItem;
        objectInPresent = content.spawnPrefab;
        objectInPresentValue = (int)(UnityEngine.Random.Range(content.minValue, content.maxValue) * round.scrapValueMultiplier);
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (!used || _opened || playerHeldBy == null) return;
        _opened = true;
        previousPlayerHeldBy = playerHeldBy;
        playerHeldBy.activatingItem = true;
        OpenGiftBoxServerRpc();
    }

    [ServerRpc(RequireOwnership = false)]
    public void OpenGiftBoxServerRpc()
    {
        NetworkManager networkManager = NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;
        if (__rpc_exec_stage != __RpcExecStage.Server && (networkManager.IsClient || networkManager.IsHost))
        {
            ServerRpcParams serverRpcParams = default;
            FastBufferWriter bufferWriter = __beginSendServerRpc(OpenGiftBoxServerRpcId, serverRpcParams, RpcDelivery.Reliable);
            __endSendServerRpc(ref bufferWriter, OpenGiftBoxServerRpcId, serverRpcParams, RpcDelivery.Reliable);
        }
        if (__rpc_exec_stage != __RpcExecStage.Server || (!networkManager.IsServer && !networkManager.IsHost)) return;
        __rpc_exec_stage = __RpcExecStage.None;

        if (objectInPresent != null)
        {
            StartOfRound round = StartOfRound.Instance;
            Transform parent = round == null ? null : isInElevator ? round.elevatorTransform : round.propsContainer;
            GameObject present = Instantiate(objectInPresent, transform.position + Vector3.up * 0.25f, Quaternion.identity, parent);
            GrabbableObject item = present.GetComponent<GrabbableObject>();
            item.FallToGround();
            item.SetScrapValue(objectInPresentValue);
            item.isInShipRoom = isInShipRoom;
            item.isInElevator = isInElevator;
            item.NetworkObject.Spawn();
        }
        OpenGiftBoxClientRpc();
    }

    [ClientRpc]
    public void OpenGiftBoxClientRpc()
    {
        if (PoofParticle != null) PoofParticle.Play();
        PlayerControllerB holder = playerHeldBy;
        int slot = holder != null ? Array.IndexOf(holder.ItemSlots, this) : -1;
        if (holder != null) holder.activatingItem = false;
        if (slot >= 0) holder.DestroyItemInSlot(slot);
        else if (IsServer && IsSpawned) NetworkObject.Despawn();
        else Destroy(gameObject);
    }

    [RuntimeInitializeOnLoadMethod]
    internal static void InitializeRPCS_GiftBoxItem()
    {
        NetworkManager.__rpc_func_table[OpenGiftBoxServerRpcId] = __rpc_handler_OpenGiftBoxServerRpc;
    }

    static void __rpc_handler_OpenGiftBoxServerRpc(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
    {
        NetworkManager networkManager = target.NetworkManager;
        if (networkManager == null || !networkManager.IsListening) return;
        var box = (GiftBoxItem)target;
        box.__rpc_exec_stage = __RpcExecStage.Server;
        box.OpenGiftBoxServerRpc();
        box.__rpc_exec_stage = __RpcExecStage.None;
    }
}
