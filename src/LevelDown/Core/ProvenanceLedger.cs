/*
 * Keeps a list of provenance entries, each a signed amount credited to one attribute or capability
 * id from a given kind of source at a given level. Every Record or RecordDiff returns a new ledger
 * and leaves the current one as it was. Entries for the same slot merge into one net amount and
 * vanish at zero. Encode and Decode turn the ledger into a versioned string and back, and the
 * breakdown methods compare recorded amounts against a saved total to report what has no recorded
 * source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LevelDown.Core;

/// <summary>
/// Immutable save-scoped record of where skill-tree improvements came from without changing SkillSet.
/// </summary>
public sealed class ProvenanceLedger
{
    /// <summary>
    /// Shared starting point; Decode returns it for null, empty or wrong-version input.
    /// </summary>
    public static readonly ProvenanceLedger Empty = new(Array.Empty<ProvenanceEntry>());
    /// <summary>
    /// Written as the first field by Encode; Decode rejects any string whose first field differs.
    /// </summary>
    private const string Version = "1";

    public IReadOnlyList<ProvenanceEntry> Entries { get; }

    private ProvenanceLedger(IReadOnlyList<ProvenanceEntry> entries)
    {
        Entries = entries;
    }

    public ProvenanceLedger Record(ProvenanceEntry entry)
    {
        // Zero amounts and entries with no target are dropped, so they never create or change a
        // slot.
        if (entry.Amount == 0 || string.IsNullOrEmpty(entry.Target))
            return this;
        List<ProvenanceEntry> updated = Entries.ToList();
        // SameSlot decides which existing entry merges with the new one; at most one is found.
        int index = updated.FindIndex(existing => existing.SameSlot(entry));
        if (index < 0)
        {
            updated.Add(entry);
        }
        else
        {
            // Overflow throws OverflowException instead of wrapping. Example: an existing +2 with
            // an incoming -2 gives 0, and the slot is removed.
            int amount = checked(updated[index].Amount + entry.Amount);
            if (amount == 0)
                updated.RemoveAt(index);
            else
                updated[index] = new ProvenanceEntry(
                    entry.Kind,
                    entry.Level,
                    entry.IsAttribute,
                    entry.Target,
                    amount,
                    entry.Source);
        }
        // Entries was copied with ToList, so the old ledger's list is never modified.
        return new ProvenanceLedger(updated);
    }

    /// <summary>
    /// Records every net SkillSet delta between before and after.
    /// </summary>
    public ProvenanceLedger RecordDiff(ProvenanceKind kind, int level, bool attributes,
        IReadOnlyDictionary<string, int> before, IReadOnlyDictionary<string, int> after,
        string source = "")
    {
        ProvenanceLedger updated = this;
        // Sorting the union of ids ordinally makes the output order independent of dictionary
        // order. Example: before {a:1} and after {a:3, b:1} record a +2 and b +1; unchanged ids
        // give delta 0, which Record ignores.
        foreach (string id in before.Keys.Union(after.Keys).OrderBy(id => id, StringComparer.Ordinal))
        {
            int delta = after.GetValueOrDefault(id) - before.GetValueOrDefault(id);
            updated = updated.Record(new ProvenanceEntry(kind, level, attributes, id, delta, source));
        }
        return updated;
    }

    public string Encode()
    {
        // Format is "1;kind,level,A|C,target,amount,source" with one ';'-separated record per
        // entry, kind written as its integer value and numbers in invariant culture.
        StringBuilder builder = new(Version);
        foreach (ProvenanceEntry entry in Entries)
            builder.Append(';')
                .Append((int)entry.Kind).Append(',')
                .Append(entry.Level.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.IsAttribute ? 'A' : 'C').Append(',')
                .Append(entry.Target).Append(',')
                .Append(entry.Amount.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(entry.Source);
        return builder.ToString();
    }

    /// <summary>
    /// Decodes valid records and skips invalid ones.
    /// </summary>
    public static ProvenanceLedger Decode(string? encoded)
    {
        if (string.IsNullOrEmpty(encoded))
            return Empty;
        string[] fields = encoded.Split(';');
        if (fields[0] != Version)
            return Empty;
        ProvenanceLedger ledger = Empty;
        // Records pass through Record again, so repeated slots in the string merge and zero
        // amounts are dropped.
        foreach (string field in fields.Skip(1))
        {
            string[] parts = field.Split(',');
            // Any record without exactly six parts, with an undefined kind, with non-numeric level
            // or amount, or with a flag other than A or C is skipped rather than failing the whole
            // decode.
            if (parts.Length != 6
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rawKind)
                || !Enum.IsDefined(typeof(ProvenanceKind), rawKind)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level)
                || (parts[2] != "A" && parts[2] != "C")
                || !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount))
                continue;
            ledger = ledger.Record(new ProvenanceEntry(
                (ProvenanceKind)rawKind,
                level,
                parts[2] == "A",
                parts[3],
                amount,
                parts[5]));
        }
        return ledger;
    }

    /// <summary>
    /// Works only on attribute entries for this id. LevelUp amounts are netted, including negative
    /// ones, while the level list takes only positive LevelUp entries, sorted.
    /// </summary>
    public AttributeAttribution AttributeBreakdown(string attributeId, int savedTotal)
    {
        var entries = Entries.Where(entry => entry.IsAttribute && entry.Target == attributeId).ToArray();
        int levelUps = entries.Where(entry => entry.Kind == ProvenanceKind.LevelUp).Sum(entry => entry.Amount);
        int[] levels = entries.Where(entry => entry.Kind == ProvenanceKind.LevelUp && entry.Amount > 0)
            .Select(entry => entry.Level).OrderBy(level => level).ToArray();
        int pica = entries.Where(entry => entry.Kind == ProvenanceKind.Pica).Sum(entry => entry.Amount);
        int multiplier = entries.Where(entry => entry.Kind == ProvenanceKind.Multiplier).Sum(entry => entry.Amount);
        int other = entries.Where(entry => entry.Kind != ProvenanceKind.LevelUp
                && entry.Kind != ProvenanceKind.Pica && entry.Kind != ProvenanceKind.Multiplier)
            .Sum(entry => entry.Amount);
        // Example: savedTotal 5 with level-ups 2 and pica 1 gives unattributed 2. A negative gap
        // is clamped to 0.
        int recorded = levelUps + pica + multiplier + other;
        // Pre-ledger saves have no entries. Zero is unknown history, not deliberate old creation.
        return new AttributeAttribution(levelUps, levels, pica, multiplier + other,
            Math.Max(0, savedTotal - recorded));
    }

    /// <summary>
    /// Direct credit counts only positive Choice or Granted capability entries, ordered by level.
    /// fromAttributes is supplied by the caller. Example: savedTotal 3, one Choice entry of 1, and
    /// fromAttributes 1 give unattributed 1.
    /// </summary>
    public CapabilityAttribution CapabilityBreakdown(string capabilityId, int savedTotal, int fromAttributes)
    {
        var entries = Entries.Where(entry => !entry.IsAttribute && entry.Target == capabilityId && entry.Amount > 0
            && (entry.Kind == ProvenanceKind.Choice || entry.Kind == ProvenanceKind.Granted))
            .OrderBy(entry => entry.Level).ToArray();
        int recorded = entries.Sum(entry => entry.Amount) + fromAttributes;
        return new CapabilityAttribution(entries, fromAttributes, Math.Max(0, savedTotal - recorded));
    }
}

/// <summary>
/// Result of AttributeBreakdown; the Multiplier property also contains amounts of other
/// non-LevelUp, non-Pica kinds.
/// </summary>
public sealed class AttributeAttribution
{
    public int LevelUps { get; }
    /// <summary>
    /// Only the levels of positive LevelUp entries, ascending; it can be shorter than LevelUps
    /// implies when several level-ups share an entry.
    /// </summary>
    public IReadOnlyList<int> LevelUpLevels { get; }
    public int Pica { get; }
    public int Multiplier { get; }
    /// <summary>Credited state with no recorded source. Exact for new saves; unknown for pre-ledger saves.</summary>
    public int Unattributed { get; }

    public AttributeAttribution(int levelUps, IReadOnlyList<int> levelUpLevels,
        int pica, int multiplier, int unattributed)
    {
        LevelUps = levelUps;
        LevelUpLevels = levelUpLevels;
        Pica = pica;
        Multiplier = multiplier;
        Unattributed = unattributed;
    }
}

/// <summary>
/// Result of CapabilityBreakdown, holding the direct entries themselves rather than a summed count.
/// </summary>
public sealed class CapabilityAttribution
{
    public IReadOnlyList<ProvenanceEntry> Direct { get; }
    /// <summary>Integrated capability counts at unlocked attribute levels.</summary>
    public int FromAttributes { get; }
    public int Unattributed { get; }

    public CapabilityAttribution(IReadOnlyList<ProvenanceEntry> direct, int fromAttributes, int unattributed)
    {
        Direct = direct;
        FromAttributes = fromAttributes;
        Unattributed = unattributed;
    }
}
