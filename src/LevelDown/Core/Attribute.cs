/*
 * Defines the four fixed attributes and works out which capabilities each grants at a given level.
 * Each attribute wraps its capability lists in one closure built by the constructor, and
 * GetCapabilities simply invokes it. GetById finds an instance by reflecting over the public
 * static fields, which is how ES3Type_Attribute turns a saved id back into one of these shared
 * objects.
 */
using System;
using System.Linq;

namespace LevelDown.Core
{
    public class Attribute
    {
        [ES3Serializable]
        public string Id { get; private set; }

        public string Name { get; private set; }

        private Func<int, Capability[]> CapabilityFn { get; set; }

        public Attribute(string id, string name, Capability[] allLevelCapabilities, Func<int, Capability[]> perLevelCapabilities = null)
        {
            Id = id;
            Name = name;
            // With no per-level function, every call returns the same allLevelCapabilities array.
            // Otherwise a fresh array holds the fixed capabilities first and the level's extras
            // after them. Strength at level 10 gives CarryStrength, CarrySlots, CritDamage and
            // CritChance; at level 3 it gives CarryStrength and CarrySlots; at level 4 it gives
            // only CarryStrength.
            CapabilityFn = (level) =>
            {
                if (perLevelCapabilities == null)
                {
                    return allLevelCapabilities;
                } else
                {
                    Capability[] concatenatedCapabilities = new Capability[allLevelCapabilities.Length + perLevelCapabilities(level).Length];

                    allLevelCapabilities.CopyTo(concatenatedCapabilities, 0);
                    // perLevelCapabilities is invoked a second time here, so it must return an
                    // array of the same length as the call that sized concatenatedCapabilities.
                    perLevelCapabilities(level).CopyTo(concatenatedCapabilities, allLevelCapabilities.Length);

                    return concatenatedCapabilities;
                }
            };
        }

        public Capability[] GetCapabilities(int level)
        {
            return CapabilityFn(level);
        }

        public static Attribute GetById(string id)
        {
            // Every public static field must hold an Attribute, because Cast fails on any other
            // type. First throws when no field has a matching Id.
            Attribute[] attributes = typeof(Attribute).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Select((f) => f.GetValue(null)).Cast<Attribute>().ToArray();

            return attributes.First((a) => a.Id == id);
        }

        public static Attribute Strength = new Attribute(
            id: "STR",
            name: "Strength",
            allLevelCapabilities: new Capability[] { Capability.CarryStrength },
            perLevelCapabilities: (level) => level switch
            {
                10 => new Capability[] { Capability.CarrySlots, Capability.CritDamage, Capability.CritChance },
                3 or 7 => new Capability[] { Capability.CarrySlots },
                5 => new Capability[] { Capability.CritDamage, Capability.CritChance },
                _ => Array.Empty<Capability>()
            }
        );

        public static Attribute Dexterity = new Attribute(
            id: "DEX",
            name: "Dexterity",
            allLevelCapabilities: new Capability[] { Capability.Stamina },
            perLevelCapabilities: (level) => level switch
            {
                5 or 10 => new Capability[] { Capability.SprintSpeed },
                _ => Array.Empty<Capability>()
            }
        );

        public static Attribute Luck = new Attribute(
            id: "LUC",
            name: "Luck",
            allLevelCapabilities: new Capability[] { Capability.LootValue, Capability.CritChance },
            perLevelCapabilities: (level) => level switch
            {
                1 or 5 or 8 or 10 => new Capability[] { Capability.CritGift },
                _ => Array.Empty<Capability>()
            }
        );

        public static Attribute Constitution = new Attribute(
            id: "CON",
            name: "Constitution",
            allLevelCapabilities: new Capability[] { Capability.HealthRegen, Capability.BreathingCapacity },
            perLevelCapabilities: (level) => level switch
            {
                5 or 10 => new Capability[] { Capability.CritEndure, Capability.CritChance },
                _ => Array.Empty<Capability>()
            }
        );
    }
}
