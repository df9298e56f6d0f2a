/*
 * Keeps each player's leveling state: level, saved and borrowed skills, experience, respec
 * accounting, item-reward progress, provenance and per-round ability flags. It attaches lazily to
 * player objects through GetForPlayer. Only the server reads and writes this state in the ES3 save
 * file, keyed by Steam id; clients receive it through ApplyNetworkState and SetRespecState. Every
 * change to the combined skill set goes through ApplyState or ApplyBorrowedSkills. Those compare
 * the old and new sets and call each reflection-discovered OnCapabilityChange handler for each
 * capability whose level moved. Level-up choices first pass through FinalizeLevelUpSkillSet, which
 * runs CapabilityTransformer methods until the set stops changing.
 */
using System;
using System.Linq;
using System.Reflection;
using dev.evdefen.LevelDown;
using dev.evdefen.LevelDown.Core;
using dev.evdefen.LevelDown.Patches;
using GameNetcodeStuff;
using LevelDown.Networking;
using Unity.Netcode;
using UnityEngine;
using dev.evdefen.LevelDown.Perks;

namespace LevelDown.Core
{
    public class LevelDownPlayer : MonoBehaviour
    {
        /// <summary>
        /// Unspent experience; SetExperience clamps it so it never goes below zero.
        /// </summary>
        public long Experience { get; private set; } = 0;

        public int RespecCount { get; private set; } = 0;

        /// <summary>
        /// Experience already spent through SpendExperience; a respec sets it back to zero.
        /// </summary>
        public long InvestedExperience { get; private set; } = 0;

        /// <summary>
        /// Highest level that has already given an item reward; MarkItemRewarded only ever raises
        /// it.
        /// </summary>
        public int ItemRewardHighWaterMark { get; private set; } = 0;

        /// <summary>
        /// Client-side loaded flag, set through SetRespecState when the server's accounting
        /// arrives.
        /// </summary>
        private bool _serverProgressionLoaded = false;

        /// <summary>
        /// On the server this is true only once Load has run for the Steam id the controller now
        /// reports, so a Steam id change makes it false again; on clients it follows the flag sent
        /// by the server.
        /// </summary>
        public bool HasLoadedProgression =>
            NetworkManager.Singleton?.IsServer ?? false
                ? _hasLoaded && _loadedSteamId != 0 && _loadedSteamId == GetComponent<PlayerControllerB>().playerSteamId
                : _serverProgressionLoaded;

        public bool ExperienceReadyToSpend { get; private set; } = false;

        public int Level { get; private set; } = 0;

        public SkillSet SavedSkills { get; private set; } = new SkillSet();

        public SkillSet BorrowedSkills { get; private set; } = new SkillSet();

        public ProvenanceLedger Provenance { get; private set; } = ProvenanceLedger.Empty;

        public string BorrowedFrom { get; private set; } = "";

        /// <summary>
        /// Effective skills are the saved set combined with whatever is currently borrowed; it is
        /// rebuilt on each read.
        /// </summary>
        public SkillSet Skills => SavedSkills.Add(BorrowedSkills);

        private bool _hasLoaded = false;

        /// <summary>
        /// Set once a sync packet has been applied, which stops Update from calling Load on this
        /// client.
        /// </summary>
        private bool _hasNetworkState = false;

        /// <summary>
        /// Steam id the loaded data belongs to; Save and Load compare it with the controller's
        /// current id.
        /// </summary>
        private ulong _loadedSteamId = 0;

        /// <summary>
        /// Per-round single-use flags and the kill counter; ResetRoundAbilities clears all of them.
        /// </summary>
        public bool PicaPowerUsedThisRound { get; private set; } = false;

        public bool CannibalisticTendenciesUsedThisRound { get; private set; } = false;

        public bool SoulGraftingUsedThisRound { get; private set; } = false;

        public int ApexPredatorKillsThisRound { get; private set; } = 0;

