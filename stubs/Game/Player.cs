// Stand-in for the game's player classes (GameNetcodeStuff.PlayerControllerB and friends): written from the plug-in's calls; not the game's code.
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution
}

public class PlayerActions
{
    public MovementActions Movement = new MovementActions();

    public class MovementActions
    {
        public InputAction Interact = new InputAction("<Keyboard>/e");
        public InputAction Jump = new InputAction("<Keyboard>/space");
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public GrabbableObject grabBodyObject;
}

public class ReverbPreset : ScriptableObject { }

public class OccludeAudio : MonoBehaviour
{
    public bool overridingLowPass;
}

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public AudioSource voiceAudio;

    public void InitializeComponents()
    {
        if (voiceAudio == null) voiceAudio = GetComponent<AudioSource>();
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        const float Gravity = 38f, FallDamageMeters = 19f;

        public ulong playerSteamId, playerClientId, actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead;
        public int health = 100;
        public bool criticallyInjured, bleedingHeavily;
        public float healthRegenerateTimer;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public GrabbableObject currentlyHeldObjectServer, currentlyHeldObject, currentlyGrabbingObject;
        public int currentItemSlot;
        public bool isHoldingObject, twoHanded, twoHandedAnimation, activatingItem, throwingObject, hasThrownObject;
        public bool IsInspectingItem, equippedUsableItemQE, holdingWalkieTalkie, speakingToWalkieTalkie;
        public float carryWeight = 1f, grabDistance = 3f;

        public float sprintMeter = 1f, sprintTime = 5f, sprintMultiplier = 1f, movementSpeed = 4.6f, jumpForce = 13f;
        public bool isSprinting; // host side: the sprint key held
        public Vector2 moveInputVector; // host side: walk input (x right, y forward)
        public bool isJumping, isPlayerSliding, isFallingFromJump, isFallingNoJump, isCrouching;
        public float fallValue, fallValueUncapped, averageVelocity;
        public Vector3 velocityLastFrame, externalForces, externalForceAutoFade;
        public bool disableMoveInput, disableLookInput, disableInteract, inSpecialInteractAnimation, disableSyncInAnimation;
        public bool isClimbingLadder, jetpackControls, teleportingThisFrame, teleportedLastFrame;
        public bool isInHangarShipRoom, isInElevator, isInsideFactory;
        public bool isUnderwater, isSinking;
        public Collider underwaterCollider;
        public float sinkingValue, hinderedMultiplier = 1f;
        public int isMovementHindered, sourcesCausingSinking;
        public bool setPositionOfDeadPlayer, hasBegunSpectating, voiceMuffledByEnemy;
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;
        public DeadBodyInfo deadBody;

        public CharacterController thisController;
        public Camera gameplayCamera;
        public Ray interactRay;
        public Animator playerBodyAnimator, mapRadarDotAnimator;
        public AudioSource statusEffectAudio, movementAudio;
        public ReverbPreset reverbPreset;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public StartOfRound playersManager;
        public QuickMenuManager quickMenuManager;
        public PlayerActions playerActions;

        bool _exhausted;
        float _airPeak = float.NegativeInfinity;

        public void Awake()
        {
            if (thisController == null) thisController = GetComponent<CharacterController>();
            if (gameplayCamera == null) gameplayCamera = GetComponentInChildren<Camera>();
            playersManager = StartOfRound.Instance;
            playerActions = new PlayerActions();
            playerActions.Movement.Interact.performed += Interact_performed;
            playerActions.Movement.Jump.performed += Jump_performed;
        }

        public void Start()
        {
            if (playersManager == null) playersManager = StartOfRound.Instance;
            if (quickMenuManager == null) quickMenuManager = FindObjectOfType<QuickMenuManager>();
            if (IsOwner && IsSpawned) ConnectClientToPlayerObject();
        }

        public override void OnNetworkSpawn()
        {
            if (IsOwner) ConnectClientToPlayerObject();
        }

        public void OnDestroy()
        {
            if (playerActions == null) return;
            playerActions.Movement.Interact.performed -= Interact_performed;
            playerActions.Movement.Jump.performed -= Jump_performed;
            playerActions.Movement.Interact.Disable();
            playerActions.Movement.Jump.Disable();
        }

        public void ConnectClientToPlayerObject()
        {
            if (StartOfRound.Instance != null) StartOfRound.Instance.localPlayerController = this;
            if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = this;
        }

        public void Update()
        {
            if (gameplayCamera != null) interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (isPlayerDead) return;
            UpdateShipRoomState();
            if (!IsOwner || !isPlayerControlled) return;

            bool moving = !disableMoveInput && moveInputVector.sqrMagnitude > 0.01f;
            if (sprintMeter <= 0f) _exhausted = true;
            else if (sprintMeter >= 0.2f) _exhausted = false;
            if (isSprinting && moving && !_exhausted)
            {
                sprintMultiplier = Mathf.Lerp(sprintMultiplier, 2.25f, Time.deltaTime);
                sprintMeter = Mathf.Clamp(sprintMeter - Time.deltaTime / sprintTime * carryWeight, 0f, 1f);
            }
            else
            {
                sprintMultiplier = Mathf.Lerp(sprintMultiplier, 1f, 10f * Time.deltaTime);
                sprintMeter = Mathf.Clamp(sprintMeter + Time.deltaTime / (sprintTime + (moving ? 4f : 0f)), 0f, 1f);
            }

            Vector3 walk = moving
                ? (transform.right * moveInputVector.x + transform.forward * moveInputVector.y) * (movementSpeed / carryWeight * sprintMultiplier * hinderedMultiplier)
                : Vector3.zero;
            MovePlayer(walk);
            UpdateDrowning();
        }

        void MovePlayer(Vector3 walk)
        {
            if (thisController == null || !thisController.enabled) return;
            bool wasGrounded = thisController.isGrounded;
            if (wasGrounded && fallValue <= 0f)
            {
                fallValue = -1f;
                fallValueUncapped = -1f;
            }
            else
            {
                fallValue = Mathf.Clamp(fallValue - Gravity * Time.deltaTime, -Gravity, 1000f);
                fallValueUncapped -= Gravity * Time.deltaTime;
            }
            Vector3 before = transform.position;
            thisController.Move((walk + externalForces + externalForceAutoFade + Vector3.up * fallValue) * Time.deltaTime);
            externalForces = Vector3.zero;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, 2f * Time.deltaTime);
            velocityLastFrame = (transform.position - before) / Time.deltaTime;
            averageVelocity = velocityLastFrame.magnitude;

            if (!thisController.isGrounded)
            {
                if (wasGrounded) _airPeak = before.y;
                _airPeak = Mathf.Max(_airPeak, transform.position.y);
                isFallingFromJump = isJumping;
                isFallingNoJump = !isJumping;
                return;
            }
            if (!wasGrounded)
            {
                float fall = _airPeak - transform.position.y;
                isJumping = false;
                isFallingFromJump = false;
                isFallingNoJump = false;
                if (fall >= FallDamageMeters && !teleportingThisFrame && !teleportedLastFrame)
                    DamagePlayer(Mathf.Clamp(Mathf.RoundToInt(40f + (fall - FallDamageMeters) * 6f), 40, 100), true, true, CauseOfDeath.Gravity, 0, true);
            }
            _airPeak = transform.position.y;
        }

