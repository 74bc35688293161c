using Ralnovia.Core.Dictation;
using Ralnovia.Core.Settings;

namespace Ralnovia.Core.Keys;

/// <summary>
/// One slot's resolved key. Exactly one of <see cref="Combo"/> / <see cref="Single"/> is set;
/// both null means the slot is unassigned and is not registered (a defensive case — defaults
/// never leave a slot None).
/// </summary>
public sealed record SlotBinding(
    RecordSlot Slot,
    RecordPress Press,
    KeyCombo? Combo,
    SingleKey? Single);

/// <summary>
/// A slot whose key could not be registered from its natural spec — its specified key failed
/// to parse AND its own default could not register (lost outright, <see cref="LostTo"/> null),
/// or another slot already owns it (<see cref="LostTo"/> set). Sticky: the key stays displayed
/// but the slot is inert this launch, so a weird default cannot be displaced by a neighbour.
/// </summary>
public sealed record ShadowedSlot(RecordSlot Slot, string Spec, RecordSlot? LostTo);

/// <summary>
/// Resolves persisted settings into the four slot bindings to register. Four slots that fail
/// to register their own default (or collide with another slot) must not take the whole
/// dictation hotkey set down. Pure logic — the live registration half lives in
/// <see cref="DictationHotKeys"/>.
/// </summary>
public static class KeyBindingPlan
{
    public static (IReadOnlyList<SlotBinding> Bindings, IReadOnlyList<ShadowedSlot> Shadowed)
        Resolve(AppSettings settings)
    {
        var bindings = new List<SlotBinding>();
        var shadowed = new List<ShadowedSlot>();

        // Slots are visited in ascending enum value order, and an earlier slot always keeps a
        // contested key. Reordering the enum changes which slot wins.
        foreach (var slot in Enum.GetValues<RecordSlot>())
        {
            // Resolved via the combined trigger key — single-key specs ("f5") parse as
            // SingleKey, combos as KeyCombo; the persisted keys are unchanged.
            var spec = settings.TriggerOf(slot);
            // An unassigned slot is neither bound nor shadowed, so it produces no entry in either
            // list.
            if (KeySpec.IsNone(spec))
            {
                continue;
            }

            var press = settings.PressOf(slot);
            // Single-key parsing runs first and the combo parse runs only when it fails, so at
            // most one of the two is set.
            var single = SingleKeys.Parse(spec);
            var combo = single is null ? KeySpec.Parse(spec) : null;

            if (single is null && combo is null)
            {
                // Specified key unusable: fall back to the default before giving up, so the
                // slot keeps a working key whenever one exists. The default's own eligibility
                // against earlier slots is checked below like any other candidate.
                var defaultSpec = AppSettings.DefaultTriggerOf(slot);
                // The default is tried only as a combo, so single stays null on this path. A None
                // default leaves combo null as well.
                combo = KeySpec.IsNone(defaultSpec) ? null : KeySpec.Parse(defaultSpec);
                if (combo is null)
                {
                    // The shadow entry keeps the unusable spec rather than the default, and a null
                    // LostTo marks the slot as lost outright.
                    shadowed.Add(new ShadowedSlot(slot, spec, null));
                    continue;
                }
            }

            // Only slots already bound are checked. A shadowed slot holds no key and cannot block
            // a later one.
            var owner = bindings.FirstOrDefault(b =>
            {
                // Only same-kind keys collide: combos with equal combos, single keys with
                // overlapping single keys of the same press.
                if (combo is not null && b.Combo == combo)
                {
                    return true;
                }

                // The same single key under different presses is not a collision, so both slots
                // bind.
                return single is not null && b.Single is not null &&
                       SingleKeys.Overlap(b.Single.Value, single.Value) && b.Press == press;
            });

            if (owner is not null)
            {
                // Losing the race, the slot loses too — the UI shows why instead of two slots
                // silently answering to one key.
                shadowed.Add(new ShadowedSlot(slot, spec, owner.Slot));
                continue;
            }

            // Combo and single are never both set here. At least one is non-null, because every
            // failure path above continues.
            bindings.Add(new SlotBinding(slot, press, combo, single));
        }

        return (bindings, shadowed);
    }

    /// <summary>
    /// The shaping a slot runs. The two voice slots are one dictation flow: their shaping is
    /// the Finish pick (Fast by default, Format optional) — sticky each launch, like other
    /// settings, and independent of the format hotkey's last-used shape.
    /// </summary>
    public static DictationMode ModeOf(RecordSlot slot, DictationFinish finish) => slot switch
    {
        RecordSlot.VoiceHold or RecordSlot.VoiceHandsfree =>
            finish == DictationFinish.Format ? DictationMode.Format : DictationMode.Fast,
        RecordSlot.Translate => DictationMode.Translate,
        RecordSlot.VoicePlain => DictationMode.Fast,
        _ => DictationMode.Format,
    };
}