        public bool CanLevelUp()
        {
            // A server whose player has a Steam id blocks leveling until that id's data is loaded;
            // a zero id skips this check.
            if ((NetworkManager.Singleton?.IsServer ?? false) &&
                GetComponent<PlayerControllerB>().playerSteamId != 0 &&
                (!_hasLoaded || _loadedSteamId != GetComponent<PlayerControllerB>().playerSteamId))
            {
                return false;
            }

            if (LevelDownNetworking.Instance.levelingMode == LevelingMode.Xp)
            {
                // XP mode needs three things: a level below the hard cap, the ready flag, and
                // enough XP for the next level. For example, at level 4 the XP must reach
                // GetLevelCost(5).
                return Level < LevelDownNetworking.Instance.levelHardCap
                    && ExperienceReadyToSpend
                    && Experience >= ExperienceProgression.GetLevelCost(Level + 1);
            }
            // Modes other than Xp only check the soft cap.
            return Level < LevelDownNetworking.Instance.levelSoftCap;
        }

        public void SetExperience(long experience, bool readyToSpend)
        {
            Experience = Math.Max(0, experience);
            ExperienceReadyToSpend = readyToSpend;
        }

        public bool SpendExperience(int amount)
        {
            // A zero amount succeeds and changes nothing.
            if (amount < 0 || Experience < amount) return false;
            // The checked add throws on overflow before Experience changes, so a failed call
            // leaves both values as they were.
            long invested = checked(InvestedExperience + amount);
            Experience -= amount;
            InvestedExperience = invested;
            return true;
        }

        public void SetRespecState(int count, long investedExperience, int itemRewardHighWaterMark, bool loaded)
        {
            // Any negative value is rejected; the exception always names count, even when another
            // argument is the bad one.
            if (count < 0 || investedExperience < 0 || itemRewardHighWaterMark < 0)
                throw new ArgumentOutOfRangeException(nameof(count), "Invalid persisted progression accounting.");
            RespecCount = count;
            InvestedExperience = investedExperience;
            ItemRewardHighWaterMark = itemRewardHighWaterMark;
            _serverProgressionLoaded = loaded;
        }

        /// <summary>
        /// True when the next level is at or below the reward mark. For example, mark 5 and level 3
        /// gives 4 &lt;= 5, so reaching level 4 rebuilds a level that was already rewarded.
        /// </summary>
        public bool IsRebuildingItemLevel => Level + 1 <= ItemRewardHighWaterMark;

        public void MarkItemRewarded(int level)
        {
            ItemRewardHighWaterMark = Math.Max(ItemRewardHighWaterMark, level);
        }

        /// <summary>
        /// Returns null when a respec is allowed, or else the message for the first failing check,
        /// in this order: mode, loaded progression, living player, orbit, level, quote range,
        /// terminal, credits.
        /// </summary>
        public string RespecUnavailableReason(Terminal terminal)
        {
            var networking = LevelDownNetworking.Instance;
            var player = GetComponent<PlayerControllerB>();
            var round = StartOfRound.Instance;

            if (networking.levelingMode != LevelingMode.Xp) return "Respec requires XP mode; unavailable in Free / OncePerRound.";
            if (!HasLoadedProgression) return "Waiting for saved progression and Steam identity.";
            if (player.isPlayerDead || !player.isPlayerControlled) return "Respec requires a living player.";
            // Orbit means in the ship phase, not landed and not leaving; a missing StartOfRound
            // counts as not in orbit.
            bool inOrbit = round != null && round.inShipPhase && !round.shipHasLanded && !round.shipIsLeaving;
            if (!inOrbit) return "Respec is only available in orbit.";
            if (Level <= 0) return "Gain a level before respeccing.";
            // A failed quote stops the checks here, so the credit comparison below always has a
            // valid quote.
            if (!RespecPolicy.TryQuote(RespecCount, InvestedExperience, Experience, out RespecQuote quote))
                return "Next respec exceeds the supported credit or XP range.";
            if (terminal == null || !terminal.IsSpawned) return "Ship terminal is not ready.";
            if (terminal.groupCredits < quote.Credits) return $"Requires {quote.Credits} crew credits.";
            return null;
        }

        public void ApplyRespec(RespecQuote quote)
        {
            // Only the server may apply a respec, and only after the player's data has loaded.
            if (NetworkManager.Singleton?.IsServer != true || !HasLoadedProgression)
                throw new InvalidOperationException("Only a loaded server player can respec.");
            RespecCount = checked(RespecCount + 1);
            InvestedExperience = 0;
            // Round abilities are reset first, which also drops borrowed skills, before the saved
            // skills are cleared to level 0 and an empty set.
            ResetRoundAbilities();
            Provenance = ProvenanceLedger.Empty;
            ApplyState(0, new SkillSet(), false);
            // The quoted total XP comes back ready to spend, so the player can rebuild at once.
            SetExperience(quote.TotalXp, true);
        }

