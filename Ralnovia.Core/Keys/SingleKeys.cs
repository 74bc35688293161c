namespace Ralnovia.Core.Keys;

/// <summary>
/// The single-modifier binding model. A binding names the modifier a tap
/// recognizer watches. The neutral ids <c>control</c> / <c>option</c> /
/// <c>shift</c> watch both sides; the <c>left_</c> / <c>right_</c> ids pin
/// one side.
/// </summary>
public static class SingleKeys
{
    // Neutral ids, then side-pinned ids.
    private static readonly (string Id, SingleKey Key, ModifierKey[] Physical)[] Table =
    {
        ("control", SingleKey.Control, new[] { ModifierKey.LeftCtrl, ModifierKey.RightCtrl }),
        ("option", SingleKey.Alt, new[] { ModifierKey.LeftAlt, ModifierKey.RightAlt }),
        ("shift", SingleKey.Shift, new[] { ModifierKey.LeftShift, ModifierKey.RightShift }),
        ("right_ctrl", SingleKey.RightCtrl, new[] { ModifierKey.RightCtrl }),
        ("left_ctrl", SingleKey.LeftCtrl, new[] { ModifierKey.LeftCtrl }),
        ("right_shift", SingleKey.RightShift, new[] { ModifierKey.RightShift }),
        ("left_shift", SingleKey.LeftShift, new[] { ModifierKey.LeftShift }),
        ("right_alt", SingleKey.RightAlt, new[] { ModifierKey.RightAlt }),
    };

    // Alternative spellings accepted for the ids above.
    private static readonly (string Alias, string Id)[] Aliases =
    {
        ("alt", "option"), ("ctrl", "control"), ("double_control", "control"),
        ("double_option", "option"), ("double_shift", "shift"),
    };

    /// <summary>
    /// Table order, for settings UI listing. Lives beside the mapping so the
    /// UI never hard-codes a parallel id list that could drift out of sync.
    /// </summary>
    public static IReadOnlyList<string> RecommendedOrder { get; } =
        Table.Select(entry => entry.Id).ToArray();

    /// <summary>Resolves a configured spec to a single key, or null for blank/unparsable.</summary>
    /// <param name="spec">Settings text, normalized on the way in.</param>
    /// <returns>The matching key, or null.</returns>
    public static SingleKey? Parse(string spec)
    {
        // Aliases and table ids are compared against the normalized text, not the raw spec.
        var id = KeySpec.Normalize(spec);
        foreach (var (alias, canonical) in Aliases)
            if (alias == id)
            {
                // An alias is replaced once and never re-looked-up, so every alias must point
                // straight at an id in Table.
                id = canonical;
                break;
            }

        // A normalized id matching no row, including blank input, yields null.
        foreach (var (name, key, _) in Table)
            if (name == id) return key;
        return null;
    }

    /// <summary>The spec id of a binding.</summary>
    public static string IdOf(SingleKey key)
    {
        // Each key has one row in Table, so the first match is its only id.
        foreach (var (id, owned, _) in Table)
            if (owned == key) return id;
        // Unreachable for a defined enum value.
        throw new ArgumentOutOfRangeException(nameof(key));
    }

    /// <summary>True when the physical modifier is one this binding watches.</summary>
    /// <param name="key">The configured binding.</param>
    /// <param name="physical">A feed event's physical modifier.</param>
    /// <returns>Membership test for settings and conflict warnings.</returns>
    public static bool Matches(SingleKey key, ModifierKey physical)
    {
        // A key with no row in Table watches no side and yields false.
        foreach (var (_, owned, members) in Table)
            if (owned == key) return Array.IndexOf(members, physical) >= 0;
        return false;
    }

    /// <summary>
    /// True when two bindings could both fire on one physical tap.
    /// </summary>
    /// <param name="a">First binding.</param>
    /// <param name="b">Second binding.</param>
    /// <returns>True when some physical side satisfies both bindings.</returns>
    public static bool Overlap(SingleKey a, SingleKey b)
    {
        // Every physical side is tried against both bindings. For example, control and right_ctrl
        // overlap on RightCtrl, while left_ctrl and right_ctrl share no side and do not overlap.
        foreach (var side in Enum.GetValues<ModifierKey>())
            if (Matches(a, side) && Matches(b, side)) return true;
        return false;
    }
}
