using Ralnovia.Core.Keys;
using Ralnovia.Core.Settings;

namespace Ralnovia.Tests;

/// <summary>
/// Parsing, formatting and display of key combos, how the settings resolve to slot bindings, and
/// when Enter and Esc are taken while recording.
/// </summary>
public class KeyRulesTests
{
    /// <summary>
    /// A virtual key of 0 in these rows means Parse yields null. A letter with no modifier, an
    /// unknown modifier, an unknown key name, "none" and the empty string all parse to null. A
    /// function key such as f13 is accepted with no modifier.
    /// </summary>
    [Theory]
    [InlineData("ctrl+alt+z", 0x5A, KeyModifiers.Control | KeyModifiers.Alt)]
    [InlineData(" Shift + CTRL + F5 ", 0x74, KeyModifiers.Control | KeyModifiers.Shift)]
    [InlineData("win+space", 0x20, KeyModifiers.Win)]
    [InlineData("option+,", 0xBC, KeyModifiers.Alt)]
    [InlineData("f13", 0x7C, KeyModifiers.None)]
    [InlineData("z", 0, KeyModifiers.None)]
    [InlineData("hyper+z", 0, KeyModifiers.None)]
    [InlineData("ctrl+nokey", 0, KeyModifiers.None)]
    [InlineData("none", 0, KeyModifiers.None)]
    [InlineData("", 0, KeyModifiers.None)]
    public void KeySpecParses(string spec, int virtualKey, KeyModifiers modifiers)
    {
        var combo = KeySpec.Parse(spec);
        // Building the expected value from virtualKey == 0 keeps the null rows and the combo rows
        // in one theory.
        Assert.Equal(virtualKey == 0 ? null : new KeyCombo(virtualKey, modifiers), combo);
        // What parses formats back in canonical order and parses again to the same key.
        if (combo is not null) Assert.Equal(combo, KeySpec.Parse(KeySpec.Format(combo.Value)!));
    }

    [Fact]
    public void KeySpecFormsAndNone()
    {
        // Format always writes the modifiers in the order ctrl, alt, shift, win, whatever order
        // they were typed in.
        Assert.Equal("ctrl+alt+shift+win+pagedown", KeySpec.Format(KeySpec.Parse("win+shift+alt+ctrl+pagedown")!.Value));
        // A letter without a modifier has no text form, which matches Parse refusing "z".
        Assert.Null(KeySpec.Format(new KeyCombo(0x41, KeyModifiers.None)));
        // Display is the readable form: names are capitalised, "pageup" becomes "Page Up", and the
        // parts are joined with " + " in the canonical order.
        Assert.Equal("Ctrl + Alt + Page Up", KeySpec.Display("alt+ctrl+pageup"));
        // IsNone ignores case and surrounding spaces, and text that is only whitespace counts as
        // none.
        Assert.True(KeySpec.IsNone(" None ") && KeySpec.IsNone(" ") && !KeySpec.IsNone("f5"));
    }

    /// <summary>
    /// Settings are built from the given key/value pairs written into a store. Each call gets a
    /// fresh file name, so tests running in parallel never share settings. The file is removed
    /// before the settings are used.
    /// </summary>
    private static AppSettings Settings(params (string Key, string Value)[] values)
    {
        var path = Path.Combine(Path.GetTempPath(), "ralnovia-keys-" + Guid.NewGuid().ToString("N") + ".json");
        var store = new SettingsStore(path);
        foreach (var (key, value) in values) store.Write(key, value, "");
        File.Delete(path);
        return new AppSettings(store);
    }

    [Fact]
    public void ResolveRegistersDefaults()
    {
        // With nothing set, only the three toggle slots get their default combos. The hold and
        // plain slots stay unbound.
        var (bindings, shadowed) = KeyBindingPlan.Resolve(Settings());
        Assert.Equal(
            [
                new SlotBinding(RecordSlot.VoiceHandsfree, RecordPress.Toggle, KeySpec.Parse("ctrl+alt+z"), null),
                new SlotBinding(RecordSlot.Translate, RecordPress.Toggle, KeySpec.Parse("ctrl+alt+t"), null),
                new SlotBinding(RecordSlot.VoiceFormat, RecordPress.Toggle, KeySpec.Parse("ctrl+alt+x"), null),
            ],
            bindings);
        Assert.Empty(shadowed);
    }