        public void SetProvenance(ProvenanceLedger provenance)
        {
            Provenance = provenance ?? ProvenanceLedger.Empty;
        }

        public void SetBorrowedFrom(string donor)
        {
            BorrowedFrom = donor ?? "";
        }

        private void NotifyCapabilityChanged(Capability capability, int level, int prevLevel)
        {
            // Scans the executing assembly's public methods for OnCapabilityChange on every call.
            // Matches are invoked with no target, so they must be static and take (player, level,
            // prevLevel).
            var capabilityHandlers = Assembly.GetExecutingAssembly().GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttributes(typeof(OnCapabilityChange), false).Length > 0)
                .Select(m => new { Method = m, Attribute = (OnCapabilityChange)m.GetCustomAttributes(typeof(OnCapabilityChange), false)[0] })
                .Where(m => m.Attribute.Capability == capability);

            foreach (var handler in capabilityHandlers)
            {
                handler.Method.Invoke(null, new object[] { this, level, prevLevel });
            }
        }

        private SkillSet TransformCapabilities(SkillSet skillSet, Capability capability, int level, int prevLevel)
        {
            // Same scan for CapabilityTransformer; each match gets (player, skillSet, level,
            // prevLevel) and must return a SkillSet.
            var capabilityTransformers = Assembly.GetExecutingAssembly().GetTypes()
                .SelectMany(t => t.GetMethods())
                .Where(m => m.GetCustomAttributes(typeof(CapabilityTransformer), false).Length > 0)
                .Select(m => new { Method = m, Attribute = (CapabilityTransformer)m.GetCustomAttributes(typeof(CapabilityTransformer), false)[0] })
                .Where(m => m.Attribute.Capability == capability);

            foreach (var handler in capabilityTransformers)
            {
                // Transformers are chained, so each one receives the set returned by the one
                // before it.
                skillSet = (SkillSet)handler.Method.Invoke(null, new object[] { this, skillSet, level, prevLevel });
            }

            return skillSet;
        }

        public SkillSet FinalizeLevelUpSkillSet(SkillSet skillSet)
        {
            return FinalizeLevelUpSkillSet(skillSet, null);
        }

        /// <summary>
        /// Runs to a fixed point. Each pass checks the capabilities in the pass's starting set
        /// against the set before that pass. For each one that rose, it runs the transformers and
        /// reports the set before and after them to onGrant. The loop ends only when a pass leaves
        /// the set unchanged.
        /// </summary>
        public SkillSet FinalizeLevelUpSkillSet(SkillSet skillSet, Action<Capability, SkillSet, SkillSet> onGrant)
        {
            var savedSkills = SavedSkills;
            var prevSkillSet = skillSet;

            do
            {
                skillSet = prevSkillSet;
                foreach (var kvPair in skillSet.GetAllCapabilities())
                {
                    var capability = kvPair.Key;
                    var newLevel = skillSet.GetCapabilityLevel(capability);
                    // On the first pass the baseline is SavedSkills; later passes use the previous
                    // pass's starting set.
                    var prevLevel = savedSkills.GetCapabilityLevel(capability);

                    if (newLevel > prevLevel)
                    {
                        // Keeps the set from just before this capability's transformers, for
                        // onGrant.
                        SkillSet prevCapabilitySkillSet = prevSkillSet;
                        prevSkillSet = TransformCapabilities(prevSkillSet, capability, newLevel, prevLevel);

                        onGrant?.Invoke(capability, prevCapabilitySkillSet, prevSkillSet);
                    }
                }
                // If A's transformer adds B, the next pass compares against the set that already
                // held the raised A. So only B counts as new, and A's transformers do not run
                // again.
                savedSkills = skillSet;
            } while (!prevSkillSet.Equals(skillSet));

            return skillSet;
        }

        public void LevelUp(SkillSet newSkills, bool increaseLevel = true)
        {
            // With increaseLevel false, the skills are replaced and the level stays the same.
            ApplyState(Level + (increaseLevel ? 1 : 0), newSkills, false);
        }

        /// <summary>
        /// Applies synchronized player state received from the server.
        /// </summary>
        public void ApplyNetworkState(int level, SkillSet newSkills)
        {
            // The server owns this state, so packets sent back to it are ignored.
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                return;

            // Set before applying so that Update stops trying Load on this client.
            _hasNetworkState = true;
            ApplyState(level, newSkills, false);
        }

