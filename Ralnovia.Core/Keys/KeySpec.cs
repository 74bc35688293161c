using System.Globalization;

namespace Ralnovia.Core.Keys;

/// <summary>A normal-key binding: a virtual-key code plus the modifiers that must be
/// held with it.</summary>
public readonly record struct KeyCombo(int VirtualKey, KeyModifiers Modifiers);

/// <summary>
/// Parses, formats and displays key binding specs such as "ctrl+shift+k"; every spec is trimmed and
/// lowercased first.
/// </summary>
public static class KeySpec
{
    /// <summary>The user-facing "no binding" value. <see cref="Parse"/> rejects it.</summary>
    public const string None = "none";

    /// <summary>
    /// The key names accepted in a spec, lowercased, mapped to virtual-key codes.
    /// `space` is deliberately NOT a modifier name: it is the spacebar.
    /// </summary>
    private static readonly Dictionary<string, int> VirtualKeys = BuildTable();

    private static Dictionary<string, int> BuildTable()
    {
        var table = new Dictionary<string, int>(StringComparer.Ordinal);
        // Letters map to their upper-case character code and digits to their own code: 'a' gives
        // 0x41, '5' gives 0x35.
        for (var c = 'a'; c <= 'z'; c++) table[c.ToString()] = char.ToUpperInvariant(c);
        for (var c = '0'; c <= '9'; c++) table[c.ToString()] = c;
        // f1 gives 0x70 and f24 gives 0x87.
        for (var i = 1; i <= 24; i++) table["f" + i.ToString(CultureInfo.InvariantCulture)] = 0x70 + i - 1;
        // Several names share one code. Format returns whichever name for a code it meets first,
        // so an alias may not come back as the name that was parsed.
        Alias(0x0D, "return", "enter");
        Alias(0x09, "tab");
        Alias(0x20, "space");
        Alias(0x08, "delete", "backspace");      // Mac "delete" = backspace key
        Alias(0x1B, "escape", "esc");
        Alias(0x2E, "forwarddelete");
        Alias(0x24, "home");
        Alias(0x23, "end");
        Alias(0x21, "pageup");
        Alias(0x22, "pagedown");
        Alias(0x25, "left");
        Alias(0x27, "right");
        Alias(0x28, "down");
        Alias(0x26, "up");
        Alias(0xBB, "=", "equal");
        Alias(0xBD, "-", "minus");
        Alias(0xDB, "[", "leftbracket");
        Alias(0xDD, "]", "rightbracket");
        Alias(0xDE, "'", "quote");
        Alias(0xBA, ";", "semicolon");
        Alias(0xDC, "\\", "backslash");
        Alias(0xBC, ",", "comma");
        Alias(0xBF, "/", "slash");
        Alias(0xBE, ".", "period");
        Alias(0xC0, "`", "grave");
        return table;

        void Alias(int vk, params string[] names)
        {
            foreach (var name in names) table[name] = vk;
        }
    }

    /// <summary>True for the empty spec and the explicit <see cref="None"/> marker.</summary>
    public static bool IsNone(string spec)
    {
        var normalized = Normalize(spec);
        return normalized.Length == 0 || normalized == None;
    }

    /// <summary>Trims and lowercases a spec.</summary>
    public static string Normalize(string spec) => spec.Trim().ToLowerInvariant();

    /// <summary>
    /// Parses a binding spec: optional modifiers joined by <c>+</c>, then one key
    /// name. A key with no modifier is accepted only when it is a function key
    /// (F1-F24). Returns null on an unknown modifier or key name.
    /// </summary>
    public static KeyCombo? Parse(string spec)
    {
        // Empty segments are dropped, so "ctrl++k" reads as "ctrl+k".
        var parts = Normalize(spec).Split('+')
            .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0) return null;

        var modifiers = KeyModifiers.None;
        // Every part but the last must be a modifier. A repeated modifier is harmless because the
        // flags are OR-ed.
        for (var i = 0; i < parts.Length - 1; i++)
            switch (parts[i])
            {
                case "cmd": case "win": case "command": case "meta": case "super":
                    modifiers |= KeyModifiers.Win; break;
                case "shift": modifiers |= KeyModifiers.Shift; break;
                case "alt": case "opt": case "option": modifiers |= KeyModifiers.Alt; break;
                case "control": case "ctrl": modifiers |= KeyModifiers.Control; break;
                default: return null;
            }

