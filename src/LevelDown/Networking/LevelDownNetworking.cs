/*
 * Carries LevelDown's progression state between host and clients over Unity Netcode, hooked into
 * the game through Harmony postfixes. When GameNetworkManager starts, it builds a hidden handler
 * prefab with a hash-derived GlobalObjectIdHash and registers it; the host spawns a copy when
 * StartOfRound wakes, and OnNetworkSpawn makes that copy the static Instance. The host owns the
 * configuration (leveling mode, caps, seed, XP tuning), checks every client ServerRpc (level-up,
 * respec, devouring scrap or corpses, hit attribution), changes LevelDownPlayer, saves, and then
 * rebroadcasts that player's whole state. Clients apply each snapshot at once, or queue it in
 * _pendingPlayerStates until Update can find the player object. For every RPC, the sending branch
 * and its registered handler must write and read fields in exactly the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using dev.evdefen.LevelDown;
using dev.evdefen.LevelDown.Patches;
using dev.evdefen.LevelDown.Perks;
using dev.evdefen.LevelDown.UI;
using dev.evdefen.LevelDown.Utilities;
using GameNetcodeStuff;
using HarmonyLib;
using LevelDown.Core;
using LevelDown.Core.Offerings;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Attribute = LevelDown.Core.Attribute;

namespace LevelDown.Networking
{
   [HarmonyPatch]
   public partial class LevelDownNetworking : NetworkBehaviour
   {
      /// <summary>
      /// Template object built once by Init and reused by every later session. The null check in
      /// Init relies on it so a second GameNetworkManager start does not register a duplicate
      /// prefab.
      /// </summary>
      private static GameObject NetworkHandlerPrefab;
      private static LevelDownNetworking _instance;

      public static LevelDownNetworking Instance
      {
         get
         {
            // The == test uses UnityEngine.Object's overloaded equality, so a destroyed handler
            // also counts as null and triggers the search. The result can still be null when no
            // handler is spawned, and static callers such as UpdateLevelCap dereference it
            // directly.
            if (_instance == null)
            {
               // Fallback: look up the scene singleton if the static is stale.
               _instance = FindAnyObjectByType<LevelDownNetworking>();
            }
            return _instance;
         }
         private set => _instance = value;
      }

      // ---------- Prefab registration ----------

      [HarmonyPatch(typeof(GameNetworkManager), "Awake")]
      [HarmonyPostfix]
      private static void PreInit()
      {
         // Scans every type in this assembly for non-public static or instance methods tagged
         // RuntimeInitializeOnLoadMethod and invokes each one with no target. This is how
         // InitializeRPCS_LevelDownNetworking fills Netcode's RPC table before any message
         // arrives. Public methods are not matched because BindingFlags.Public is absent, and only
         // static methods can be invoked this way since no target object is passed.
         Type[] types = Assembly.GetExecutingAssembly().GetTypes();
         foreach (Type t in types)
         {
            MethodInfo[] methods = t.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            foreach (MethodInfo m in methods)
            {
               object[] attributes = m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false);
               if (attributes.Length > 0)
               {
                  m.Invoke(null, null);
               }
            }
         }
      }

      [HarmonyPatch(typeof(GameNetworkManager), "Start")]
      [HarmonyPostfix]
      private static void Init()
      {
         // Assets load first, so they exist before the handler prefab (and anything its behaviours
         // touch) is created.
         Plugin.InitializeAssets();
         if (NetworkHandlerPrefab == null)
         {
            // The container is inactive and HideAndDontSave, so the template child stays inactive
            // and hidden and its LevelDownNetworking.Awake does not run here. Instantiate makes an
            // active root copy, so Awake runs only on spawned instances.
            GameObject dummyPrefabContainer = new GameObject("LevelDownGeneratedPrefabs");
            dummyPrefabContainer.hideFlags = HideFlags.HideAndDontSave;
            dummyPrefabContainer.SetActive(false);
            GameObject gameObject = new GameObject("LevelDownNetworking");
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            gameObject.transform.parent = dummyPrefabContainer.transform;

            // Host and every client must compute the same GlobalObjectIdHash so Netcode can match
            // the spawned object to the registered prefab. Hashing a fixed UTF-8 string with MD5
            // and taking the first four digest bytes as a uint gives each peer the same value
            // without any shared state.
            byte[] bytes = MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("dev.evdefen.leveldown"));
            NetworkObject networkObj = gameObject.AddComponent<NetworkObject>();
            // Scene migration sync on, plus not destroying with the scene, keeps the single
            // handler alive and synchronized across scene loads instead of being torn down with
            // the level.
            networkObj.SceneMigrationSynchronization = true;
            networkObj.DestroyWithScene = false;
            uint networkObjPrefabHash = BitConverter.ToUInt32(bytes, 0);
            Plugin.Logger.LogInfo($"[LevelDownNetworking] GlobalObjectIdHash: {networkObjPrefabHash}");
            // GlobalObjectIdHash has no public setter, so it is written by reflection. This must
            // happen before AddNetworkPrefab, which indexes the prefab by that hash.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObj, networkObjPrefabHash);

            // The container, and with it the template child, survives scene changes, so
            // NetworkHandlerPrefab keeps pointing at a live object.
            UnityEngine.Object.DontDestroyOnLoad(dummyPrefabContainer);
            // All three behaviours share one NetworkObject, so a single Spawn brings up
            // LevelDownNetworking together with the BigArms and SuperheroLanding handlers.
            gameObject.AddComponent<LevelDownNetworking>();
            gameObject.AddComponent<BigArmsNetworkBehaviour>();
            gameObject.AddComponent<SuperheroLandingNetworkBehaviour>();

            // Every peer runs this postfix, so clients have the same prefab registered when the
            // host's spawn message for it arrives.
            NetworkManager.Singleton.AddNetworkPrefab(gameObject);
            NetworkHandlerPrefab = gameObject;
         }
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(StartOfRound), "Awake")]
      private static void SpawnNetworkHandler()
      {
         // Only the host or server instantiates and spawns the handler; clients receive their copy
         // through Netcode replication of the registered prefab. A new copy is spawned every time
         // StartOfRound wakes.
         if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer)
         {
            GameObject networkHandlerHost = UnityEngine.Object.Instantiate(NetworkHandlerPrefab);
            networkHandlerHost.GetComponent<NetworkObject>().Spawn();
         }
      }

      /// <summary>
      /// Host-only. Clamps the requested soft cap to the hard cap, sends both caps to clients and
      /// persists the soft cap in the current save file. Example: hard cap 10 and a request of 11
      /// store and broadcast 10. Calls on clients do nothing.
      /// </summary>
      private static void UpdateLevelCap(int value)
      {
         if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer)
         {
            Instance.levelSoftCap = Mathf.Min(value, Instance.levelHardCap);
            Instance.SetMaxLevelClientRpc(Instance.levelSoftCap, Instance.levelHardCap);
            ES3.Save("LevelDown_SoftLevelCap", Instance.levelSoftCap, GameNetworkManager.Instance.currentSaveFileName);
            Plugin.Logger.LogInfo($"[LevelDownNetworking] Level cap set to {Instance.levelSoftCap}");
         }
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
      private static void IncrementLevelCap()
      {
         // Runs when the ship is set ready to land, which this code treats as the end of a round.
         // Order on the host: credit round experience, clear per-round abilities on the host's
         // players, tell clients to do the same, then advance the cap by mode.
         if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer)
         {
            ExperienceProgression.CompleteRound();

            foreach (LevelDownPlayer player in LevelDownPlayer.GetAll())
            {
               player.ResetRoundAbilities();
            }
            // Besides resetting live players on each client, this RPC also strips round state from
            // snapshots still queued in _pendingPlayerStates.
            Instance.ResetRoundAbilitiesClientRpc();

            // OncePerRound raises the soft cap by one each round (e.g. 3 becomes 4, clamped to the
            // hard cap). Free jumps straight to the hard cap. Xp mode leaves the cap untouched,
            // since levels are then paid for with experience in LevelUpServerRpc.
            if (Instance.levelingMode == LevelingMode.OncePerRound)
            {
               UpdateLevelCap(Instance.levelSoftCap + 1);
            }
            else if (Instance.levelingMode == LevelingMode.Free)
            {
               UpdateLevelCap(Instance.levelHardCap);
            }
         }
      }

      // ---------- State sync ----------

      protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
      {
         // Netcode calls this on the server when it writes spawn data for a joining client, and on
         // that client when it reads the data back. This is how late joiners get caps, seed and XP
         // tuning without the RPCs sent earlier, so the field order must stay identical in both
         // directions.
         serializer.SerializeValue(ref levelSoftCap);
         serializer.SerializeValue(ref levelHardCap);
         serializer.SerializeValue(ref seed);

         serializer.SerializeValue(ref experienceSurvivalXp);
         serializer.SerializeValue(ref experienceCreditsPerXp);
         serializer.SerializeValue(ref experienceKillXpPerStartingHp);
         serializer.SerializeValue(ref experienceBaseLevelCost);
         serializer.SerializeValue(ref experienceLevelCostIncrement);

         // The enum travels as an int. On read, an int that is not a defined LevelingMode throws
         // instead of storing an out-of-range enum value.
         int mode = (int)levelingMode;
         serializer.SerializeValue(ref mode);
         if (serializer.IsReader)
         {
            if (!Enum.IsDefined(typeof(LevelingMode), mode))
            {
               throw new InvalidOperationException($"Received unsupported leveling mode {mode}.");
            }
            levelingMode = (LevelingMode)mode;
         }

         base.OnSynchronize(ref serializer);
      }

      public void Awake()
      {
         // Host-only initialization from plugin config. Clients keep the field defaults until
         // OnSynchronize or the RPCs below overwrite them.
         if (NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer)
         {
            // Parsing ignores case. An unrecognized setting throws out of Awake rather than
            // falling back to a default mode.
            if (!Enum.TryParse(Plugin.LevelingModeSetting.Value, true, out levelingMode))
            {
               throw new InvalidOperationException($"Unsupported leveling mode: {Plugin.LevelingModeSetting.Value}");
            }
            experienceSurvivalXp = Plugin.ExperienceSurvivalXp.Value;
            experienceCreditsPerXp = Plugin.ExperienceCreditsPerXp.Value;
            experienceKillXpPerStartingHp = Plugin.ExperienceKillXpPerStartingHp.Value;
            experienceBaseLevelCost = Plugin.ExperienceBaseLevelCost.Value;
            experienceLevelCostIncrement = Plugin.ExperienceLevelCostIncrement.Value;
            // In Free mode the soft cap starts at the hard cap (10 by default). Other modes resume
            // the soft cap saved in the current save file, or 0 when none is stored.
            levelSoftCap = levelingMode == LevelingMode.Free ? levelHardCap :
               ES3.Load<int>("LevelDown_SoftLevelCap", GameNetworkManager.Instance.currentSaveFileName, 0);
            // -1 marks "no seed saved". A new seed is then drawn from the full int range and
            // persisted, so the same save file keeps the same seed across sessions.
            seed = ES3.Load<int>("LevelDown_Seed", GameNetworkManager.Instance.currentSaveFileName, -1);
            if (seed == -1)
            {
               seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
               ES3.Save("LevelDown_Seed", seed, GameNetworkManager.Instance.currentSaveFileName);
            }
            // These broadcasts cover clients already present. Clients that join later get the same
            // values through OnSynchronize.
            SetMaxLevelClientRpc(levelSoftCap, levelHardCap);
            SetSeedClientRpc(seed);
         }
      }

      // Client-side: apply player states that arrived before the player object existed.
      private void Update()
      {
         // Keys are copied to an array first because entries are removed inside the loop, and
         // removing while enumerating the dictionary directly would throw.
         ulong[] networkIds = _pendingPlayerStates.Keys.ToArray();
         foreach (ulong networkId in networkIds)
         {
            // A snapshot whose player object still does not exist stays queued and is retried
            // every frame until the player appears, the player's borrow is cleared, or the handler
            // despawns.
            LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(networkId);
            if (player == null)
            {
               continue;
            }
            PlayerState state = _pendingPlayerStates[networkId];
            // Applies the queued snapshot in the same order SyncPlayerStatesClientRpc uses for a
            // player that already exists: level and skills, experience, respec data, borrowed
            // skills and source, decoded provenance, then the per-round flags.
            player.ApplyNetworkState(state.Level, state.Skills);
            player.SetExperience(state.Experience, state.ExperienceReadyToSpend);
            player.SetRespecState(
               state.RespecCount,
               state.InvestedExperience,
               state.ItemRewardHighWaterMark,
               state.ProgressionLoaded);
            player.ApplyBorrowedSkills(state.BorrowedSkills);
            player.SetBorrowedFrom(state.BorrowedFrom);
            player.SetProvenance(ProvenanceLedger.Decode(state.Provenance));
            player.SetPicaPowerUsedThisRound(state.PicaPowerUsedThisRound);
            player.SetCannibalisticTendenciesUsedThisRound(state.CannibalisticTendenciesUsedThisRound);
            player.SetSoulGraftingUsedThisRound(state.SoulGraftingUsedThisRound);
            player.SetApexPredatorKillsThisRound(state.ApexPredatorKillsThisRound);
            _pendingPlayerStates.Remove(networkId);

            // Only the local player's snapshot changes what the level-up notification shows, so
            // remote players do not trigger a refresh.
            if (player == LevelDownPlayer.GetLocal())
            {
               LevelUpNotification.Refresh();
            }
         }
      }

      [ClientRpc]
      public void SetMaxLevelClientRpc(int softCap, int hardCap)
      {
         // When the network manager is missing or not listening there is no session to send to or
         // receive from, so the call is dropped silently. Every RPC below starts with the same
         // check.
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Every RPC in this class runs in two passes. When called on the server (stage not
         // Execute), the arguments are bit-packed under this method's id and sent. The registered
         // handler later reads them back in the same order and calls the method again with stage
         // Execute, which runs the body. A host is both server and client, so it sends and then
         // also runs the body when its own message comes back.
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            ClientRpcParams rpcParams = default;
            FastBufferWriter bufferWriter = __beginSendClientRpc(2385240765u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, softCap);
            BytePacker.WriteValueBitPacked(bufferWriter, hardCap);
            __endSendClientRpc(ref bufferWriter, 2385240765u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            // The stage is reset before the body runs, so any RPC the body calls starts with a
            // fresh send pass instead of being treated as already received.
            __rpc_exec_stage = __RpcExecStage.None;
            levelSoftCap = softCap;
            levelHardCap = hardCap;
            // Caps feed the level-up notification, so it is refreshed as soon as they change.
            LevelUpNotification.Refresh();
         }
      }

      [ClientRpc]
      public void SetSeedClientRpc(int seed)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            ClientRpcParams rpcParams = default;
            FastBufferWriter bufferWriter = __beginSendClientRpc(710973152u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, seed);
            __endSendClientRpc(ref bufferWriter, 710973152u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Stores the host's seed on every client, so any seed-driven logic sees the same value
            // on each peer.
            this.seed = seed;
         }
      }

      [ClientRpc]
      public void UpdateExperienceClientRpc(ulong playerId, long experience, bool readyToSpend)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Player id and experience are bit-packed, while the ready flag is written as a raw bool;
         // the handler must read them back in that same order.
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            ClientRpcParams rpcParams = default;
            FastBufferWriter bufferWriter = __beginSendClientRpc(996678008u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, experience);
            bufferWriter.WriteValueSafe(in readyToSpend);
            __endSendClientRpc(ref bufferWriter, 996678008u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
            // An experience update for a player this client has not spawned yet is dropped, not
            // queued. The next full snapshot carries the value instead.
            if (player == null)
            {
               return;
            }
            player.SetExperience(experience, readyToSpend);
            if (player == LevelDownPlayer.GetLocal())
            {
               LevelUpNotification.Refresh();
            }
         }
      }

      [ClientRpc]
      public void ShowExperienceSummaryClientRpc(long totalExperience, int killXp, int scrapXp, int survivalXp, ClientRpcParams clientRpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // The caller's clientRpcParams select the recipients, so the host can show each player
         // only their own round summary.
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(1512972973u, clientRpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, totalExperience);
            BytePacker.WriteValueBitPacked(bufferWriter, killXp);
            BytePacker.WriteValueBitPacked(bufferWriter, scrapXp);
            BytePacker.WriteValueBitPacked(bufferWriter, survivalXp);
            __endSendClientRpc(ref bufferWriter, 1512972973u, clientRpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Example: killXp 20, scrapXp 30, survivalXp 50 and total 400 produce the grey chat
            // line "Round XP: +20 kills, +30 scrap, +50 survival. Total: 400 XP."
            string message = string.Format(
               "<color=grey>Round XP: +{0} kills, +{1} scrap, +{2} survival. Total: {3} XP.</color>",
               killXp,
               scrapXp,
               survivalXp,
               totalExperience);
            HUDManager.Instance.AddChatMessage(message);
         }
      }

      // ---------- Level up / respec RPCs ----------

      [ServerRpc(RequireOwnership = false)]
      public void LevelUpServerRpc(
         ulong playerId,
         int expectedLevel,
         string attributeId,
         int offeringIndex,
         int expectedRespecCount,
         ServerRpcParams rpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Client side of the request. The arguments go out to the server, and this instance
         // returns at the next check because it is not the server.
         if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendServerRpc(1153540398u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedLevel);
            // A bool presence flag is written before the string, so a null attributeId arrives at
            // the handler as null rather than as text. The handler reads the flag first and only
            // then the string.
            bool hasAttributeId = attributeId != null;
            bufferWriter.WriteValueSafe(in hasAttributeId);
            if (hasAttributeId)
               bufferWriter.WriteValueSafe(attributeId, false);
            BytePacker.WriteValueBitPacked(bufferWriter, offeringIndex);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedRespecCount);
            __endSendServerRpc(ref bufferWriter, 1153540398u, rpcParams, RpcDelivery.Reliable);
         }
         // Everything below runs only on the server, after the handler has re-invoked the method
         // with stage Server.
         if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;

         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
         // The sender must own the target player's NetworkObject. A request to level up someone
         // else's player is dropped without a reply.
         if (player == null || player.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId)
         {
            return;
         }

         Attribute[] attributes =
         {
            Attribute.Strength, Attribute.Dexterity, Attribute.Constitution, Attribute.Luck
         };
         // Only the ids of these four attributes are accepted. A null or unknown id leaves
         // attribute null, and the request is rejected just below.
         Attribute attribute = attributes.FirstOrDefault(candidate => candidate.Id == attributeId);
         // The expected level and respec count are what the client saw when it built the request.
         // If the player has leveled or respecced since then, the stale request is ignored instead
         // of applying a choice made for an older state.
         if (attribute == null ||
             player.Level != expectedLevel ||
             player.RespecCount != expectedRespecCount ||
             !player.CanLevelUp() ||
             offeringIndex < 0)
         {
            return;
         }

         // The offering index is resolved against the list the server generates here from the
         // player's current state, and is bounds-checked on both ends together with the negative
         // check above.
         TieredOffering[] offerings = Offerings.GenerateOfferings(player);
         if (offeringIndex >= offerings.Length)
         {
            return;
         }

         // The new skill set is built in stages on local values, and each stage is recorded in the
         // provenance ledger: the chosen attribute's +1 (LevelUp), the reward's change (Choice
         // diff), grants reported by FinalizeLevelUpSkillSet (Granted diffs), then modifiers
         // (Multiplier entries). Nothing touches the player until the experience is spent.
         int newLevel = player.Level + 1;
         SkillSet skills = player.SavedSkills.Add(attribute);
         ProvenanceLedger provenance = player.Provenance.Record(new ProvenanceEntry(
            ProvenanceKind.LevelUp, newLevel, true, attribute.Id));
         Offering reward = offerings[offeringIndex].Offering;
         SkillSet chosen = reward.ApplySkillSet(skills);
         provenance = provenance.RecordDiff(
            ProvenanceKind.Choice, newLevel, false,
            skills.CapabilityLevelsById(), chosen.CapabilityLevelsById());
         // The callback closes over provenance and reassigns it, so each grant is appended in the
         // order FinalizeLevelUpSkillSet reports it, tagged with the granter's id.
         SkillSet unmodified = player.FinalizeLevelUpSkillSet(
            chosen,
            (granter, grantBefore, grantAfter) =>
            {
               provenance = provenance.RecordDiff(
                  ProvenanceKind.Granted, newLevel, false,
                  grantBefore.CapabilityLevelsById(), grantAfter.CapabilityLevelsById(), granter.Id);
            });
         // Modifiers are evaluated against SavedSkills, the player's set from before this
         // level-up.
         SkillSet modified = SkillSet.ProcessModifiers(unmodified, player.SavedSkills);
         provenance = RecordMultipliers(provenance, newLevel, unmodified, modified);
         // In Xp mode the next level's cost must be spent before anything is applied. If spending
         // fails, the method returns and the skill sets and ledger built above are thrown away.
         // Other modes level without spending experience.
         if (levelingMode == LevelingMode.Xp &&
             !player.SpendExperience(ExperienceProgression.GetLevelCost(player.Level + 1)))
         {
            return;
         }

         // Non-item rewards are always applied. An item reward is applied, and the level marked as
         // rewarded, only when the player is not rebuilding item levels; otherwise the item is
         // skipped so it is not handed out again.
         if (!(reward is ItemOffering) || !player.IsRebuildingItemLevel)
         {
            reward.ApplyPlayer(player.GetComponent<PlayerControllerB>());
            if (reward is ItemOffering)
               player.MarkItemRewarded(player.Level + 1);
         }
         // Apply, record provenance, save, then broadcast, so every client receives the state that
         // was saved.
         player.LevelUp(modified);
         player.SetProvenance(provenance);
         player.Save();
         BroadcastPlayer(player);
      }

      private static ProvenanceLedger RecordMultipliers(ProvenanceLedger before, int level, SkillSet unmodified, SkillSet modified)
      {
         // Appends one Multiplier entry per attribute, always all four, even when the modifier
         // changed nothing. The entry carries the difference, e.g. unmodified Strength 3 and
         // modified Strength 5 record a delta of 2, labeled "Multiply" plus the attribute's Name.
         // Each Record result is chained into the next call.
         ProvenanceLedger provenance = before;
         foreach (Attribute attribute in new[] { Attribute.Strength, Attribute.Dexterity, Attribute.Constitution, Attribute.Luck })
         {
            provenance = provenance.Record(new ProvenanceEntry(
               ProvenanceKind.Multiplier, level, true, attribute.Id,
               modified.GetAttributeLevel(attribute) - unmodified.GetAttributeLevel(attribute),
               "Multiply" + attribute.Name));
         }
         return provenance;
      }

      [ServerRpc(RequireOwnership = false)]
      public void RespecServerRpc(
         ulong playerId,
         int expectedCount,
         int expectedFee,
         int expectedLevel,
         long expectedExperience,
         long expectedInvestment,
         ServerRpcParams rpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Client side: the quote values the player saw on screen are sent along, so the server
         // can check they still hold before charging.
         if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendServerRpc(2116182765u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedCount);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedFee);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedLevel);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedExperience);
            BytePacker.WriteValueBitPacked(bufferWriter, expectedInvestment);
            __endSendServerRpc(ref bufferWriter, 2116182765u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;

         // Every outcome below is reported only to the requesting client.
         ClientRpcParams clientRpcParams = new ClientRpcParams
         {
            Send = new ClientRpcSendParams { TargetClientIds = new[] { rpcParams.Receive.SenderClientId } }
         };
         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
         if (player == null ||
             player.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId)
         {
            // An ownership mismatch is logged and answered with a rejection message instead of
            // being silently ignored, unlike the level-up path.
            Plugin.Logger.LogWarning($"Rejected respec ownership for player {playerId}.");
            RespecResultClientRpc(false, "Respec rejected: requester does not own this player.", clientRpcParams);
            return;
         }

         // The terminal is found by a scene search. A non-null reason from the player means respec
         // is currently blocked, and that text is sent back unchanged.
         Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
         string unavailableReason = player.RespecUnavailableReason(terminal);
         if (unavailableReason != null)
         {
            RespecResultClientRpc(false, unavailableReason, clientRpcParams);
            return;
         }

         // TryQuote prices the respec from the current respec count, invested experience and
         // experience. The request goes through only if a quote exists and all five client-seen
         // values (count, fee, level, experience, investment) still match, so a player is never
         // charged a price they did not see.
         if (!RespecPolicy.TryQuote(
                player.RespecCount,
                player.InvestedExperience,
                player.Experience,
                out RespecQuote quote) ||
             expectedCount != player.RespecCount ||
             expectedFee != quote.Credits ||
             expectedLevel != player.Level ||
             expectedExperience != player.Experience ||
             expectedInvestment != player.InvestedExperience)
         {
            RespecResultClientRpc(false,
               "Respec quote expired. Review the current price and XP before confirming again.",
               clientRpcParams);
            return;
         }

         // The new credit total is computed with checked arithmetic before anything changes, so an
         // overflow throws and leaves both the player and the crew's credits untouched.
         int credits = checked(terminal.groupCredits - quote.Credits);
         // Order: apply the respec, set and persist the crew credits, save the player, sync the
         // credits to every client through the terminal's own RPC, broadcast the player, then
         // confirm to the requester.
         player.ApplyRespec(quote);
         terminal.groupCredits = credits;
         player.Save();
         ES3.Save("GroupCredits", credits, GameNetworkManager.Instance.currentSaveFileName);
         terminal.SyncGroupCreditsClientRpc(credits, -1);
         BroadcastPlayer(player);
         // Reports the charged credits, lost and refunded XP, and resulting XP bank from the same
         // quote that was applied.
         RespecResultClientRpc(true,
            $"Respec complete: {quote.Credits} crew credits charged, {quote.LostXp} XP lost, {quote.RefundedXp} XP refunded. Bank: {quote.TotalXp} XP.",
            clientRpcParams);
      }

      [ClientRpc]
      private void RespecResultClientRpc(bool success, string message, ClientRpcParams clientRpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(1633797204u, clientRpcParams, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in success);
            // Same presence-flag scheme as the level-up request: a null message is sent as just a
            // false flag and arrives as null.
            bool hasMessage = message != null;
            bufferWriter.WriteValueSafe(in hasMessage);
            if (hasMessage)
               bufferWriter.WriteValueSafe(message, false);
            __endSendClientRpc(ref bufferWriter, 1633797204u, clientRpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Success shows grey, failure red. The same text is also passed to the level-up screen
            // so it can react to the result.
            HUDManager.Instance.AddChatMessage($"<color={(success ? "grey" : "red")}>{message}</color>");
            LevelUpScreen.NotifyRespecResult(message);
         }
      }

      // ---------- Player state broadcast ----------

      public void BroadcastPlayer(LevelDownPlayer player)
      {
         // Arguments must follow UpdatePlayerClientRpc's parameter order, which interleaves
         // skills, round flags and experience differently from PlayerState's field order.
         // Provenance travels as its encoded string.
         UpdatePlayerClientRpc(
            player.GetNetworkId(),
            player.Level,
            player.SavedSkills,
            player.PicaPowerUsedThisRound,
            player.BorrowedSkills,
            player.CannibalisticTendenciesUsedThisRound,
            player.ApexPredatorKillsThisRound,
            player.Experience,
            player.ExperienceReadyToSpend,
            player.SoulGraftingUsedThisRound,
            player.RespecCount,
            player.InvestedExperience,
            player.ItemRewardHighWaterMark,
            player.HasLoadedProgression,
            player.Provenance.Encode(),
            player.BorrowedFrom);
      }

      // ---------- Pica Power / Devour RPCs ----------

      [ServerRpc(RequireOwnership = false)]
      public void DevourServerRpc(ulong playerId, ServerRpcParams rpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Client side: only the player id is sent. The server reads the held item and every other
         // fact from its own state.
         if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendServerRpc(3958012744u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            __endSendServerRpc(ref bufferWriter, 3958012744u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;

         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
         if (player == null ||
             player.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId)
         {
            return;
         }

         // The server-side held object is used, and its slot is found so clients can clear the
         // same slot later.
         PlayerControllerB controller = player.GetComponent<PlayerControllerB>();
         GrabbableObject scrap = controller.currentlyHeldObjectServer;
         int scrapSlot = GetHeldItemSlot(controller, scrap);
         ClientRpcParams clientRpcParams = new ClientRpcParams
         {
            Send = new ClientRpcSendParams { TargetClientIds = new[] { rpcParams.Receive.SenderClientId } }
         };
         // Rejected, with a failure reply, when the player lacks Pica Power, holds nothing, holds
         // a ragdoll, holds an object that is not a spawned network object, holds it outside any
         // known slot, holds worthless scrap, or has already used the ability this round.
         if (player.Skills.GetCapabilityLevel(Capability.PicaPower) <= 0 ||
             scrap == null ||
             scrap is RagdollGrabbableObject ||
             scrap.NetworkObject == null ||
             !scrap.NetworkObject.IsSpawned ||
             scrapSlot < 0 ||
             scrap.scrapValue <= 0 ||
             player.PicaPowerUsedThisRound)
         {
            DevourResultClientRpc(false, clientRpcParams);
            return;
         }

         // The value is captured before the item is despawned further down.
         int scrapValue = scrap.scrapValue;
         // TryUsePicaPower marks the ability as used. A false result rejects the request without
         // consuming anything.
         if (!player.TryUsePicaPower())
         {
            DevourResultClientRpc(false, clientRpcParams);
            return;
         }
         // Clients are told to clear the slot, matched by NetworkObjectId, before the object
         // despawns, so the id still identifies the item they compare against.
         ConsumeScrapClientRpc(playerId, scrap.NetworkObjectId, scrapSlot);
         scrap.NetworkObject.Despawn();

         // The scrap value divided by 100 as a float sets how many attribute points are granted,
         // e.g. a value of 250 passes 2.5 to Mathl.RoundRandom.
         int leveledUpTimes = Mathl.RoundRandom(scrapValue / 100f);
         SkillSet skills = player.SavedSkills;
         ProvenanceLedger provenance = player.Provenance;
         Attribute[] attributes = { Attribute.Strength, Attribute.Dexterity, Attribute.Constitution, Attribute.Luck };
         for (int i = 0; i < leveledUpTimes; i++)
         {
            // Each point goes to one of the four attributes picked uniformly at random (the int
            // Range upper bound is exclusive) and is recorded at the current level, since
            // devouring does not add a level.
            Attribute attribute = attributes[UnityEngine.Random.Range(0, attributes.Length)];
            skills = skills.Add(attribute);
            provenance = provenance.Record(new ProvenanceEntry(
               ProvenanceKind.Pica, player.Level, true, attribute.Id));
         }
         SkillSet unmodified = skills;
         // Modifiers and their Multiplier entries are handled the same way as in a level-up,
         // measured against the pre-devour SavedSkills.
         skills = SkillSet.ProcessModifiers(skills, player.SavedSkills);
         provenance = RecordMultipliers(provenance, player.Level, unmodified, skills);
         player.LevelUp(skills, false);
         player.SetProvenance(provenance);
         player.Save();
         BroadcastPlayer(player);
         // The result message goes only to the requester, while the sound and particles play for
         // everyone, one unit above the eater's position.
         DevourResultClientRpc(true, clientRpcParams);
         PlayDevourClientRpc(controller.transform.position + Vector3.up);
      }

      [ServerRpc(RequireOwnership = false)]
      public void EatCorpseServerRpc(ulong eaterId, ulong corpsePlayerId, ServerRpcParams rpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendServerRpc(847293353u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, eaterId);
            BytePacker.WriteValueBitPacked(bufferWriter, corpsePlayerId);
            __endSendServerRpc(ref bufferWriter, 847293353u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;

         // Lookups use null propagation, so an unknown eater or corpse id leaves the controllers
         // null and the request is rejected below instead of throwing.
         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(eaterId);
         PlayerControllerB controller = player?.GetComponent<PlayerControllerB>();
         PlayerControllerB corpseController = LevelDownPlayer.GetForNetworkId(corpsePlayerId)?.GetComponent<PlayerControllerB>();
         ClientRpcParams clientRpcParams = new ClientRpcParams
         {
            Send = new ClientRpcSendParams { TargetClientIds = new[] { rpcParams.Receive.SenderClientId } }
         };
         // Rejected when either player is unknown, the sender does not own the eater, the eater is
         // dead or teleporting, lacks Cannibalistic Tendencies, has used it this round, a corpse
         // teleport is in progress, or the target is alive or has no body.
         if (player == null ||
             controller == null ||
             corpseController == null ||
             controller.GetComponent<NetworkObject>().OwnerClientId != rpcParams.Receive.SenderClientId ||
             controller.isPlayerDead ||
             PlayerTeleportState.IsTeleporting(controller) ||
             player.Skills.GetCapabilityLevel(Capability.CannibalisticTendencies) <= 0 ||
             player.CannibalisticTendenciesUsedThisRound ||
             PicaPower.IsCorpseTeleportInProgress ||
             !corpseController.isPlayerDead ||
             corpseController.deadBody == null)
         {
            CannibalisticResultClientRpc(false, clientRpcParams);
            return;
         }

         DeadBodyInfo deadBody = corpseController.deadBody;
         GrabbableObject deadBodyObject = deadBody.grabBodyObject;
         RagdollGrabbableObject ragdoll = deadBodyObject as RagdollGrabbableObject;
         NetworkObject ragdollNetworkObject = ragdoll != null ? ragdoll.NetworkObject : null;
         int scrapSlot = GetHeldItemSlot(controller, deadBodyObject);
         // scrapHeld means the eater is holding this body as their current server-side item in a
         // known slot.
         bool scrapHeld = deadBodyObject != null &&
                          controller.currentlyHeldObjectServer == deadBodyObject &&
                          scrapSlot >= 0;
         // The corpse must be a spawned ragdoll that no enemy holds, that is held by nobody or by
         // the eater, and that no other player holds by either held field. It must also be carried
         // by the eater, or lie unheld within 3.5 units of them. Example: an unheld body 3 units
         // away passes; at 4 units it fails.
         bool corpseAccessible =
            deadBodyObject != null &&
            ragdoll != null &&
            ragdollNetworkObject != null &&
            ragdollNetworkObject.IsSpawned &&
            !deadBodyObject.isHeldByEnemy &&
            (deadBodyObject.playerHeldBy == null || deadBodyObject.playerHeldBy == controller) &&
            !IsCorpseHeldByAnyPlayer(deadBodyObject, controller) &&
            (scrapHeld ||
             ((!deadBodyObject.isHeld && !deadBodyObject.heldByPlayerOnServer) &&
              Vector3.Distance(controller.transform.position, deadBody.transform.position) <= 3.5f));
         if (!corpseAccessible)
         {
            CannibalisticResultClientRpc(false, clientRpcParams);
            return;
         }

         // A free round attempt containing neither scrap nor an accessible corpse is a no-op:
         // do not consume the sole per-round ability.
         if (!player.TryUseCannibalisticTendencies())
         {
            CannibalisticResultClientRpc(false, clientRpcParams);
            return;
         }
         // The borrowed set is computed from the dead player's current skills before the corpse is
         // removed.
         SkillSet stolen = player.BorrowedSkills.Add(
            LevelDownPlayer.GetForPlayer(corpseController).Skills,
            Capability.CannibalisticTendencies);
         // Effects play where the eater stands when they carry the body, and otherwise where the
         // body lay. This is chosen before the body is destroyed.
         Vector3 consumptionPosition = scrapHeld ? controller.transform.position : deadBody.transform.position;

         // Unlink and consume the corpse through its authoritative NetworkObject. Destroying only
         // its GameObject can leave Unity Netcode tracking an unsynchronized stale entity.
         if (scrapHeld)
            ConsumeScrapClientRpc(eaterId, ragdollNetworkObject.NetworkObjectId, scrapSlot);
         // The dead player's body reference is cleared before the despawn, so nothing on the
         // server keeps pointing at a removed body. The DeadBodyInfo GameObject is destroyed
         // separately from the ragdoll's NetworkObject.
         corpseController.deadBody = null;
         ragdollNetworkObject.Despawn();
         UnityEngine.Object.Destroy(deadBody.gameObject);

         // Every client clears its own body reference and plays the effect. After that the borrow
         // is applied, its source name stored, the state broadcast and the requester answered.
         ConsumeCorpseClientRpc(corpsePlayerId, consumptionPosition);
         player.ApplyBorrowedSkills(stolen);
         player.SetBorrowedFrom(corpseController.playerUsername);
         BroadcastPlayer(player);
         CannibalisticResultClientRpc(true, clientRpcParams);
      }

      private static int GetHeldItemSlot(PlayerControllerB controller, GrabbableObject item)
      {
         // Returns the item's index in ItemSlots, or ItemOnlyInventorySlot when the item is not in
         // a normal slot but the player's current slot is that special slot and the reflected
         // ItemOnlySlot field holds it; otherwise -1. When the field cannot be found, the ?.
         // yields null, the pattern fails and -1 is returned.
         if (item == null)
            return -1;
         int slot = Array.IndexOf(controller.ItemSlots, item);
         if (slot < 0 &&
             controller.currentItemSlot == ItemOnlyInventorySlot &&
             AccessTools.Field(typeof(PlayerControllerB), "ItemOnlySlot")?.GetValue(controller) is GrabbableObject specialSlotItem &&
             specialSlotItem == item)
         {
            return ItemOnlyInventorySlot;
         }
         return slot;
      }

      private static bool IsCorpseHeldByAnyPlayer(GrabbableObject corpse, PlayerControllerB eater)
      {
         // Checks every player except the eater, using both the server-side and local held-object
         // fields, so a body held by anyone else counts as taken.
         return LevelDownPlayer.GetAll().Any(player =>
         {
            PlayerControllerB controller = player.GetComponent<PlayerControllerB>();
            return controller != eater &&
                   (controller.currentlyHeldObjectServer == corpse ||
                    controller.currentlyHeldObject == corpse);
         });
      }

      [ClientRpc]
      private void ConsumeScrapClientRpc(ulong playerId, ulong itemId, int slot)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            // Sent to every client with default params, since every peer's copy of the eater's
            // inventory has to drop the item.
            FastBufferWriter bufferWriter = __beginSendClientRpc(2110202662u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, itemId);
            BytePacker.WriteValueBitPacked(bufferWriter, slot);
            __endSendClientRpc(ref bufferWriter, 2110202662u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         PlayerControllerB eater = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
         FieldInfo specialSlotField = slot == ItemOnlyInventorySlot
            ? AccessTools.Field(typeof(PlayerControllerB), "ItemOnlySlot")
            : null;
         // Warns and does nothing when the eater is unknown, the slot is negative, the special
         // slot's field cannot be found, or a normal slot index is beyond this client's ItemSlots.
         if (eater == null ||
             slot < 0 ||
             slot == ItemOnlyInventorySlot && specialSlotField == null ||
             slot != ItemOnlyInventorySlot && slot >= eater.ItemSlots.Length)
         {
            Plugin.Logger.LogWarning($"Cannot clear consumed item slot {slot} for player {playerId}.");
            return;
         }
         GrabbableObject item = slot == ItemOnlyInventorySlot
            ? specialSlotField.GetValue(eater) as GrabbableObject
            : eater.ItemSlots[slot];
         // If the slot now holds a different item, it is left alone, so a newer item is not wiped.
         // An empty slot passes and is simply cleared again.
         if (item != null && item.NetworkObjectId != itemId)
         {
            Plugin.Logger.LogWarning($"Consumed item {itemId} no longer occupies player {playerId}'s slot {slot}.");
            return;
         }
         if (slot == ItemOnlyInventorySlot)
            specialSlotField.SetValue(eater, null);
         else
            eater.ItemSlots[slot] = null;

         // Holding state is reset like a drop only when the consumed slot is the selected one and
         // the held item is that item or nothing, so an item held from another slot is not
         // released.
         GrabbableObject heldItem = eater.currentlyHeldObjectServer;
         if (eater.currentItemSlot == slot && (heldItem == null || heldItem.NetworkObjectId == itemId))
         {
            // The special-grab animation flag is cleared only by the owner, and only when there
            // was an item to clear it for.
            if (eater.IsOwner && heldItem != null)
               eater.SetSpecialGrabAnimationBool(false, heldItem);
            eater.playerBodyAnimator.SetBool("cancelHolding", true);
            eater.playerBodyAnimator.SetTrigger("Throw");
            eater.currentlyHeldObjectServer = null;
            eater.currentlyHeldObject = null;
            eater.isHoldingObject = false;
            eater.twoHanded = false;
            eater.twoHandedAnimation = false;
            eater.activatingItem = false;
            eater.throwingObject = false;
            eater.hasThrownObject = true;
            if (eater.IsOwner)
            {
               HUDManager.Instance.holdingTwoHandedItem.enabled = false;
               HUDManager.Instance.ClearControlTips();
            }
         }
         // HUD icons belong only to the owning client, so other peers skip this. The special
         // slot's icon is reached by reflection and warns if the field cannot be found.
         if (eater.IsOwner)
         {
            if (slot == ItemOnlyInventorySlot)
            {
               Image specialSlotIcon = AccessTools.Field(typeof(HUDManager), "itemOnlySlotIcon")
                  ?.GetValue(HUDManager.Instance) as Image;
               if (specialSlotIcon != null)
                  specialSlotIcon.enabled = false;
               else
                  Plugin.Logger.LogWarning("Cannot clear the consumed special-slot HUD icon.");
            }
            else
            {
               HUDManager.Instance.itemSlotIcons[slot].enabled = false;
            }
         }
         // Carry weight is recomputed once the slot is empty, so the removed item no longer
         // counts.
         CarryStrength.RecalculateCarryWeight(eater);
      }

      [ClientRpc]
      private void ConsumeCorpseClientRpc(ulong corpsePlayerId, Vector3 position)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(2390803433u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, corpsePlayerId);
            bufferWriter.WriteValueSafe(in position);
            __endSendClientRpc(ref bufferWriter, 2390803433u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         // Runs on every peer, including the host, whose body reference was already cleared by
         // EatCorpseServerRpc; the reference is read before it is cleared so the body can be
         // removed from SpatialFortitude's tracking.
         PlayerControllerB corpseController = LevelDownPlayer.GetForNetworkId(corpsePlayerId)?.GetComponent<PlayerControllerB>();
         DeadBodyInfo deadBody = corpseController?.deadBody;
         if (corpseController != null)
         {
            corpseController.deadBody = null;
         }
         if (deadBody != null)
         {
            SpatialFortitude.RemoveDespawnedCorpse(deadBody);
         }
         AbilityAudio.Play(AbilityCue.Devour, position);
         Particles.PlayDevour(position);
      }

      [ClientRpc]
      private void PlayDevourClientRpc(Vector3 position)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(2278369130u, default, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in position);
            __endSendClientRpc(ref bufferWriter, 2278369130u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         // Effects only, with no state change. The server calls this after a successful devour.
         AbilityAudio.Play(AbilityCue.Devour, position);
         Particles.PlayDevour(position);
      }

      [ClientRpc]
      public void PlayCritGiftClientRpc(Vector3 position)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(3434388595u, default, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in position);
            __endSendClientRpc(ref bufferWriter, 3434388595u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         // Public, so other host code can trigger the crit-gift particles and sound at a world
         // position on every client.
         Particles.PlayCritGift(position);
         AbilityAudio.Play(AbilityCue.CritGift, position);
      }

      [ClientRpc]
      public void SyncSpawnedScrapValueClientRpc(NetworkObjectReference reference, int value)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(3566467347u, default, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in reference);
            BytePacker.WriteValueBitPacked(bufferWriter, value);
            __endSendClientRpc(ref bufferWriter, 3566467347u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         // TryGet fails when this client has not spawned the referenced object. The value is then
         // logged and dropped rather than retried.
         if (!reference.TryGet(out NetworkObject networkObject))
         {
            Plugin.Logger.LogError($"Cannot synchronize spawned scrap value: object {reference.NetworkObjectId} is missing.");
            return;
         }
         GrabbableObject item = networkObject.GetComponent<GrabbableObject>();
         // Only items whose properties mark them as scrap accept the value, so an id that now
         // points at a non-scrap object is refused.
         if (item == null || !item.itemProperties.isScrap)
         {
            Plugin.Logger.LogError($"Cannot synchronize scrap value for non-scrap object {reference.NetworkObjectId}.");
            return;
         }
         item.SetScrapValue(value);
      }

      [ClientRpc]
      private void CannibalisticResultClientRpc(bool success, ClientRpcParams clientRpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(607845613u, clientRpcParams, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in success);
            __endSendClientRpc(ref bufferWriter, 607845613u, clientRpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Sent only to the requester by EatCorpseServerRpc, so only they see whether the
            // corpse was devoured.
            string message = success
               ? "<color=grey>Corpse devoured! Their capabilities last until the round ends.</color>"
               : "<color=red>Unable to devour that corpse right now.</color>";
            HUDManager.Instance.AddChatMessage(message);
         }
      }

      [ClientRpc]
      private void DevourResultClientRpc(bool success, ClientRpcParams clientRpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(2944780225u, clientRpcParams, RpcDelivery.Reliable);
            bufferWriter.WriteValueSafe(in success);
            __endSendClientRpc(ref bufferWriter, 2944780225u, clientRpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Sent only to the requester by DevourServerRpc, so only they see whether the scrap
            // was devoured.
            string message = success ? "<color=grey>Scrap devoured!</color>" : "<color=red>Unable to devour that scrap right now.</color>";
            HUDManager.Instance.AddChatMessage(message);
         }
      }

      [ClientRpc]
      public void ResizeCarrySlotsClientRpc(ulong playerId, int slotCount)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(1654711301u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, slotCount);
            __endSendClientRpc(ref bufferWriter, 1654711301u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Every client resizes its own copy of the player's inventory. An unknown player id is
            // ignored.
            PlayerControllerB player = LevelDownPlayer.GetForNetworkId(playerId)?.GetComponent<PlayerControllerB>();
            if (player != null)
            {
               CarrySlots.ResizeInventory(player, slotCount);
            }
         }
      }

      [ClientRpc]
      private void ResetRoundAbilitiesClientRpc()
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(2044249033u, default, RpcDelivery.Reliable);
            __endSendClientRpc(ref bufferWriter, 2044249033u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            // Every known LevelDownPlayer is reset, remote ones included, so each client agrees
            // that round abilities are available again.
            foreach (LevelDownPlayer player in LevelDownPlayer.GetAll())
            {
               player.ResetRoundAbilities();
            }
            // Queued snapshots also lose their round state, so applying one after the reset does
            // not bring back a used ability or a borrow.
            foreach (PlayerState state in _pendingPlayerStates.Values)
            {
               state.PicaPowerUsedThisRound = false;
               state.CannibalisticTendenciesUsedThisRound = false;
               state.SoulGraftingUsedThisRound = false;
               state.BorrowedSkills = new SkillSet();
               state.BorrowedFrom = "";
               state.ApexPredatorKillsThisRound = 0;
            }
         }
      }

      /// <summary>
      /// Sends one player's whole state to every client. A client queues it as a pending state,
      /// which Update applies once the player object exists.
      /// </summary>
      [ClientRpc]
      public void UpdatePlayerClientRpc(
         ulong playerId,
         int level,
         SkillSet skills,
         bool picaPowerUsedThisRound,
         SkillSet borrowedSkills,
         bool cannibalisticTendenciesUsedThisRound,
         int apexPredatorKillsThisRound,
         long experience,
         bool experienceReadyToSpend,
         bool soulGraftingUsedThisRound,
         int respecCount,
         long investedExperience,
         int itemRewardHighWaterMark,
         bool progressionLoaded,
         string provenance,
         string borrowedFrom)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         // Both strings are sent as "" when null, so the receiving side always reads a non-null
         // provenance and borrowedFrom.
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            ClientRpcParams rpcParams = default;
            FastBufferWriter bufferWriter = __beginSendClientRpc(3870211472u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, level);
            bufferWriter.WriteValueSafe(in skills);
            bufferWriter.WriteValueSafe(in picaPowerUsedThisRound);
            bufferWriter.WriteValueSafe(in borrowedSkills);
            bufferWriter.WriteValueSafe(in cannibalisticTendenciesUsedThisRound);
            BytePacker.WriteValueBitPacked(bufferWriter, apexPredatorKillsThisRound);
            BytePacker.WriteValueBitPacked(bufferWriter, experience);
            bufferWriter.WriteValueSafe(in experienceReadyToSpend);
            bufferWriter.WriteValueSafe(in soulGraftingUsedThisRound);
            BytePacker.WriteValueBitPacked(bufferWriter, respecCount);
            BytePacker.WriteValueBitPacked(bufferWriter, investedExperience);
            BytePacker.WriteValueBitPacked(bufferWriter, itemRewardHighWaterMark);
            bufferWriter.WriteValueSafe(in progressionLoaded);
            bufferWriter.WriteValueSafe(provenance ?? "", false);
            bufferWriter.WriteValueSafe(borrowedFrom ?? "", false);
            __endSendClientRpc(ref bufferWriter, 3870211472u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         // The server already holds the authoritative state it sent.
         if (IsServer)
         {
            LevelUpNotification.Refresh();
            return;
         }
         // The snapshot replaces any older pending entry for this id, so the newest state wins. It
         // is queued even when the player exists and applied by Update on the next frame.
         _pendingPlayerStates[playerId] = new PlayerState
         {
            NetworkObjectId = playerId,
            Level = level,
            Skills = skills,
            PicaPowerUsedThisRound = picaPowerUsedThisRound,
            BorrowedSkills = borrowedSkills,
            CannibalisticTendenciesUsedThisRound = cannibalisticTendenciesUsedThisRound,
            ApexPredatorKillsThisRound = apexPredatorKillsThisRound,
            Experience = experience,
            ExperienceReadyToSpend = experienceReadyToSpend,
            SoulGraftingUsedThisRound = soulGraftingUsedThisRound,
            RespecCount = respecCount,
            InvestedExperience = investedExperience,
            ItemRewardHighWaterMark = itemRewardHighWaterMark,
            ProgressionLoaded = progressionLoaded,
            Provenance = provenance,
            BorrowedFrom = borrowedFrom
         };
      }

      // ---------- Player states sync (late join) ----------

      [ClientRpc]
      public void SyncPlayerStatesClientRpc(PlayerState[] states, ClientRpcParams clientRpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(824129238u, clientRpcParams, RpcDelivery.Reliable);
            // A false presence flag is written for a null array. The handler then passes null on
            // to the body.
            bool hasStates = states != null;
            bufferWriter.WriteValueSafe(in hasStates);
            if (hasStates)
               bufferWriter.WriteValueSafe(states);
            __endSendClientRpc(ref bufferWriter, 824129238u, clientRpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            if (IsServer)
            {
               // The server already holds the authoritative state it serialized.
               LevelUpNotification.Refresh();
               return;
            }
            foreach (PlayerState state in states)
            {
               LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(state.NetworkObjectId);
               if (player == null)
               {
                  // Snapshot arrived before the player object — queue it for Update().
                  _pendingPlayerStates[state.NetworkObjectId] = state;
               }
               else
               {
                  // A player who already exists gets the snapshot applied immediately, in the same
                  // order Update uses for queued ones.
                  player.ApplyNetworkState(state.Level, state.Skills);
                  player.SetExperience(state.Experience, state.ExperienceReadyToSpend);
                  player.SetRespecState(
                     state.RespecCount,
                     state.InvestedExperience,
                     state.ItemRewardHighWaterMark,
                     state.ProgressionLoaded);
                  player.ApplyBorrowedSkills(state.BorrowedSkills);
                  player.SetBorrowedFrom(state.BorrowedFrom);
                  player.SetProvenance(ProvenanceLedger.Decode(state.Provenance));
               }
               // For a queued snapshot the player is null, so these calls do nothing; the queued
               // PlayerState carries the same flags and Update applies them later.
               player?.SetPicaPowerUsedThisRound(state.PicaPowerUsedThisRound);
               player?.SetCannibalisticTendenciesUsedThisRound(state.CannibalisticTendenciesUsedThisRound);
               player?.SetSoulGraftingUsedThisRound(state.SoulGraftingUsedThisRound);
               if (player == null)
               {
                  continue;
               }
               player.SetApexPredatorKillsThisRound(state.ApexPredatorKillsThisRound);
            }
            // Refreshed once after the whole batch instead of once per player.
            LevelUpNotification.Refresh();
         }
      }

      /// <summary>
      /// A class rather than a struct, so ResetRoundAbilitiesClientRpc can clear round fields of
      /// queued entries in place through the dictionary's values. Fields default to empty skill
      /// sets and empty strings, so a new instance has no null members.
      /// </summary>
      public class PlayerState : INetworkSerializable
      {
         public ulong NetworkObjectId;
         public int Level;
         public long Experience;
         public bool ExperienceReadyToSpend;
         public int RespecCount;
         public long InvestedExperience;
         public int ItemRewardHighWaterMark;
         public bool ProgressionLoaded;
         public SkillSet Skills = new SkillSet();
         public SkillSet BorrowedSkills = new SkillSet();
         public bool PicaPowerUsedThisRound;
         public bool CannibalisticTendenciesUsedThisRound;
         public bool SoulGraftingUsedThisRound;
         public int ApexPredatorKillsThisRound;
         public string Provenance = "";
         public string BorrowedFrom = "";

         public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
         {
            // Fields are serialized in declaration order on both write and read; adding a field
            // means adding it here at the same point for both directions.
            serializer.SerializeValue(ref NetworkObjectId);
            serializer.SerializeValue(ref Level);
            serializer.SerializeValue(ref Experience);
            serializer.SerializeValue(ref ExperienceReadyToSpend);
            serializer.SerializeValue(ref RespecCount);
            serializer.SerializeValue(ref InvestedExperience);
            serializer.SerializeValue(ref ItemRewardHighWaterMark);
            serializer.SerializeValue(ref ProgressionLoaded);
            serializer.SerializeNetworkSerializable(ref Skills);

            serializer.SerializeNetworkSerializable(ref BorrowedSkills);
            serializer.SerializeValue(ref PicaPowerUsedThisRound);
            serializer.SerializeValue(ref CannibalisticTendenciesUsedThisRound);
            serializer.SerializeValue(ref SoulGraftingUsedThisRound);
            serializer.SerializeValue(ref ApexPredatorKillsThisRound);
            // Null strings are turned into "" before serializing, so both strings are always
            // written and a reader ends with non-null values.
            if (Provenance == null) Provenance = "";
            if (BorrowedFrom == null) BorrowedFrom = "";
            serializer.SerializeValue(ref Provenance, false);
            serializer.SerializeValue(ref BorrowedFrom, false);
         }
      }

      // ---------- Server sync helpers ----------

      public static void NotifyPlayerLoaded()
      {
         // Reads _instance directly, without the scene-search fallback, so it does nothing when no
         // handler is known. SyncPlayerStates also returns early on non-servers.
         _instance?.SyncPlayerStates();
      }

      /// <summary>
      /// Client-side queue of player snapshots keyed by the player's NetworkObjectId. It is filled
      /// by UpdatePlayerClientRpc and SyncPlayerStatesClientRpc, drained by Update, pruned by
      /// ClearBorrowedSkillsClientRpc and emptied on despawn.
      /// </summary>
      private readonly Dictionary<ulong, PlayerState> _pendingPlayerStates = new Dictionary<ulong, PlayerState>();

      private void SyncPlayerStates(ulong? clientId = null)
      {
         if (!IsServer)
         {
            return;
         }
         // Builds one snapshot per known player from the server's live state, with provenance
         // encoded to a string.
         PlayerState[] states = LevelDownPlayer.GetAll().Select(player => new PlayerState
         {
            NetworkObjectId = player.GetNetworkId(),
            Level = player.Level,
            Experience = player.Experience,
            ExperienceReadyToSpend = player.ExperienceReadyToSpend,
            RespecCount = player.RespecCount,
            InvestedExperience = player.InvestedExperience,
            ItemRewardHighWaterMark = player.ItemRewardHighWaterMark,
            ProgressionLoaded = player.HasLoadedProgression,
            Skills = player.SavedSkills,
            BorrowedSkills = player.BorrowedSkills,
            PicaPowerUsedThisRound = player.PicaPowerUsedThisRound,
            CannibalisticTendenciesUsedThisRound = player.CannibalisticTendenciesUsedThisRound,
            SoulGraftingUsedThisRound = player.SoulGraftingUsedThisRound,
            ApexPredatorKillsThisRound = player.ApexPredatorKillsThisRound,
            Provenance = player.Provenance.Encode(),
            BorrowedFrom = player.BorrowedFrom
         }).ToArray();

         // With a client id only that client is targeted, as for a new connection; without one,
         // every client receives all states.
         if (clientId != null)
         {
            var clientRpcParams = new ClientRpcParams
            {
               Send = new ClientRpcSendParams { TargetClientIds = new[] { clientId.Value } }
            };
            SyncPlayerStatesClientRpc(states, clientRpcParams);
         }
         else
         {
            SyncPlayerStatesClientRpc(states);
         }
      }

      [HarmonyPostfix]
      [HarmonyPatch(typeof(PlayerControllerB), "Start")]
      private static void OnPlayerStart(PlayerControllerB __instance)
      {
         // Every peer loads the player's progression when its controller starts. The server then
         // resends all states, so clients see the loaded values.
         LevelDownPlayer player = LevelDownPlayer.GetForPlayer(__instance);
         player.Load();
         if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && Instance != null)
         {
            Instance.SyncPlayerStates();
         }
      }

      public override void OnNetworkSpawn()
      {
         base.OnNetworkSpawn();
         // Instantiated copies carry Unity's "(Clone)" suffix, so the name is reset to the plain
         // handler name.
         gameObject.name = "LevelDownNetworking";
         // Instance is assigned on every peer when the handler spawns. The server also subscribes
         // to connect and disconnect events so it can sync newcomers and clear state for players
         // who leave.
         Instance = this;
         if (IsServer)
         {
            NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;
         }
      }

      public override void OnNetworkDespawn()
      {
         // Clears session-wide state (experience session, effects, notifications, queued
         // snapshots) so the next session starts empty. Unsubscribing keeps the despawned handler
         // from receiving callbacks for a later session.
         ExperienceProgression.ResetSession();
         Particles.Clear();
         AbilityAudio.Clear();
         LevelUpNotification.Clear();
         _pendingPlayerStates.Clear();
         if (IsServer && NetworkManager.Singleton != null)
         {
            NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
         }
         base.OnNetworkDespawn();
      }

      private void OnClientConnected(ulong clientId)
      {
         // A newly connected client gets a snapshot of every player sent only to it.
         SyncPlayerStates(clientId);
      }

      private void OnClientDisconnected(ulong clientId)
      {
         foreach (LevelDownPlayer player in LevelDownPlayer.GetAll())
         {
            NetworkObject networkObject = player.GetComponent<NetworkObject>();
            // A player belongs to the leaving client if either the owner id or the controller's
            // actualClientId matches. For each match, borrowed skills and the Soul Grafting flag
            // are cleared on the server, the SuperheroLanding handler forgets the player, and
            // clients are told to clear theirs.
            if (networkObject.OwnerClientId != clientId &&
                player.GetComponent<PlayerControllerB>().actualClientId != clientId)
            {
               continue;
            }
            player.ClearBorrowedSkills();
            player.SetSoulGraftingUsedThisRound(false);
            SuperheroLandingNetworkBehaviour.Instance?.ForgetPlayer(player.GetNetworkId());
            ClearBorrowedSkillsClientRpc(player.GetNetworkId());
         }
      }

      public void TryReviveSoulGrafting(PlayerControllerB controller, Vector3 arrivalPosition)
      {
         // Server-only entry point. Calling it on a client throws instead of silently reviving
         // locally.
         if (!IsServer)
         {
            throw new InvalidOperationException("Only the server can authorize Soul Grafting.");
         }
         LevelDownPlayer player = LevelDownPlayer.GetForPlayer(controller);
         // Revival needs a dead player with a body and Advanced Soul Grafting. TryUseSoulGrafting
         // consumes the per-round use, and a false result stops the revive.
         if (!controller.isPlayerDead ||
             controller.deadBody == null ||
             player.Skills.GetCapabilityLevel(Capability.AdvancedSoulGrafting) <= 0 ||
             !player.TryUseSoulGrafting())
         {
            return;
         }
         // The server revives first, then tells clients, then resends all states so the used flag
         // and any other changes reach everyone.
         SpatialFortitude.RevivePlayer(controller, arrivalPosition);
         ReviveSoulGraftingClientRpc(player.GetNetworkId(), arrivalPosition);
         SyncPlayerStates();
      }

      [ClientRpc]
      private void ReviveSoulGraftingClientRpc(ulong playerId, Vector3 position)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(3237730217u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            bufferWriter.WriteValueSafe(in position);
            __endSendClientRpc(ref bufferWriter, 3237730217u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
         if (player == null)
         {
            Plugin.Logger.LogWarning($"Cannot apply Soul Grafting revive: player {playerId} is not spawned.");
            return;
         }
         player.SetSoulGraftingUsedThisRound(true);
         // The server already revived the player in TryReviveSoulGrafting, so only pure clients
         // revive here. A host skips this and just plays the effects.
         if (!IsServer)
         {
            SpatialFortitude.RevivePlayer(player.GetComponent<PlayerControllerB>(), position);
         }
         AbilityAudio.Play(AbilityCue.Revive, position);
         Particles.PlayRevive(position);
      }

      // Mirror the server's authoritative per-round Apex count on clients.
      [ClientRpc]
      public void SetApexPredatorKillsClientRpc(ulong playerId, int kills)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(1818450128u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            BytePacker.WriteValueBitPacked(bufferWriter, kills);
            __endSendClientRpc(ref bufferWriter, 1818450128u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute || (!NetworkManager.IsClient && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;
         LevelDownPlayer.GetForNetworkId(playerId)?.SetApexPredatorKillsThisRound(kills);
      }

      [ServerRpc(RequireOwnership = false)]
      public void TrackEnemyHitterServerRpc(ulong enemyId, ulong playerId, ServerRpcParams rpcParams = default)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Server && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendServerRpc(2921454135u, rpcParams, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, enemyId);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            __endSendServerRpc(ref bufferWriter, 2921454135u, rpcParams, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage != __RpcExecStage.Server || (!NetworkManager.IsServer && !NetworkManager.IsHost))
            return;
         __rpc_exec_stage = __RpcExecStage.None;

         LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
         PlayerControllerB controller = player?.GetComponent<PlayerControllerB>();
         // Rejected when the player is unknown, not owned by the sender, dead, or when the enemy
         // id is not a spawned object on the server.
         if (controller == null ||
             controller.OwnerClientId != rpcParams.Receive.SenderClientId ||
             controller.isPlayerDead ||
             !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out NetworkObject networkObject))
         {
            Plugin.Logger.LogDebug("Rejected invalid enemy hitter attribution.");
            return;
         }
         EnemyAI enemy = networkObject.GetComponent<EnemyAI>();
         // Credit is recorded only for a live enemy owned by the same client that reported the
         // hit.
         if (enemy != null && !enemy.isEnemyDead && enemy.OwnerClientId == rpcParams.Receive.SenderClientId)
         {
            DamageCredit.GetForEnemy(enemy).TrackHit(controller);
         }
      }

      [ClientRpc]
      private void ClearBorrowedSkillsClientRpc(ulong playerId)
      {
         if (NetworkManager?.IsListening != true)
         {
            return;
         }
         if (__rpc_exec_stage != __RpcExecStage.Execute && (NetworkManager.IsServer || NetworkManager.IsHost))
         {
            FastBufferWriter bufferWriter = __beginSendClientRpc(2830572253u, default, RpcDelivery.Reliable);
            BytePacker.WriteValueBitPacked(bufferWriter, playerId);
            __endSendClientRpc(ref bufferWriter, 2830572253u, default, RpcDelivery.Reliable);
         }
         if (__rpc_exec_stage == __RpcExecStage.Execute && (NetworkManager.IsClient || NetworkManager.IsHost))
         {
            __rpc_exec_stage = __RpcExecStage.None;
            LevelDownPlayer player = LevelDownPlayer.GetForNetworkId(playerId);
            player?.ClearBorrowedSkills();
            player?.SetSoulGraftingUsedThisRound(false);
            // The queued snapshot is dropped too, so a later Update cannot restore borrowed skills
            // from stale state.
            _pendingPlayerStates.Remove(playerId);
         }
      }

      /// <summary>
      /// Slot number used throughout this class for the special item-only slot, as opposed to
      /// indexes into ItemSlots.
      /// </summary>
      internal const int ItemOnlyInventorySlot = 50;

      /// <summary>
      /// Defaults used until Awake (host) or OnSynchronize and the RPCs (clients) overwrite them.
      /// The hard cap is never read from config here; it changes only through SetMaxLevelClientRpc.
      /// </summary>
      public LevelingMode levelingMode = LevelingMode.Xp;
      public int seed = 0;
      public int levelSoftCap = 0;
      public int levelHardCap = 10;

      /// <summary>
      /// Experience tuning read from config on the host and sent to clients through OnSynchronize.
      /// </summary>
      public int experienceSurvivalXp = 50;
      public int experienceCreditsPerXp = 10;
      public int experienceKillXpPerStartingHp = 5;
      public int experienceBaseLevelCost = 55;
      public int experienceLevelCostIncrement = 8;

      // ---------- RPC receiving side ----------

      /// <summary>
      /// Registers the receive handlers for every RPC above, keyed by the ids their senders use.
      /// PreInit runs this once GameNetworkManager has woken.
      /// </summary>
      [RuntimeInitializeOnLoadMethod]
      internal static void InitializeRPCS_LevelDownNetworking()
      {
         NetworkManager.__rpc_func_table[2385240765u] = __rpc_handler_2385240765;
         NetworkManager.__rpc_func_table[710973152u] = __rpc_handler_710973152;
         NetworkManager.__rpc_func_table[996678008u] = __rpc_handler_996678008;
         NetworkManager.__rpc_func_table[1512972973u] = __rpc_handler_1512972973;
         NetworkManager.__rpc_func_table[1153540398u] = __rpc_handler_1153540398;
         NetworkManager.__rpc_func_table[2116182765u] = __rpc_handler_2116182765;
         NetworkManager.__rpc_func_table[1633797204u] = __rpc_handler_1633797204;
         NetworkManager.__rpc_func_table[3958012744u] = __rpc_handler_3958012744;
         NetworkManager.__rpc_func_table[847293353u] = __rpc_handler_847293353;
         NetworkManager.__rpc_func_table[2110202662u] = __rpc_handler_2110202662;
         NetworkManager.__rpc_func_table[2390803433u] = __rpc_handler_2390803433;
         NetworkManager.__rpc_func_table[2278369130u] = __rpc_handler_2278369130;
         NetworkManager.__rpc_func_table[3434388595u] = __rpc_handler_3434388595;
         NetworkManager.__rpc_func_table[3566467347u] = __rpc_handler_3566467347;
         NetworkManager.__rpc_func_table[607845613u] = __rpc_handler_607845613;
         NetworkManager.__rpc_func_table[2944780225u] = __rpc_handler_2944780225;
         NetworkManager.__rpc_func_table[1654711301u] = __rpc_handler_1654711301;
         NetworkManager.__rpc_func_table[2044249033u] = __rpc_handler_2044249033;
         NetworkManager.__rpc_func_table[824129238u] = __rpc_handler_824129238;
         NetworkManager.__rpc_func_table[3237730217u] = __rpc_handler_3237730217;
         NetworkManager.__rpc_func_table[1818450128u] = __rpc_handler_1818450128;
         NetworkManager.__rpc_func_table[2921454135u] = __rpc_handler_2921454135;
         NetworkManager.__rpc_func_table[2830572253u] = __rpc_handler_2830572253;
         NetworkManager.__rpc_func_table[3870211472u] = __rpc_handler_3870211472;
      }

      /// <summary>
      /// Runs a received RPC body at the given stage and resets the stage afterwards.
      /// </summary>
      private static void __rpc_execute(NetworkBehaviour target, __RpcExecStage stage, Action<LevelDownNetworking> call)
      {
         LevelDownNetworking networking = (LevelDownNetworking)target;
         networking.__rpc_exec_stage = stage;
         call(networking);
         // The stage goes back to None after the call, so a later local call on this instance
         // starts with a send pass.
         networking.__rpc_exec_stage = __RpcExecStage.None;
      }

      private static void __rpc_handler_2385240765(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out int softCap);
         ByteUnpacker.ReadValueBitPacked(reader, out int hardCap);
         // Reads both caps in the order SetMaxLevelClientRpc writes them, then re-invokes it with
         // stage Execute.
         __rpc_execute(target, __RpcExecStage.Execute, n => n.SetMaxLevelClientRpc(softCap, hardCap));
      }

      private static void __rpc_handler_710973152(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out int seed);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.SetSeedClientRpc(seed));
      }

      private static void __rpc_handler_996678008(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out long experience);
         reader.ReadValueSafe(out bool readyToSpend);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.UpdateExperienceClientRpc(playerId, experience, readyToSpend));
      }

      private static void __rpc_handler_1512972973(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out long totalExperience);
         ByteUnpacker.ReadValueBitPacked(reader, out int killXp);
         ByteUnpacker.ReadValueBitPacked(reader, out int scrapXp);
         ByteUnpacker.ReadValueBitPacked(reader, out int survivalXp);
         // The receive-side client params are passed into the send-params slot; in the Execute
         // pass the body does not send, so they are not used to target anything.
         __rpc_execute(target, __RpcExecStage.Execute,
            n => n.ShowExperienceSummaryClientRpc(totalExperience, killXp, scrapXp, survivalXp, rpcParams.Client));
      }

      private static void __rpc_handler_1153540398(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out int expectedLevel);
         reader.ReadValueSafe(out bool hasAttributeId);
         // attributeId stays null when the presence flag is false. rpcParams.Server carries the
         // SenderClientId the body uses for its ownership check.
         string attributeId = null;
         if (hasAttributeId)
            reader.ReadValueSafe(out attributeId, false);
         ByteUnpacker.ReadValueBitPacked(reader, out int offeringIndex);
         ByteUnpacker.ReadValueBitPacked(reader, out int expectedRespecCount);
         __rpc_execute(target, __RpcExecStage.Server,
            n => n.LevelUpServerRpc(playerId, expectedLevel, attributeId, offeringIndex, expectedRespecCount, rpcParams.Server));
      }

      private static void __rpc_handler_2116182765(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out int expectedCount);
         ByteUnpacker.ReadValueBitPacked(reader, out int expectedFee);
         ByteUnpacker.ReadValueBitPacked(reader, out int expectedLevel);
         ByteUnpacker.ReadValueBitPacked(reader, out long expectedExperience);
         ByteUnpacker.ReadValueBitPacked(reader, out long expectedInvestment);
         // The six values are read in the order RespecServerRpc writes them. rpcParams.Server
         // identifies the sender for ownership checks and the targeted replies.
         __rpc_execute(target, __RpcExecStage.Server, n => n.RespecServerRpc(playerId, expectedCount, expectedFee,
            expectedLevel, expectedExperience, expectedInvestment, rpcParams.Server));
      }

      private static void __rpc_handler_1633797204(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out bool success);
         reader.ReadValueSafe(out bool hasMessage);
         string message = null;
         if (hasMessage)
            reader.ReadValueSafe(out message, false);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.RespecResultClientRpc(success, message, rpcParams.Client));
      }

      private static void __rpc_handler_3958012744(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         __rpc_execute(target, __RpcExecStage.Server, n => n.DevourServerRpc(playerId, rpcParams.Server));
      }

      private static void __rpc_handler_847293353(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong eaterId);
         ByteUnpacker.ReadValueBitPacked(reader, out ulong corpsePlayerId);
         __rpc_execute(target, __RpcExecStage.Server, n => n.EatCorpseServerRpc(eaterId, corpsePlayerId, rpcParams.Server));
      }

      private static void __rpc_handler_2110202662(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out ulong itemId);
         ByteUnpacker.ReadValueBitPacked(reader, out int slot);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ConsumeScrapClientRpc(playerId, itemId, slot));
      }

      private static void __rpc_handler_2390803433(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong corpsePlayerId);
         reader.ReadValueSafe(out Vector3 position);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ConsumeCorpseClientRpc(corpsePlayerId, position));
      }

      private static void __rpc_handler_2278369130(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out Vector3 position);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.PlayDevourClientRpc(position));
      }

      private static void __rpc_handler_3434388595(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out Vector3 position);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.PlayCritGiftClientRpc(position));
      }

      private static void __rpc_handler_3566467347(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out NetworkObjectReference reference);
         ByteUnpacker.ReadValueBitPacked(reader, out int value);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.SyncSpawnedScrapValueClientRpc(reference, value));
      }

      private static void __rpc_handler_607845613(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out bool success);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.CannibalisticResultClientRpc(success, rpcParams.Client));
      }

      private static void __rpc_handler_2944780225(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out bool success);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.DevourResultClientRpc(success, rpcParams.Client));
      }

      private static void __rpc_handler_1654711301(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out int slotCount);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ResizeCarrySlotsClientRpc(playerId, slotCount));
      }

      private static void __rpc_handler_2044249033(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ResetRoundAbilitiesClientRpc());
      }

      private static void __rpc_handler_824129238(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         reader.ReadValueSafe(out bool hasStates);
         // states stays null when the sender wrote a false presence flag.
         PlayerState[] states = null;
         if (hasStates)
            reader.ReadValueSafe(out states);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.SyncPlayerStatesClientRpc(states, rpcParams.Client));
      }

      private static void __rpc_handler_3237730217(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         reader.ReadValueSafe(out Vector3 position);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ReviveSoulGraftingClientRpc(playerId, position));
      }

      private static void __rpc_handler_1818450128(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out int kills);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.SetApexPredatorKillsClientRpc(playerId, kills));
      }

      private static void __rpc_handler_2921454135(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong enemyId);
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         __rpc_execute(target, __RpcExecStage.Server, n => n.TrackEnemyHitterServerRpc(enemyId, playerId, rpcParams.Server));
      }

      private static void __rpc_handler_2830572253(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.ClearBorrowedSkillsClientRpc(playerId));
      }

      private static void __rpc_handler_3870211472(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams)
      {
         // Reads all sixteen values in exactly the order UpdatePlayerClientRpc writes them;
         // changing either side's order shifts every later field.
         ByteUnpacker.ReadValueBitPacked(reader, out ulong playerId);
         ByteUnpacker.ReadValueBitPacked(reader, out int level);
         reader.ReadValueSafe(out SkillSet skills);
         reader.ReadValueSafe(out bool picaPowerUsedThisRound);
         reader.ReadValueSafe(out SkillSet borrowedSkills);
         reader.ReadValueSafe(out bool cannibalisticTendenciesUsedThisRound);
         ByteUnpacker.ReadValueBitPacked(reader, out int apexPredatorKillsThisRound);
         ByteUnpacker.ReadValueBitPacked(reader, out long experience);
         reader.ReadValueSafe(out bool experienceReadyToSpend);
         reader.ReadValueSafe(out bool soulGraftingUsedThisRound);
         ByteUnpacker.ReadValueBitPacked(reader, out int respecCount);
         ByteUnpacker.ReadValueBitPacked(reader, out long investedExperience);
         ByteUnpacker.ReadValueBitPacked(reader, out int itemRewardHighWaterMark);
         reader.ReadValueSafe(out bool progressionLoaded);
         reader.ReadValueSafe(out string provenance, false);
         reader.ReadValueSafe(out string borrowedFrom, false);
         __rpc_execute(target, __RpcExecStage.Execute, n => n.UpdatePlayerClientRpc(playerId, level, skills,
            picaPowerUsedThisRound, borrowedSkills, cannibalisticTendenciesUsedThisRound, apexPredatorKillsThisRound,
            experience, experienceReadyToSpend, soulGraftingUsedThisRound, respecCount, investedExperience,
            itemRewardHighWaterMark, progressionLoaded, provenance, borrowedFrom));
      }
   }
}
