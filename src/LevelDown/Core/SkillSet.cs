/*
 * Tracks attribute and capability levels in two dictionaries and treats each set as a value: every
 * Add clones first and returns a new set. Raising an attribute also grants the capabilities that
 * attribute lists for each newly reached level. For network transfer the dictionaries are
 * flattened into pair lists that carry ids, and the reading side resolves those ids back to shared
 * Attribute and Capability instances through GetById. FixDeserialization applies the same id
 * lookup to an existing set. ProcessModifiers passes an incoming set through every method marked
 * as a SkillSet modifier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using dev.evdefen.LevelDown;
using dev.evdefen.LevelDown.Core;

namespace LevelDown.Core;

/// <summary>
/// Holds a set of attributes and capabilities along with their respective levels.
/// </summary>
public class SkillSet : INetworkSerializable
{
    [ES3Serializable]
    private Dictionary<Attribute, int> _attributes = new Dictionary<Attribute, int>();
    [ES3Serializable]
    private Dictionary<Capability, int> _capabilities = new Dictionary<Capability, int>();

    /// <summary>
    /// Returns the live dictionary, not a copy, so changes made by a caller change this set.
    /// </summary>
    public Dictionary<Capability, int> GetAllCapabilities() => _capabilities;
    public bool IsEmpty => _attributes.Count == 0 && _capabilities.Count == 0;
    /// <summary>
    /// Id-keyed copies in the shape ProvenanceLedger.RecordDiff takes as its before and after
    /// arguments.
    /// </summary>
    public Dictionary<string, int> AttributeLevelsById() => _attributes.ToDictionary(pair => pair.Key.Id, pair => pair.Value);
    public Dictionary<string, int> CapabilityLevelsById() => _capabilities.ToDictionary(pair => pair.Key.Id, pair => pair.Value);

    /// <summary>Effective count of a capability granted at UNLOCKED attribute levels.</summary>
    public int CountCapabilityFromAttributes(Capability capability)
    {
        // For each attribute, counts how often the capability appears at every level from 1 up to
        // the current one. Example: an attribute at level 3 that grants it at levels 1 and 3
        // contributes 2.
        int total = 0;
        foreach (var pair in _attributes)
            for (int level = 1; level <= pair.Value; level++)
                total += pair.Key.GetCapabilities(level).Count(granted => granted == capability);
        return total;
    }

    public bool IsMaxedAttribute(Attribute attribute)
    {
        // An absent attribute counts as level 0, so it is maxed only when every held attribute is
        // also 0 or none are held.
        int attributeLevel = _attributes.GetValueOrDefault(attribute, 0);
        int maxLevel = 0;
        foreach(var attr in _attributes.Keys)
        {
            if (_attributes[attr] > maxLevel)
            {
                maxLevel = _attributes[attr];
            }
        }
        return attributeLevel == maxLevel;
    }
    public int GetAttributeLevel(Attribute attribute)
    {
        return _attributes.GetValueOrDefault(attribute, 0);
    }
    public int GetCapabilityLevel(Capability capability)
    {
        return _capabilities.GetValueOrDefault(capability, 0);
    }
    public string DescribeAll()
    {
        // One description per capability, newline-separated; an empty set yields "".
        string result = "";
        foreach (var capability in GetAllCapabilities())
        {
            result += $"{capability.Key.Describe(capability.Value)}\n";
        }
        return result.Trim();
    }
    public string DescribeDiff(SkillSet other)
    {
        string result = "";
        // Walks only this set's capabilities, so a capability held only by other is not listed.
        foreach (var capability in GetAllCapabilities())
        {
            int thisLevel = GetCapabilityLevel(capability.Key);
            int otherLevel = other.GetCapabilityLevel(capability.Key);
            string thisDescription = capability.Key.Describe(thisLevel);
            string otherDescription = capability.Key.Describe(otherLevel);

            // New capabilities are prefixed "+ ", changed ones shown as "old -> new", and
            // unchanged ones listed as they are.
            if (otherLevel == 0)
            {
                result += $"+ {thisDescription}\n";
            }
            else
            {
                if (thisDescription != otherDescription)
                {
                    result += $"{otherDescription} -> {thisDescription}\n";
                }
                else
                {
                    result += $"{thisDescription}\n";
                }
            }
        }
        return result.Trim();
    }

    public SkillSet Add(Attribute attribute, int level = 1)
    {
        SkillSet result = Clone();
        // Levels are taken from this set, which matches result because result is a clone.
        int prevLevel = _attributes.GetValueOrDefault(attribute, 0);
        for (int i = 0; i < level; i++)
        {
            // Grants what each newly reached level lists. Example: from level 2 with level 2,
            // levels 3 and 4 are applied. A capability listed twice at one level is counted twice.
            foreach (var capability in attribute.GetCapabilities(prevLevel+i+1))
            {
                if (result._capabilities.ContainsKey(capability))
                {
                    result._capabilities[capability] += 1;
                }
                else
                {
                    result._capabilities[capability] = 1;
                }
            }
        }
        result._attributes[attribute] = prevLevel + level;
        return result;
    }
    /// <summary>
    /// Adds level as given, so a zero or negative level is applied unchanged.
    /// </summary>
    public SkillSet Add(Capability capability, int level = 1)
    {
        SkillSet result = Clone();
        if (result._capabilities.ContainsKey(capability))
        {
            result._capabilities[capability] += level;
        }
        else
        {
            result._capabilities[capability] = level;
        }
        return result;
    }

    /// <summary>
    /// Adds other to this, skipping excludedCapability.
    /// </summary>
    public SkillSet Add(SkillSet other, Capability? excludedCapability = null)
    {
        SkillSet result = Clone();
        // Attribute levels are summed directly without calling GetCapabilities, so only
        // capabilities already present in other are added alongside them.
        foreach (var otherAttribute in other._attributes)
            result._attributes[otherAttribute.Key] = result._attributes.GetValueOrDefault(otherAttribute.Key, 0)
                + otherAttribute.Value;
        foreach (var capability in other._capabilities) {
            // Compared with ==, so only the exact excluded instance is skipped; a null exclusion
            // skips nothing.
            if (capability.Key == excludedCapability) {
                continue;
            }
            result._capabilities[capability.Key] = result._capabilities.GetValueOrDefault(capability.Key, 0) + capability.Value;
        }
        return result;
    }

    /// <summary>
    /// New dictionaries with the same Attribute and Capability instances as keys, so changing the
    /// clone never touches this set.
    /// </summary>
    private SkillSet Clone()
    {
        SkillSet clone = new SkillSet();
        foreach (Attribute attribute in _attributes.Keys)
        {
            clone._attributes[attribute] = _attributes[attribute];
        }
        foreach (Capability capability in _capabilities.Keys)
        {
            clone._capabilities[capability] = _capabilities[capability];
        }
        return clone;
    }

    /// <summary>
    /// Equal when both sets hold the same keys with the same levels, whatever the insertion order.
    /// </summary>
    public override bool Equals(object obj)
    {
        if (obj == null || this.GetType() != obj.GetType())
        {
            return false;
        }

        SkillSet other = (SkillSet)obj;

        if (this._attributes.Count != other._attributes.Count || this._capabilities.Count != other._capabilities.Count)
        {
            return false;
        }

        foreach (var attribute in this._attributes)
        {
            if (!other._attributes.ContainsKey(attribute.Key) || other._attributes[attribute.Key] != attribute.Value)
            {
                return false;
            }
        }

        foreach (var capability in this._capabilities)
        {
            if (!other._capabilities.ContainsKey(capability.Key) || other._capabilities[capability.Key] != capability.Value)
            {
                return false;
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        // Uses only the two counts, which equal sets always share, so the hash stays consistent
        // with Equals.
        return HashCode.Combine(_attributes.Count, _capabilities.Count);
    }

    [Serializable]
    public class CapabilityIntPair: INetworkSerializable
    {
        public Capability capability;
        public int value;

        /// <summary>
        /// The writer sends the id as two-byte characters and the reader looks up the shared
        /// Capability by that id. The id has to come before the value on both sides.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            var id = serializer.IsWriter ? capability.Id : null;
            serializer.SerializeValue(ref id, oneByteChars: false);
            if (serializer.IsReader)
            {
                this.capability = Capability.GetById(id!);
            }
            serializer.SerializeValue(ref value);
        }
    }

    [Serializable]
    public class AttributeIntPair: INetworkSerializable
    {
        public Attribute attribute;
        public int value;
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Same scheme as CapabilityIntPair: the id, resolved through Attribute.GetById on
            // read, then the value.
            var id = serializer.IsWriter ? attribute.Id : null;
            serializer.SerializeValue(ref id, oneByteChars: false);
            if (serializer.IsReader)
            {
                this.attribute = Attribute.GetById(id!);
            }
            serializer.SerializeValue(ref value);
        }
    }

    /// <summary>
    /// Staging lists used only during NetworkSerialize; OnBeforeSerialize and the read path clear
    /// and refill them.
    /// </summary>
    [SerializeField] private List<AttributeIntPair> _attributesList = new();
    [SerializeField] private List<CapabilityIntPair> _capabilitiesList = new();

    /// <summary>
    /// Apply adjustments to an incoming SkillSet. Mostly used to handle out of range attribute values.
    /// </summary>
    public static SkillSet ProcessModifiers(SkillSet newSkills, SkillSet oldSkills)
    {
        // Scans every type in the executing assembly, on each call, for public methods carrying
        // SkillSetModifier. They are invoked with a null target, so each has to be static and take
        // (newSkills, oldSkills).
        var methods = Assembly.GetExecutingAssembly().GetTypes().SelectMany(t=>t.GetMethods()).Where(m=>
            m.GetCustomAttributes(typeof(SkillSetModifier), false).Length > 0);
        foreach (var method in methods)
        {
            var newSkillsObject = method.Invoke(null, new object[] {newSkills, oldSkills});
            // A return value that is not a SkillSet is ignored and the previous set is kept. Each
            // modifier receives the previous modifier's output, in reflection order.
            if (newSkillsObject is SkillSet newSkillSet)
            {
                newSkills = newSkillSet;
            }
        }

        return newSkills;
    }

    /// <summary>
    /// Attributes and Capabilities are singletons that lose their reference integrity after being serialized.
    /// This function looks up the singletons by their IDs after serialization.
    /// </summary>
    public SkillSet FixDeserialization()
    {
        SkillSet clone = Clone();
        Dictionary<Attribute, int> updatedAttributes = new Dictionary<Attribute, int>();
        foreach (var attribute in clone._attributes.Keys) 
        {
            Plugin.Logger.LogInfo($"Fixing attribute {attribute.Id} {attribute}");
            // Rebuilds each key from its id. If two keys resolve to the same instance, the later
            // value overwrites the earlier one.
            updatedAttributes[Attribute.GetById(attribute.Id)] = clone._attributes[attribute];
        }
        Dictionary<Capability, int> updatedCapabilities = new Dictionary<Capability, int>();
        foreach (var capability in clone._capabilities.Keys)
        {
            Plugin.Logger.LogInfo($"Fixing capability {capability.Id} {capability}");
            updatedCapabilities[Capability.GetById(capability.Id)] = clone._capabilities[capability];
        }
        clone._attributes = updatedAttributes;
        clone._capabilities = updatedCapabilities;
        return clone;
    }

    /// <summary>
    /// This little hell serializes the current data of this SkillSet to a list of key-value pairs and then
    /// deserializes that list back into two dictionaries to send over the wire. Silly but effective.
    /// </summary>
    /// <remarks>
    /// Deserialization takes longer than initial serialization on send because of the hydration.
    /// </remarks>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
		// One method serves both directions. The writer first fills the lists from the
		// dictionaries, while the reader empties them so earlier data does not mix with what is
		// read.
		if (serializer.IsWriter)
		{
			OnBeforeSerialize();
		}
        else
        {
            _attributesList.Clear();
            _capabilitiesList.Clear();
        }
		int attributeCount = _attributesList.Count;
		// The count goes first so the reader knows how many pairs follow. The attribute block has
		// to stay before the capability block on both sides.
		serializer.SerializeValue(ref attributeCount);
	    for (var i = 0; i < attributeCount; ++i)
	    {
			// The reader passes null and receives a freshly read pair, whose NetworkSerialize
			// resolves the key from its id.
			var pair = serializer.IsWriter ? _attributesList[i] : null;
			serializer.SerializeNetworkSerializable(ref pair);
            if (serializer.IsReader)
            {
                _attributesList.Add(pair!);
            }
		}
        int capabilityCount = _capabilitiesList.Count;
        serializer.SerializeValue(ref capabilityCount);
        for (var i = 0; i < capabilityCount; ++i) {
            var pair = serializer.IsWriter ? _capabilitiesList[i] : null;
            serializer.SerializeNetworkSerializable(ref pair);
            if (serializer.IsReader)
            {
                _capabilitiesList.Add(pair!);
            }
        }


		// Only the reading side rebuilds the dictionaries from the received lists.
		if (!serializer.IsWriter)
		{
			OnAfterDeserialize();
		}
	}
    private void OnBeforeSerialize()
    {
        _attributesList.Clear();
        foreach (var kvp in _attributes)
        {
            _attributesList.Add(new AttributeIntPair
            {
                attribute = kvp.Key,
                value = kvp.Value,
            });
        }
        _capabilitiesList.Clear();
        foreach (var kvp in _capabilities)
        {
            _capabilitiesList.Add(new CapabilityIntPair
            {
                capability = kvp.Key,
                value = kvp.Value,
            });
        }
    }
    private void OnAfterDeserialize()
    {
        // Replaces both dictionaries outright. A key repeated in the list keeps its last value.
        _attributes = new Dictionary<Attribute, int>();
        foreach (var pair in _attributesList)
        {
            _attributes[pair.attribute] = pair.value;
        }
        _capabilities = new Dictionary<Capability, int>();
        foreach (var pair in _capabilitiesList)
        {
            _capabilities[pair.capability] = pair.value;
        }
    }


}