        // A spec ending in a modifier name, such as "ctrl", fails here because modifiers are not
        // in the key table.
        var key = parts[^1];
        if (!VirtualKeys.TryGetValue(key, out var vk)) return null;
        // With no modifier only a function key is accepted.
        if (modifiers == KeyModifiers.None && !IsFunctionKey(key)) return null;
        return new KeyCombo(vk, modifiers);
    }

    /// <summary>
    /// Formats a parsed combo back into canonical spec text - modifiers in
    /// ctrl+alt+shift+win order then the key name - or null when no key
    /// name owns the virtual key. A bare function key (F1-F24) is the one legal
    /// no-modifier case.
    /// </summary>
    public static string? Format(KeyCombo combo)
    {
        string? keyName = null;
        foreach (var pair in VirtualKeys)
            if (pair.Value == combo.VirtualKey) { keyName = pair.Key; break; }
        if (keyName is null) return null;
        // The same rule as Parse, so Format never produces a spec that Parse rejects.
        if (combo.Modifiers == KeyModifiers.None && !IsFunctionKey(keyName)) return null;
        var parts = new List<string>(5);
        if ((combo.Modifiers & KeyModifiers.Control) != 0) parts.Add("ctrl");
        if ((combo.Modifiers & KeyModifiers.Alt) != 0) parts.Add("alt");
        if ((combo.Modifiers & KeyModifiers.Shift) != 0) parts.Add("shift");
        if ((combo.Modifiers & KeyModifiers.Win) != 0) parts.Add("win");
        parts.Add(keyName);
        return string.Join("+", parts);
    }

    /// <summary>The display form of a stored spec - modifiers first (Ctrl, Alt,
    /// Shift, Win) then the display key name ("Ctrl + Space", "Ctrl + F6") -
    /// or null on an unparsable spec.</summary>
    public static string? Display(string spec)
    {
        var combo = Parse(spec);
        if (combo is null) return null;
        var parts = new List<string>(5);
        if ((combo.Value.Modifiers & KeyModifiers.Control) != 0) parts.Add("Ctrl");
        if ((combo.Value.Modifiers & KeyModifiers.Alt) != 0) parts.Add("Alt");
        if ((combo.Value.Modifiers & KeyModifiers.Shift) != 0) parts.Add("Shift");
        if ((combo.Value.Modifiers & KeyModifiers.Win) != 0) parts.Add("Win");
        // Re-split so the key is shown as the user spelled it ("esc" shows as "Esc"). Parse
        // succeeded, so a non-empty part exists.
        var key = Normalize(spec).Split('+').Select(p => p.Trim()).Last(p => p.Length > 0);
        parts.Add(KeyName(key));
        return string.Join(" + ", parts);
    }

    /// <summary>One stored key name as displayed: named keys capitalized,
    /// single characters and function keys upper-cased. Any other name
    /// passes through unchanged.</summary>
    private static string KeyName(string token) => token switch
    {
        "return" or "enter" => "Enter", "escape" or "esc" => "Esc",
        "delete" or "backspace" => "Backspace", "forwarddelete" => "Delete",
        "pageup" => "Page Up", "pagedown" => "Page Down",
        "space" or "tab" or "home" or "end" or "left" or "right" or "up" or "down"
            => char.ToUpperInvariant(token[0]) + token[1..],
        _ when token.Length == 1 || IsFunctionKey(token) => token.ToUpperInvariant(),
        _ => token,
    };

    /// <summary>
    /// NumberStyles.None rejects signs and spaces. Any digits pass, so the key table alone limits
    /// the range to F1-F24.
    /// </summary>
    private static bool IsFunctionKey(string token) =>
        token.Length >= 2 && token[0] == 'f'
        && int.TryParse(token[1..], NumberStyles.None, CultureInfo.InvariantCulture, out _);
}
