/*
 * Picks an interface language and loads its string table from a JSON file beside the application,
 * together with the English table as a fallback. Load or Change must run first: until Apply fills
 * the tables, Get returns every key as written. Format and the L markup extension both go through
 * Get, so they share its order of chosen language, then English, then the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace VelviRix.App.Core;

/// A language VelviRix can be shown in - the code the server serves it under
/// and the name written in that language rather than translated.
public sealed record AppLanguage(string Code, string NativeName)
{
    /// Persian reads right to left, and the interface turns to suit it.
    public bool IsRightToLeft => Code == "fa";

    /// <summary>
    /// A control that shows the record, such as a picker item, displays the native name rather than
    /// the record's generated text.
    /// </summary>
    public override string ToString() => NativeName;
}

/// The interface's own strings, in whichever language the user chose.
///
/// Kept out of the binary so they can change without one, and read once rather
/// than per call - resolving a string happens at every binding that has one,
/// and some recompute on every keystroke.
///
/// English is the fallback, so a string that one language has not yet been
/// translated into shows in English rather than as its own key - half of
/// the interface in a second language is not an experience anyone chose.
public static partial class Loc
{
    /// The languages the interface can be shown in, in the order the picker
    /// shows them.
    public static readonly IReadOnlyList<AppLanguage> Languages =
    [
        new("en", "English"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("es", "Español"),
        new("it", "Italiano"),
        new("nl", "Nederlands"),
        new("tr", "Türkçe"),
        new("fa", "فارسی"),
        new("id", "Bahasa Indonesia"),
        new("et", "Eesti"),
        new("sv", "Svenska"),
    ];

    public static AppLanguage Current { get; private set; } = Languages[0];
    public static FlowDirection FlowDirection =>
        Current.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// The chosen language - or the system's one on the first run, taken at the
    /// level a translation is spoken so it lands on the set it belongs to.
    public static void Load()
    {
        // A stored choice wins; otherwise the UI culture's two-letter code is used, so "de-AT"
        // becomes "de" and picks Deutsch, while a code with no entry in Languages falls to
        // English.
        Apply(Resolve(AppSettings.GetString("language")
                      ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName));
    }

    /// <summary>
    /// Persisted before it is applied, so the next Load starts in the same language.
    /// </summary>
    public static void Change(AppLanguage language)
    {
        AppSettings.Set("language", language.Code);
        Apply(language);
    }

    /// The supported language for a stored or system code - English for any it
    /// has never heard of.
    public static AppLanguage Resolve(string? code) =>
        Languages.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase))
        ?? Languages[0];

    private static void Apply(AppLanguage language)
    {
        // Current changes first, so FlowDirection follows the new language together with the new
        // tables.
        Current = language;
        _english = ReadTable("en");
        // For English both fields point at one dictionary, so Get's second lookup can only repeat
        // the first.
        _strings = language.Code == "en" ? _english : ReadTable(language.Code);
    }

    /// <summary>
    /// A missing file, unreadable text or a JSON null all give an empty table, which Get then
    /// passes over to English or the key.
    /// </summary>
    private static Dictionary<string, string> ReadTable(string code)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Strings", code + ".json");
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                  ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    private static Dictionary<string, string> _strings = new();
    private static Dictionary<string, string> _english = new();

    /// The text for a key - an empty or unknown one stays visible as its key,
    /// which is how a missing translation turns up.
    public static string Get(string key) =>
        _strings.TryGetValue(key, out var s) && !string.IsNullOrEmpty(s) ? s :
        _english.TryGetValue(key, out s) && !string.IsNullOrEmpty(s) ? s : key;

    /// A string with its arguments, in the C formatting the tables share with
    /// the rest of VelviRix's platforms - so a plural or a number reads the same
    /// wherever it is shown, and one translation serves them all.
    public static string Format(string key, params object?[] args)
    {
        // With the text "Connected to %@" and the argument "Berlin" the result is "Connected to
        // Berlin"; with "%2$@ %1$@" and the arguments "a", "b" it is "b a".
        var text = Get(key);
        // Counts only unnumbered placeholders, so in "%1$@ %@" the second placeholder takes the
        // first argument again, not the second.
        var next = 0;
        return Placeholder().Replace(text, match =>
        {
            if (match.Value == "%%") return "%";
            // A position of 0 becomes -1 and, like any index past the last argument, yields an
            // empty string rather than an exception.
            var index = match.Groups["pos"].Success ? int.Parse(match.Groups["pos"].Value) - 1 : next++;
            return index >= 0 && index < args.Length
                ? Convert.ToString(args[index], CultureInfo.CurrentCulture) ?? ""
                : "";
        });
    }

    /// <summary>
    /// Matches %%, or an optional N$ position followed by one of the listed specifiers; any other %
    /// sequence, such as %x, stays in the text unchanged.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"%%|%(?:(?<pos>\d+)\$)?(?:@|lld|ld|d|i|u|f|\.\d+f|s)")]
    private static partial System.Text.RegularExpressions.Regex Placeholder();
}

/// A string from <see cref="Loc"/>, reachable from XAML as <c>{loc:L Key}</c>.
///
/// Read once, where the binding is resolved.
public sealed class L(string key) : MarkupExtension
{
    /// <summary>
    /// Settable so XAML can also give the key as a property, not only as the constructor argument.
    /// </summary>
    public string Key { get; set; } = key;

    public L() : this("") { }

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Get(Key);
}