        public bool TryUsePicaPower()
        {
            if (PicaPowerUsedThisRound)
                return false;

            PicaPowerUsedThisRound = true;
            return true;
        }

        public bool TryUseCannibalisticTendencies()
        {
            if (CannibalisticTendenciesUsedThisRound)
                return false;

            CannibalisticTendenciesUsedThisRound = true;
            return true;
        }

        /// <summary>
        /// Clearing borrowed skills sends change notifications, and setting kills to zero refreshes
        /// Apex Predator movement speed.
        /// </summary>
        public void ResetRoundAbilities()
        {
            PicaPowerUsedThisRound = false;
            CannibalisticTendenciesUsedThisRound = false;
            SoulGraftingUsedThisRound = false;
            ApplyBorrowedSkills(new SkillSet());
            SetApexPredatorKillsThisRound(0);
        }

        public void SetPicaPowerUsedThisRound(bool used)
        {
            PicaPowerUsedThisRound = used;
        }

        public void SetCannibalisticTendenciesUsedThisRound(bool used)
        {
            CannibalisticTendenciesUsedThisRound = used;
        }

        public bool TryUseSoulGrafting()
        {
            // Soul Grafting can only be claimed on the server; clients always get false.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                return false;
            if (SoulGraftingUsedThisRound)
                return false;

            SoulGraftingUsedThisRound = true;
            return true;
        }

        public void SetSoulGraftingUsedThisRound(bool used)
        {
            SoulGraftingUsedThisRound = used;
        }

        public void SetApexPredatorKillsThisRound(int kills)
        {
            // Negative counts are stored as zero, and movement speed is recalculated from the new
            // count.
            ApexPredatorKillsThisRound = Mathf.Max(0, kills);
            ApexPredator.RefreshMovementSpeed(this);
        }

        /// <summary>
        /// Adds one kill and returns the new total.
        /// </summary>
        public int RegisterApexPredatorKill()
        {
            ApexPredatorKillsThisRound++;
            return ApexPredatorKillsThisRound;
        }

        public void ApplyBorrowedSkills(SkillSet borrowedSkills)
        {
            // The effective set is captured before the swap, so notifications cover only the
            // capabilities whose combined level changed.
            var previousSkills = Skills;
            BorrowedSkills = borrowedSkills;
            // An empty borrowed set also clears the donor name.
            if (borrowedSkills.IsEmpty) BorrowedFrom = "";
            NotifyChangedCapabilities(previousSkills, Skills);
        }

        public void ClearBorrowedSkills()
        {
            ApplyBorrowedSkills(new SkillSet());
        }

        /// <summary>
        /// Uses the same before and after pattern as ApplyBorrowedSkills. With reapplyAll set,
        /// handlers run for every capability in either set even if its level did not change.
        /// </summary>
        private void ApplyState(int level, SkillSet newSkills, bool reapplyAll)
        {
            var previousSkills = Skills;
            Level = level;
            SavedSkills = newSkills;
            NotifyChangedCapabilities(previousSkills, Skills, reapplyAll);
        }

        private void NotifyChangedCapabilities(SkillSet previousSkills, SkillSet newSkills, bool reapplyAll = false)
        {
            var newCapabilities = newSkills.GetAllCapabilities();
            var prevCapabilities = previousSkills.GetAllCapabilities();

            // The union of keys also catches capabilities that were removed, which are reported
            // with their new level from GetCapabilityLevel.
            var changedSkills = prevCapabilities.Keys.Union(newCapabilities.Keys);

            foreach (var capability in changedSkills)
            {
                var newLevel = newSkills.GetCapabilityLevel(capability);
                var prevLevel = previousSkills.GetCapabilityLevel(capability);
                if (reapplyAll || newLevel != prevLevel)
                {
                    Plugin.Logger.LogInfo($"Applying {capability.Id} level {newLevel} (was {prevLevel})");
                    NotifyCapabilityChanged(capability, newLevel, prevLevel);
                }
            }
        }

        public void Update()
        {
            // On the server, Load runs every frame but returns early unless the Steam id is
            // nonzero and not yet loaded. Load also returns at once on non-server peers.
            if ((NetworkManager.Singleton?.IsServer ?? false) || (!_hasLoaded && !_hasNetworkState))
            {
                // Handles the host; sync packets later update clients.
                Load();
            }
        }

