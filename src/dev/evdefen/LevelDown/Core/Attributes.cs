/*
 * Marks methods with attributes, two of which take a capability name and resolve it by reflection
 * to the matching static field of Capability. Resolution happens when the attribute is
 * constructed, so the stored Capability is the field's value rather than the string.
 */
using BepInEx;
using LevelDown.Core;
using System;
using UnityEngine;
using BepInEx.Configuration;

namespace dev.evdefen.LevelDown.Core;

/// <summary>
/// Capability Transformer Attribute
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
class CapabilityTransformer : System.Attribute
{
    public Capability Capability { 
        get; 
    }

    public CapabilityTransformer(string capability)
    {
        // An unknown name makes GetField return null, so reading the attribute then throws.
        Capability = (Capability)typeof(Capability).GetField(capability).GetValue(null);
    }
}

/// <summary>
/// SkillSetModifier Attribute
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
class SkillSetModifier : System.Attribute
{
    public SkillSetModifier()
    {
    }
}

/// <summary>
/// Capability Change Attribute
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
class OnCapabilityChange : System.Attribute
{
    public Capability Capability {
        get;
    }

    public OnCapabilityChange(string capability)
    {
        Capability = (Capability)typeof(Capability).GetField(capability).GetValue(null);
    }
}
