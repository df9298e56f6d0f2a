/*
 * Defines a fixed table of items and turns each row into an Item with a prefab. Every lookup goes
 * through BuildItems, which rebuilds the whole set whenever any cached prefab is gone. Find
 * matches names ignoring case, and also accepts hyphens in place of spaces. Spawn copies a found
 * prefab into the round's props container, gives it a scrap value and spawns it on the network.
 * Level and Buyable filter the same items for the round manager's scrap list and the terminal's
 * store. SpawnEnemy makes a new enemy type and prefab on every call and spawns one copy of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LevelDown.Example;

/// <summary>
/// The items of the start's world: each has a prefab (outside the scene) that spawning copies.
/// </summary>
public static class Catalog
{
    // name, kind, weight, store price (0: not sold), scrap value range (0: not scrap), two-handed
    private static readonly (string Name, Type Kind, float Weight, int Price, int MinValue, int MaxValue, bool TwoHanded)[] Table =
    {
        ("Walkie-talkie", typeof(WalkieTalkie), 1f, 12, 0, 0, false),
        ("Flashlight", typeof(GrabbableObject), 1f, 15, 0, 0, false),
        ("Shovel", typeof(Shovel), 1.08f, 30, 0, 0, false),
        ("Stun grenade", typeof(GrabbableObject), 1.05f, 30, 0, 0, false),
        ("Spray paint", typeof(GrabbableObject), 1f, 50, 0, 0, false),
        ("Extension ladder", typeof(GrabbableObject), 1.6f, 60, 0, 0, true),
        ("TZP-Inhalant", typeof(GrabbableObject), 1f, 120, 0, 0, false),
        ("Zap gun", typeof(GrabbableObject), 1.1f, 400, 0, 0, false),
        ("Jetpack", typeof(GrabbableObject), 1.5f, 700, 0, 0, false),
        ("Knife", typeof(KnifeItem), 1f, 0, 35, 35, false),
        ("Gift", typeof(GiftBoxItem), 1f, 0, 20, 40, false),
        ("Bottles", typeof(GrabbableObject), 1.19f, 0, 44, 56, false),
        ("Large axle", typeof(GrabbableObject), 1.16f, 0, 36, 56, true),
        ("Gold bar", typeof(GrabbableObject), 1.77f, 0, 102, 210, false),
        ("Toy robot", typeof(GrabbableObject), 1.2f, 0, 56, 88, false),
    };

    /// <summary>
    /// Null until the first BuildItems call. Keyed by the table's row name, so a repeated name
    /// would replace the earlier item.
    /// </summary>
    private static Dictionary<string, Item> _items;

    /// <summary>
    /// Each read goes through BuildItems, so it returns a rebuilt set whenever a cached prefab has
    /// been destroyed.
    /// </summary>
    public static IReadOnlyCollection<Item> Items => BuildItems().Values;

    /// <summary>
    /// The first item in dictionary order whose name matches is returned. For example,
    /// "stun-grenade" finds "Stun grenade" through the second test, because that name's spaces
    /// become hyphens. No match throws ArgumentException, which Session.Execute prints as a command
    /// error.
    /// </summary>
    public static Item Find(string name) =>
        BuildItems().Values.FirstOrDefault(item => string.Equals(item.itemName, name, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.itemName.Replace(" ", "-"), name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"no item {name}");

    /// <summary>
    /// Builds the items and their prefabs once a session (the engine's reset destroys prefabs).
    /// </summary>
    private static Dictionary<string, Item> BuildItems()
    {
        // A destroyed Unity object compares equal to null, so a single missing prefab rebuilds
        // everything. After that, all items and prefabs are new objects.
        if (_items != null && _items.Values.All(item => item.spawnPrefab != null))
            return _items;
        _items = new Dictionary<string, Item>();
        foreach (var row in Table)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            // The asset name and itemName get the same text. itemName is what Find and the
            // commands compare against.
            item.name = item.itemName = row.Name;
            item.weight = row.Weight;
            // A price of zero keeps the item out of Buyable.
            item.creditsWorth = row.Price;
            // Scrap is marked only by a positive maximum value. Gold bar (102 to 210) is scrap;
            // Shovel (0, 0) is not.
            item.isScrap = row.MaxValue > 0;
            item.minValue = row.MinValue;
            item.maxValue = row.MaxValue;
            item.twoHanded = row.TwoHanded;
            GameObject prefab = EngineLoop.NewPrefab(row.Name);
            prefab.layer = 6;
            prefab.AddComponent<NetworkObject>();
            prefab.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);
            // Every Kind in the table is GrabbableObject or a subclass of it, so this cast holds
            // for every row.
            var grabbable = (GrabbableObject)prefab.AddComponent(row.Kind);
            grabbable.itemProperties = item;
            // Knife and gift components get blank particle children under their own prefab, so
            // their effect fields are filled.
            if (grabbable is KnifeItem knife) knife.bloodParticle = Session.BlankParticle("BloodParticle", prefab.transform);
            if (grabbable is GiftBoxItem gift) gift.PoofParticle = Session.BlankParticle("PoofParticle", prefab.transform);
            // Set last, after the prefab is fully built. Spawn instantiates this prefab.
            item.spawnPrefab = prefab;
            _items[row.Name] = item;
        }
        return _items;
    }

    /// <summary>
    /// Store items are those with a positive price: the nine sold rows, in table order.
    /// </summary>
    public static Item[] Buyable => Items.Where(item => item.creditsWorth > 0).ToArray();

    public static SelectableLevel Level()
    {
        // Each call returns a new level. Its scrap list holds every scrap item, Gift at rarity 10
        // and all others at 30.
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        foreach (Item item in Items.Where(item => item.isScrap))
            level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = item.itemName == "Gift" ? 10 : 30 });
        return level;
    }

    /// <summary>
    /// Spawns an item at a position; a value sets its scrap value.
    /// </summary>
    public static GrabbableObject Spawn(string name, Vector3 position, int? value = null)
    {
        Item item = Find(name);
        // With no round present, the copy has no parent.
        Transform parent = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
        GameObject copy = UnityEngine.Object.Instantiate(item.spawnPrefab, position, Quaternion.identity, parent);
        var grabbable = copy.GetComponent<GrabbableObject>();
        // A given value always wins, even for an item that is not scrap. Otherwise scrap is rolled
        // from min to max inclusive, because the int form of Random.Range excludes its upper
        // bound; Bottles roll 44 to 56. Non-scrap with no value gets 0.
        int scrapValue = value ?? (item.isScrap ? UnityEngine.Random.Range(item.minValue, item.maxValue + 1) : 0);
        // A zero or negative value skips SetScrapValue, so the item keeps its prefab default.
        if (scrapValue > 0) grabbable.SetScrapValue(scrapValue);
        // Spawned on the network only after the value is set.
        grabbable.NetworkObject.Spawn();
        return grabbable;
    }

    /// <summary>
    /// An enemy whose type's prefab holds its starting HP, on the enemies' layer, in the scene.
    /// </summary>
    public static EnemyAI SpawnEnemy(string name, int hp, float power, Vector3 position)
    {
        // Each call makes a new type and prefab, so two enemies with one name share nothing but
        // that name.
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name;
        type.PowerLevel = power;
        GameObject prefab = EngineLoop.NewPrefab(name);
        prefab.layer = 19;
        prefab.AddComponent<NetworkObject>();
        // The collider sits 1 unit up, so its bounds center is where the look command aims.
        prefab.AddComponent<BoxCollider>().center = new Vector3(0f, 1f, 0f);
        prefab.AddComponent<EnemyAI>().enemyHP = hp;
        prefab.GetComponent<EnemyAI>().enemyType = type;
        type.enemyPrefab = prefab;
        // Unlike items, the enemy copy gets no parent.
        GameObject enemy = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        enemy.GetComponent<NetworkObject>().Spawn();
        return enemy.GetComponent<EnemyAI>();
    }
}