        public ulong GetNetworkId()
        {
            return GetComponent<NetworkObject>().NetworkObjectId;
        }

        public static LevelDownPlayer GetLocal()
        {
            return GetForPlayer(StartOfRound.Instance.localPlayerController);
        }

        public static LevelDownPlayer GetForNetworkId(ulong networkId)
        {
            // Returns null when no spawned object has this id.
            var objects = NetworkManager.Singleton.SpawnManager.SpawnedObjects;
            if (objects.TryGetValue(networkId, out NetworkObject networkObject))
            {
                return GetForPlayer(networkObject.gameObject);
            }
            return null;
        }

        public static LevelDownPlayer GetForPlayer(PlayerControllerB player)
        {
            return GetForPlayer(player.gameObject);
        }

        public static LevelDownPlayer[] GetAll()
        {
            // Any controller without the component gets one through GetForPlayer, and the server
            // loads it.
            return UnityEngine.Object.FindObjectsOfType<PlayerControllerB>().Select(GetForPlayer).ToArray();
        }

        public static int[] GetPartyCapabilityLevels(Capability capability)
        {
            return GetAll().Select(p => p.Skills.GetCapabilityLevel(capability)).ToArray();
        }

        /// <summary>
        /// Creates the component on first lookup and calls Load right away, which only does work on
        /// the server once a Steam id is set.
        /// </summary>
        public static LevelDownPlayer GetForPlayer(GameObject player)
        {
            if (player.GetComponent<LevelDownPlayer>() != null)
            {
                return player.GetComponent<LevelDownPlayer>();
            }
            else
            {
                var playerComponent = player.AddComponent<LevelDownPlayer>();
                playerComponent.Load();
                return playerComponent;
            }
        }

