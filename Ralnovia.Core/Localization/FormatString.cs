using System.Globalization;
using System.Text;

namespace Ralnovia.Core.Localization;

/// <summary>Resource format syntax: `%@`/`%d`/`%i`/`%u`, `%%`, positional `%N$`, `l` length
/// modifiers, and `%#@name@` plural forms. Conversion characters outside that set are copied
/// verbatim; integers receive language-aware grouping. Variant forms are rendered as
/// sub-templates with the same conventions.</summary>
public static class FormatString
{
    /// <param name="variables">plural variable name → its alternative forms, keyed by CLDR
    /// category; the integer argument in the variable's slot selects among them.</param>
    public static string Format(
        string format, IReadOnlyList<object?> arguments, string language,
        IReadOnlyDictionary<string, Dictionary<string, string>>? variables)
    {
        // The extra 16 characters leave a little room for arguments that render longer than their
        // conversions.
        var output = new StringBuilder(format.Length + 16);
        var next = 0;
        var index = 0;
        while (index < format.Length)
        {
            var character = format[index];
            if (character != '%') { output.Append(character); index++; continue; }
            // `%%` is tested before the position scan, so it always becomes a single literal `%`
            // and uses no argument.
            if (index + 1 < format.Length && format[index + 1] == '%')
            { output.Append('%'); index += 2; continue; }

            // Optional `%N$` position, shared by plural references and ordinary conversions.
            var scan = index + 1;
            while (scan < format.Length && char.IsDigit(format[scan])) scan++;
            int? position = null;
            // A position needs at least one digit followed by `$`. Otherwise the scan rewinds, so
            // `%5d` has no conversion at `5` and is copied verbatim as `%5d`.
            if (scan < format.Length && scan > index + 1 && format[scan] == '$')
            {
                position = int.Parse(format.AsSpan(index + 1, scan - index - 1), CultureInfo.InvariantCulture);
                scan++;
            }
            else
            {
                scan = index + 1;
            }

            // `%#@name@`: the integer argument in this slot picks the form.
            if (scan + 1 < format.Length && format[scan] == '#' && format[scan + 1] == '@')
            {
                var nameStart = scan + 2;
                var nameEnd = format.IndexOf('@', nameStart);
                // An unterminated `%#@name` copies the rest of the format as it stands and stops
                // formatting.
                if (nameEnd < 0) { output.Append(format, index, format.Length - index); break; }
                var variableName = format[nameStart..nameEnd];
                // Positions are 1-based, so `%2$#@n@` reads arguments[1]. An unnumbered reference
                // takes the next sequential argument.
                var slot = position is { } own ? own - 1 : next++;
                // A missing argument counts as zero, so a `zero` form is chosen when the variable
                // has one.
                var count = slot < arguments.Count ? Convert.ToInt64(arguments[slot], CultureInfo.InvariantCulture) : 0L;
                var chosen = SelectForm(variableName, count, language, variables);
                // The chosen form is formatted recursively with the same variables. FormatVariant
                // decides which arguments it sees.
                output.Append(FormatVariant(chosen, arguments, slot, language, variables));
                index = nameEnd + 1;
                continue;
            }

            // Ordinary `%…` conversion: length modifiers, then the conversion character.
            // A `%` not followed by a valid conversion is copied verbatim.
            while (scan < format.Length && format[scan] == 'l') scan++;

            // A trailing `%`, or `%` followed only by `l`s, is copied verbatim.
            if (scan >= format.Length) { output.Append(format, index, format.Length - index); break; }
            var conversion = format[scan];
            if (conversion is '@' or 'd' or 'i' or 'u')
            {
                var argumentIndex = position is { } p ? p - 1 : next++;
                // A missing argument renders as nothing but still advances the sequential index.
                if (argumentIndex < arguments.Count)
                    output.Append(FormatArgument(arguments[argumentIndex], conversion, language));
                index = scan + 1;
            }
            else
            {
                // An unsupported conversion such as `%s` is copied as written and consumes no
                // argument.
                output.Append(format, index, scan + 1 - index);
                index = scan + 1;
            }
        }

        return output.ToString();
    }

    /// <summary>Integers receive the language's grouping; objects and non-numeric arguments keep
    /// their invariant rendering.</summary>
    private static string FormatArgument(object? argument, char conversion, string language)
    {
        // `%@` always uses the invariant text. A null argument is not IConvertible, so it renders
        // through Convert.ToString as an empty string.
        if (conversion != '@' && argument is IConvertible)
        {
            try
            {
                var value = Convert.ToInt64(argument, CultureInfo.InvariantCulture);
                // For pl and es, 1234 prints as "1234" and 12345 is grouped. For en, 1234 prints
                // as "1,234".
                var grouped = !MinimumGroupingTwo(language) || Math.Abs(value) >= 10_000;
                // An unknown language name throws CultureNotFoundException, which falls back to
                // the invariant text below.
                return value.ToString(grouped ? "N0" : "D", CultureInfo.GetCultureInfo(language));
            }
            catch (Exception exception) when (
                exception is FormatException or InvalidCastException or OverflowException or CultureNotFoundException)
            { return Convert.ToString(argument, CultureInfo.InvariantCulture)!; }
        }
        return Convert.ToString(argument, CultureInfo.InvariantCulture)!;
    }

    /// <summary>Polish and Spanish leave four-digit integers ungrouped.</summary>
    private static bool MinimumGroupingTwo(string language) =>
        language == "pl" || language == "es";

    private static string SelectForm(
        string name, long count, string language,
        IReadOnlyDictionary<string, Dictionary<string, string>>? variables)
    {
        // An undeclared variable selects an empty form, so the reference renders as nothing.
        if (variables is null || !variables.TryGetValue(name, out var forms)) return "";
        // A `zero` form, where present, takes precedence for a count of zero.
        if (count == 0 && forms.TryGetValue("zero", out var zeroForm)) return zeroForm;
        // Lookup order is the language's category, then `other`, then an empty string.
        return forms.TryGetValue(PluralRules.Category(language, count), out var chosen) ? chosen
            : forms.TryGetValue("other", out var fallback) ? fallback : "";
    }

    /// <summary>A variant without positional references receives only its own argument (unless
    /// that is the first one), or the count of zero it was chosen by when that is missing; a
    /// variant using `$` keeps the whole argument list.</summary>
    private static string FormatVariant(
        string form, IReadOnlyList<object?> arguments, int ownIndex, string language,
        IReadOnlyDictionary<string, Dictionary<string, string>>? variables)
    {
        // Slot 0 keeps the full list because its own argument is already first. From slot 2, a
        // form without `$` sees [arguments[2]], so a `%d` inside it prints the count. If that
        // argument is missing it sees 0L, matching the count of zero.
        var subject = arguments;
        if (ownIndex > 0 && !form.Contains('$'))
            subject = new List<object?> { ownIndex < arguments.Count ? arguments[ownIndex] : 0L };
        return Format(form, subject, language, variables);
    }
}