    [Fact]
    public void ResolveShadowsCollisionsAndFallsBack()
    {
        // Bindings come out in slot order and an earlier slot keeps a contested key. Here
        // VoicePlain's "double_shift" takes Shift, so VoiceFormat's "left_shift" is shadowed by
        // VoicePlain. "control" and "right_ctrl" bind single keys, not combos.
        var (bindings, shadowed) = KeyBindingPlan.Resolve(Settings(
            ("voice_key_hold", "control"),
            ("voice_key_handsfree", "right_ctrl"),
            ("record_key_translate", "ctrl+bogus"),
            ("voice_plain_key", "double_shift"),
            ("voice_format_key", "left_shift")));
        // A hold and a toggle may share a key; an unreadable combo falls back to its default.
        Assert.Equal(
            [
                new SlotBinding(RecordSlot.VoiceHold, RecordPress.Hold, null, SingleKey.Control),
                new SlotBinding(RecordSlot.VoiceHandsfree, RecordPress.Toggle, null, SingleKey.RightCtrl),
                new SlotBinding(RecordSlot.Translate, RecordPress.Toggle, KeySpec.Parse("ctrl+alt+t"), null),
                new SlotBinding(RecordSlot.VoicePlain, RecordPress.Toggle, null, SingleKey.Shift),
            ],
            bindings);
        // A shadowed slot keeps the raw setting text and names the slot that won the key.
        Assert.Equal([new ShadowedSlot(RecordSlot.VoiceFormat, "left_shift", RecordSlot.VoicePlain)], shadowed);

        (bindings, shadowed) = KeyBindingPlan.Resolve(Settings(
            ("voice_plain_key", "ctrl+alt+z"), ("voice_format_key", "bogus"), ("record_key_translate", "ctrl+alt+x")));
        // VoicePlain collides with the VoiceHandsfree default. VoiceFormat's "bogus" falls back to
        // its default ctrl+alt+x, which Translate now holds. A fallback can itself be shadowed,
        // and the report still shows "bogus".
        Assert.Equal([RecordSlot.VoiceHandsfree, RecordSlot.Translate], bindings.Select(b => b.Slot));
        Assert.Equal(
            [
                new ShadowedSlot(RecordSlot.VoicePlain, "ctrl+alt+z", RecordSlot.VoiceHandsfree),
                new ShadowedSlot(RecordSlot.VoiceFormat, "bogus", RecordSlot.Translate),
            ],
            shadowed);
    }

    [Fact]
    public void InterceptorCommitsAndCancelsOnlyWhileRecording()
    {
        // The second argument of Handle is the key-down flag, false for the matching key up.
        const int enter = RecordingKeyInterceptor.VkReturn, esc = RecordingKeyInterceptor.VkEscape;
        var interceptor = new RecordingKeyInterceptor();
        var pass = new InterceptDecision(false, RecordingKeyAction.None);
        var swallow = new InterceptDecision(true, RecordingKeyAction.None);
        // When no recording is running, Enter passes both down and up.
        Assert.Equal(pass, interceptor.Handle(enter, true, false, false));
        Assert.Equal(pass, interceptor.Handle(enter, false, false, false));

        interceptor.RecordingBegan();
        // While recording, these keys still pass: other keys, keys this program injected, Esc with
        // another modifier held, and anything while the program's own UI is active.
        Assert.Equal(pass, interceptor.Handle(0x41, true, false, false));
        Assert.Equal(pass, interceptor.Handle(enter, true, injectedByUs: true, false));
        Assert.Equal(pass, interceptor.Handle(esc, true, false, foreignModifierDown: true));
        interceptor.SetOwnUiActive(true);
        Assert.Equal(pass, interceptor.Handle(enter, true, false, false));
        interceptor.SetOwnUiActive(false);

        // The first Enter down commits and is swallowed.
        Assert.Equal(new InterceptDecision(true, RecordingKeyAction.Commit), interceptor.Handle(enter, true, false, false));
        // Auto-repeat and a second key are swallowed without asking again.
        Assert.Equal(swallow, interceptor.Handle(enter, true, false, false));
        Assert.Equal(swallow, interceptor.Handle(esc, true, false, false));
        // Ending the recording does not clear the owed ups. The interceptor still owes the ups of
        // the two keys it swallowed.
        interceptor.RecordingEnded();
        Assert.True(interceptor.OwesKeyUp);
        // The swallowed keys' ups stay swallowed after the recording ended.
        Assert.Equal(swallow, interceptor.Handle(enter, false, false, false));
        Assert.Equal(swallow, interceptor.Handle(esc, false, false, false));
        // Once both ups have been swallowed nothing is owed, and Esc passes again in both
        // directions.
        Assert.False(interceptor.OwesKeyUp);
        Assert.Equal(pass, interceptor.Handle(esc, true, false, false));
        Assert.Equal(pass, interceptor.Handle(esc, false, false, false));

        interceptor.RecordingBegan();
        // Esc cancels by default.
        Assert.Equal(new InterceptDecision(true, RecordingKeyAction.Cancel), interceptor.Handle(esc, true, false, false));
        // With commit on Enter turned off, Enter passes even while recording.
        interceptor.Configure(enterCommit: false, escCancel: true);
        interceptor.RecordingBegan();
        Assert.Equal(pass, interceptor.Handle(enter, true, false, false));
    }
}