        public void Save()
        {
            var controller = GetComponent<PlayerControllerB>();
            // Writes only on the server, and only when the loaded data belongs to the controller's
            // current nonzero Steam id, so one player's data is never stored under another id.
            if (NetworkManager.Singleton?.IsServer == true && _hasLoaded && controller.playerSteamId != 0 && controller.playerSteamId == _loadedSteamId)
            {
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_Level", Level, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_Skills", SavedSkills, GameNetworkManager.Instance.currentSaveFileName);
                // The 64-bit value is always written. The 32-bit key is written only when the
                // value fits, and Load reads it only when the 64-bit key is absent.
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_Experience64", Experience, GameNetworkManager.Instance.currentSaveFileName);
                if (Experience <= int.MaxValue)
                    ES3.Save($"LevelDown_Players_{controller.playerSteamId}_Experience", (int)Experience, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_ExperienceReady", ExperienceReadyToSpend, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_RespecCount", RespecCount, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_InvestedExperience", InvestedExperience, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_ItemRewardHighWaterMark", ItemRewardHighWaterMark, GameNetworkManager.Instance.currentSaveFileName);
                ES3.Save($"LevelDown_Players_{controller.playerSteamId}_Provenance", Provenance.Encode(), GameNetworkManager.Instance.currentSaveFileName);
            }
        }

        public void Load()
        {
            if (NetworkManager.Singleton?.IsServer != true) return;
            PlayerControllerB controller = GetComponent<PlayerControllerB>();
            // Returns without loading when there is no Steam id yet or this id is already loaded,
            // which keeps Update's per-frame call cheap.
            if (controller.playerSteamId == 0 || (_hasLoaded && _loadedSteamId == controller.playerSteamId))
            {
                return;
            }

            Plugin.Logger.LogInfo("Loading player data");

            int level = ES3.Load($"LevelDown_Players_{controller.playerSteamId}_Level", GameNetworkManager.Instance.currentSaveFileName, 0);
            // FixDeserialization is applied to the skill set before it is used.
            SkillSet savedSkills = ES3.Load($"LevelDown_Players_{controller.playerSteamId}_Skills", GameNetworkManager.Instance.currentSaveFileName, new SkillSet()).FixDeserialization();
            long experience = ES3.Load<long>($"LevelDown_Players_{controller.playerSteamId}_Experience64", GameNetworkManager.Instance.currentSaveFileName,
                ES3.Load($"LevelDown_Players_{controller.playerSteamId}_Experience", GameNetworkManager.Instance.currentSaveFileName, 0));
            bool experienceReady = ES3.Load($"LevelDown_Players_{controller.playerSteamId}_ExperienceReady", GameNetworkManager.Instance.currentSaveFileName, false);
            int respecCount = ES3.Load($"LevelDown_Players_{controller.playerSteamId}_RespecCount", GameNetworkManager.Instance.currentSaveFileName, 0);
            const string investedFieldName = "InvestedExperience";
            string investedKey = $"LevelDown_Players_{controller.playerSteamId}_{investedFieldName}";
            long investedExperience;
            if (ES3.KeyExists(investedKey, GameNetworkManager.Instance.currentSaveFileName))
            {
                investedExperience = ES3.Load<long>(investedKey, GameNetworkManager.Instance.currentSaveFileName);
            }
            else
            {
                // Conservative migration: older saves never persisted dormant XP.
                investedExperience = Enumerable.Range(1, Math.Max(0, level)).Sum(n => ExperienceProgression.GetLevelCost(n));
                ES3.Save(investedKey, investedExperience, GameNetworkManager.Instance.currentSaveFileName);
            }
            const string rewardFieldName = "ItemRewardHighWaterMark";
            string rewardKey = $"LevelDown_Players_{controller.playerSteamId}_{rewardFieldName}";
            int itemRewardHighWaterMark;
            if (ES3.KeyExists(rewardKey, GameNetworkManager.Instance.currentSaveFileName))
            {
                itemRewardHighWaterMark = ES3.Load<int>(rewardKey, GameNetworkManager.Instance.currentSaveFileName);
            }
            else
            {
                // Conservative: existing progress does not retroactively trigger loot.
                itemRewardHighWaterMark = level;
                ES3.Save(rewardKey, itemRewardHighWaterMark, GameNetworkManager.Instance.currentSaveFileName);
            }
            ProvenanceLedger provenance = ProvenanceLedger.Decode(
                ES3.Load($"LevelDown_Players_{controller.playerSteamId}_Provenance", GameNetworkManager.Instance.currentSaveFileName, ""));
            // Round state is cleared before the loaded values go in, so borrowed skills from an
            // earlier identity do not remain.
            ResetRoundAbilities();
            SetRespecState(respecCount, investedExperience, itemRewardHighWaterMark, true);
            SetExperience(experience, experienceReady);
            Provenance = provenance;
            // The loaded flags are set before ApplyState so that capability handlers reading
            // HasLoadedProgression see true.
            _hasLoaded = true;
            _loadedSteamId = controller.playerSteamId;
            // reapplyAll makes every saved capability's handler run even if the level matches what
            // was held before.
            ApplyState(level, savedSkills, true);
            LevelDownNetworking.NotifyPlayerLoaded();
        }
    }

    /// <summary>
    /// Immutable descriptor of one provenance slot.
    /// </summary>
    public readonly struct ProvenanceEntry : System.IEquatable<ProvenanceEntry>
    {
        public ProvenanceKind Kind { get; }
        public int Level { get; }
        public bool IsAttribute { get; }
        public string Target { get; }
        public int Amount { get; }
        public string Source { get; }

        /// <summary>
        /// A null target or source becomes an empty string, so null and "" match in SameSlot and in
        /// equality.
        /// </summary>
        public ProvenanceEntry(ProvenanceKind kind, int level, bool isAttribute, string target, int amount = 1, string source = "")
        {
            Kind = kind;
            Level = level;
            IsAttribute = isAttribute;
            Target = target ?? "";
            Amount = amount;
            Source = source ?? "";
        }

        /// <summary>Full slot identity: level + kind + attribute-ness + target + source.</summary>
        public bool SameSlot(ProvenanceEntry other) =>
            Kind == other.Kind && Level == other.Level
            && IsAttribute == other.IsAttribute && Target == other.Target && Source == other.Source;

        /// <summary>
        /// SameSlot ignores Amount, while Equals and GetHashCode include it, so two entries in the
        /// same slot with different amounts are not equal.
        /// </summary>
        public bool Equals(ProvenanceEntry other) => SameSlot(other) && Amount == other.Amount;
        public override bool Equals(object obj) => obj is ProvenanceEntry e && Equals(e);
        public override int GetHashCode() => System.HashCode.Combine(Kind, Level, IsAttribute, Target, Amount, Source);
    }
}