        void UpdateDrowning()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            if (isUnderwater && underwaterCollider != null && gameplayCamera != null && underwaterCollider.bounds.Contains(gameplayCamera.transform.position))
            {
                round.drowningTimer -= Time.deltaTime / 10f;
                if (round.drowningTimer < 0f)
                {
                    round.drowningTimer = 1f;
                    KillPlayer(Vector3.zero, true, CauseOfDeath.Drowning);
                }
            }
            else round.drowningTimer = Mathf.Clamp(round.drowningTimer + Time.deltaTime, 0.1f, 1f);
        }

        void UpdateShipRoomState()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.shipInnerRoomBounds == null) return;
            bool inShip = round.shipInnerRoomBounds.bounds.Contains(transform.position);
            if (inShip == isInHangarShipRoom && inShip == isInElevator) return;
            isInHangarShipRoom = inShip;
            isInElevator = inShip;
            foreach (GrabbableObject item in ItemSlots)
                if (item != null) SetItemInElevator(inShip, inShip, item);
        }

        public void LateUpdate()
        {
            teleportedLastFrame = teleportingThisFrame;
            teleportingThisFrame = false;
        }

        public void Jump_performed(InputAction.CallbackContext context)
        {
            if ((quickMenuManager == null || !quickMenuManager.isMenuOpen) && IsOwner && isPlayerControlled && !isPlayerDead
                && !inSpecialInteractAnimation && thisController.isGrounded && !isPlayerSliding)
            {
                isJumping = true;
                sprintMeter = Mathf.Clamp(sprintMeter - 0.08f, 0f, 1f);
                StartCoroutine(PlayerJump());
            }
        }

        // The feet leave the ground a frame after the press (the wind-up), at the jump force of that moment.
        System.Collections.IEnumerator PlayerJump()
        {
            yield return null;
            fallValue = jumpForce;
            fallValueUncapped = jumpForce;
        }

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || disableInteract || inSpecialInteractAnimation) return;
            if (quickMenuManager != null && quickMenuManager.isMenuOpen) return;
            BeginGrabObject();
        }

        public void TeleportPlayer(Vector3 pos)
        {
            transform.position = pos;
            teleportingThisFrame = true;
            fallValue = 0f;
            fallValueUncapped = 0f;
            velocityLastFrame = Vector3.zero;
            averageVelocity = 0f;
            _airPeak = pos.y;
        }

        public bool AllowPlayerDeath() => StartOfRound.Instance == null || !StartOfRound.Instance.shipIsLeaving;

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 10 && !criticallyInjured) MakeCriticallyInjured(true);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, damageNumber > 0);
        }

        // Runs on whichever copy it is called on: no second peer exists to run it for a remote player.
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default)
        {
            if (isPlayerDead || !AllowPlayerDeath()) return;
            DropAllHeldItems();
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            isJumping = false;
            if (thisController != null) thisController.enabled = false;
            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.livingPlayers = Math.Max(0, StartOfRound.Instance.livingPlayers - 1);
                StartOfRound.Instance.allPlayersDead = StartOfRound.Instance.livingPlayers == 0;
            }
            if (spawnBody) SpawnDeadBody(transform.position + positionOffset);
        }

        void SpawnDeadBody(Vector3 position)
        {
            var body = new GameObject(playerUsername + " body");
            body.transform.position = position;
            var collider = body.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.2f, 0f);
            collider.size = new Vector3(0.6f, 0.4f, 1.8f);
            body.AddComponent<NetworkObject>();
            var info = body.AddComponent<DeadBodyInfo>();
            var ragdoll = body.AddComponent<RagdollGrabbableObject>();
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = "Body";
            item.weight = 1.1f;
            ragdoll.itemProperties = item;
            info.playerScript = this;
            info.grabBodyObject = ragdoll;
            if (NetworkManager != null && NetworkManager.IsServer) ragdoll.NetworkObject.Spawn();
            deadBody = info;
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Limp", enable);
        }

        /// <summary>
        /// The body is empty, so no blood marks are cleared in this stub; the game's version resets
        /// the player's blood visuals.
        /// </summary>
        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { }

        public void ResetZAndXRotation()
        {
            Vector3 euler = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, euler.y, 0f);
        }

        /// <summary>
        /// Only the renderers under playerObject are toggled here, and disableLocalArms is ignored;
        /// the game's version also hides the local player's first-person arms when that flag is
        /// set.
        /// </summary>
        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (Renderer renderer in playerObject.GetComponentsInChildren<Renderer>(true)) renderer.enabled = enable;
        }

        public void Crouch(bool crouch) => isCrouching = crouch;

        public void DisableJetpackControlsLocally() => jetpackControls = false;

        // Items -------------------------------------------------------------------------------

        public int FirstEmptyItemSlot() => Array.IndexOf(ItemSlots, null);

        public void BeginGrabObject()
        {
            if (!IsOwner || isPlayerDead || twoHanded || gameplayCamera == null) return;
            interactRay = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (!Physics.Raycast(interactRay, out RaycastHit hit, grabDistance, -1, QueryTriggerInteraction.Ignore)) return;
            currentlyGrabbingObject = hit.collider.GetComponentInParent<GrabbableObject>();
            if (currentlyGrabbingObject == null || !currentlyGrabbingObject.grabbable || currentlyGrabbingObject.isHeld) return;
            if (ItemSlots[currentItemSlot] != null && FirstEmptyItemSlot() < 0) return;
            twoHanded = currentlyGrabbingObject.itemProperties.twoHanded;
            GrabObjectServerRpc(currentlyGrabbingObject.NetworkObject);
        }

        [ServerRpc]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            bool valid = grabbedObject.TryGet(out NetworkObject networkObject)
                && networkObject.GetComponent<GrabbableObject>() is GrabbableObject item && !item.isHeld && !item.heldByPlayerOnServer;
            GrabObjectClientRpc(valid, grabbedObject);
        }

        [ClientRpc]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject networkObject)) return;
            GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : FirstEmptyItemSlot();
            if (item == null || slot < 0) return;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.heldByPlayerOnServer = true;
            item.parentObject = transform;
            item.EnablePhysics(false);
            carryWeight = Mathf.Clamp(carryWeight + Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            SetItemInElevator(isInHangarShipRoom, isInElevator, item);
            SwitchToItemSlot(slot, item);
            currentlyGrabbingObject = null;
            if (IsOwner) item.SetControlTipsForItem();
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            GrabbableObject previous = currentlyHeldObjectServer;
            GrabbableObject next = ItemSlots[slot];
            if (previous != null && previous != next)
            {
                previous.isPocketed = true;
                previous.EnableItemMeshes(false);
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = next;
            currentlyHeldObject = next;
            isHoldingObject = next != null;
            twoHanded = next != null && next.itemProperties.twoHanded;
            twoHandedAnimation = twoHanded;
            if (next != null)
            {
                next.isPocketed = false;
                next.EnableItemMeshes(true);
            }
            HUDManager hud = HUDManager.Instance;
            if (!IsOwner || hud == null) return;
            if (hud.holdingTwoHandedItem != null) hud.holdingTwoHandedItem.enabled = twoHanded;
            if (fillSlotWithItem != null && hud.itemSlotIcons != null && slot < hud.itemSlotIcons.Length && hud.itemSlotIcons[slot] != null)
                hud.itemSlotIcons[slot].enabled = true;
        }

        public void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Grab", setTrue);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
        }

        Transform DropParent(bool inElevator) =>
            StartOfRound.Instance == null ? null : inElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer;

        void ReleaseHeld(GrabbableObject item)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                if (ItemSlots[i] != item) continue;
                ItemSlots[i] = null;
                HideSlotIcon(i);
                carryWeight = Mathf.Clamp(carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            }
            item.parentObject = null;
            item.heldByPlayerOnServer = false;
            item.isHeld = false;
            item.isPocketed = false;
            item.EnablePhysics(true);
            item.EnableItemMeshes(true);
            if (item != currentlyHeldObjectServer) return;
            currentlyHeldObjectServer = null;
            currentlyHeldObject = null;
            isHoldingObject = false;
            twoHanded = false;
            twoHandedAnimation = false;
            activatingItem = false;
            if (IsOwner && HUDManager.Instance != null && HUDManager.Instance.holdingTwoHandedItem != null)
                HUDManager.Instance.holdingTwoHandedItem.enabled = false;
        }

        void HideSlotIcon(int slot)
        {
            HUDManager hud = HUDManager.Instance;
            if (IsOwner && hud != null && hud.itemSlotIcons != null && slot < hud.itemSlotIcons.Length && hud.itemSlotIcons[slot] != null)
                hud.itemSlotIcons[slot].enabled = false;
        }

        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
        {
            ReleaseHeld(dropObject);
            dropObject.transform.SetParent(DropParent(droppedInElevator), true);
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            dropObject.startFallingPosition = dropObject.transform.localPosition;
            dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.fallTime = 0f;
            dropObject.reachedFloorTarget = false;
            dropObject.hasHitGround = false;
        }

        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            Vector3 floor = item.GetItemFloorPosition(transform.position + transform.forward * 0.5f + Vector3.up);
            Transform parent = DropParent(isInElevator);
            Vector3 localFloor = parent != null ? parent.InverseTransformPoint(floor) : floor;
            bool inElevator = isInElevator, inShipRoom = isInHangarShipRoom;
            SetObjectAsNoLongerHeld(inElevator, inShipRoom, localFloor, item, (int)transform.eulerAngles.y);
            item.DiscardItemOnClient();
            ThrowObjectClientRpc(inElevator, inShipRoom, localFloor, item.NetworkObject, (int)transform.eulerAngles.y);
        }

        [ClientRpc]
        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
        {
            if (!IsOwner && grabbedObject.TryGet(out NetworkObject networkObject) && networkObject.GetComponent<GrabbableObject>() is GrabbableObject item)
            {
                SetObjectAsNoLongerHeld(droppedInElevator, droppedInShipRoom, targetFloorPosition, item, floorYRot);
                item.playerHeldBy = null;
            }
            throwingObject = false;
        }

        public void PlaceGrabbableObject(Transform parentObject, Vector3 positionOffset, bool matchRotationOfParent, GrabbableObject placeObject)
        {
            ReleaseHeld(placeObject);
            placeObject.transform.SetParent(parentObject, true);
            placeObject.transform.localPosition = positionOffset;
            if (matchRotationOfParent) placeObject.transform.localRotation = Quaternion.identity;
            placeObject.startFallingPosition = placeObject.targetFloorPosition = positionOffset;
            placeObject.fallTime = 1f;
            placeObject.reachedFloorTarget = true;
            placeObject.hasHitGround = true;
            placeObject.DiscardItemOnClient();
        }

        public void DestroyItemInSlot(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == null) return;
            ReleaseHeld(item);
            if (NetworkManager != null && NetworkManager.IsServer && item.IsSpawned) item.NetworkObject.Despawn();
            else Destroy(item.gameObject);
        }

        public void DespawnHeldObjectOnClient()
        {
            if (currentlyHeldObjectServer != null) DestroyItemInSlot(currentItemSlot);
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                if (item == null) continue;
                ReleaseHeld(item);
                if (!itemsFall) continue;
                item.transform.SetParent(DropParent(isInElevator), true);
                SetItemInElevator(isInHangarShipRoom, isInElevator, item);
                item.FallToGround(true);
                item.fallTime = UnityEngine.Random.Range(-0.3f, 0.05f);
                item.DiscardItemOnClient();
            }
            carryWeight = 1f;
            if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        }
    }
}
