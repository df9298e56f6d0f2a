/*
 * Spawns a bonus scrap item where an enemy dies, for players who damaged it recently and have
 * MonsterHunter. `AddLoot` runs only on the server. It derives a target value from the enemy's
 * power level, the best Luck among qualifying damagers and a random roll, then asks
 * `GetRandomScrap` for a fitting item from the current level's scrap list and spawns it with that
 * value.
 */
using System.Linq;
using HarmonyLib;
using LevelDown.Core;
using UnityEngine;

namespace dev.evdefen.LevelDown.Perks;

/// <summary>
/// Spawns extra scrap when an enemy is killed
/// </summary>
[HarmonyPatch]
public static class MonsterHunter
{
    private static SpawnableItemWithRarity GetRandomScrap(float valueToSpawn,
        System.Collections.Generic.List<SpawnableItemWithRarity> spawnableScrap)
    {
        // Candidates are items whose min–max value range contains the target. One is chosen
        // uniformly, without using rarity weights.
        var eligibleScrap = spawnableScrap.FindAll(scrap => scrap.spawnableItem.minValue <= valueToSpawn &&
                                                            scrap.spawnableItem.maxValue >= valueToSpawn);
        if (eligibleScrap.Count == 0)
        {
            // No range fits, so the item whose range lies closest to the target is chosen. Ties
            // keep the first item in the list, and an empty list returns null.
            float closestOffset = float.MaxValue;
            SpawnableItemWithRarity closestScrap = null;
            foreach (var scrap in spawnableScrap)
            {
                float belowMin = Mathf.Max(scrap.spawnableItem.minValue - valueToSpawn, 0);
                float aboveMax = Mathf.Max(valueToSpawn - scrap.spawnableItem.maxValue, 0);
                float offset = Mathf.Max(belowMin, aboveMax);
                if (offset < closestOffset)
                {
                    closestOffset = offset;
                    closestScrap = scrap;
                }
            }

            return closestScrap;
        }

        int randomIndex = Random.Range(0, eligibleScrap.Count);
        return eligibleScrap[randomIndex];
    }

    public static void AddLoot(EnemyAI enemy, DamageCredit damageCredit)
    {
        if (Unity.Netcode.NetworkManager.Singleton == null || !Unity.Netcode.NetworkManager.Singleton.IsServer)
        {
            return;
        }

        // Only damagers reported by `GetAllDamagers(10f)` who have MonsterHunter count toward the
        // drop.
        var damagers = damageCredit.GetAllDamagers(10f).Where(p => p.Skills.GetCapabilityLevel(Capability.MonsterHunter) > 0)
            .ToArray();
        if (damagers.Length == 0)
        {
            return;
        }

        var bestLuck = damagers.Max(p => p.Skills.GetAttributeLevel(Attribute.Luck));

        Plugin.Logger.LogInfo("MonsterHunter: Enemy killed, adding extra loot.");

        float powerLevel = enemy.enemyType.PowerLevel;
        float luckMultiplier = 1f + (bestLuck * 0.2f);
        float roll = Random.Range(0.8f, 1.2f);
        // Example: power level 2, best Luck 5 and roll 1.0 give 50 × 2 × 2 × 1.0 = 200. The roll
        // spreads this between 160 and 240 before truncation.
        int valueToSpawn = (int)(50 * powerLevel * luckMultiplier * roll);

        var spawnableScrap = RoundManager.Instance.currentLevel.spawnableScrap;
        SpawnableItemWithRarity scrapToSpawn = GetRandomScrap(valueToSpawn, spawnableScrap);

        if (scrapToSpawn == null)
        {
            Plugin.Logger.LogWarning("MonsterHunter: No scrap found to spawn.");
            return;
        }

        // The spawned item carries the computed value, not one rolled from the item's own range.
        ItemSpawning.SpawnItem(scrapToSpawn.spawnableItem.spawnPrefab, enemy.transform.position + ItemSpawning.GetRandomOffset(), null, valueToSpawn);
    }
}
