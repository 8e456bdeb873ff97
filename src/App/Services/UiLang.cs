using System.Text.Json;
using Microsoft.Win32;

namespace PhoenixGuardian.App.Services;

/// <summary>
/// The interface language. Texts are written in Farsi; in English each one is looked up in the
/// English dictionary that <see cref="DictionarySource"/> opens, and a text without an entry is
/// shown as it is.
/// </summary>
internal static class UiLang
{
    private const string Key = @"Software\PhoenixGuardian\Setup";
    private static Dictionary<string, string>? _english;

    internal static bool IsEn { get; private set; }

    /// <summary>Opens the English dictionary: a JSON object from Farsi text to English text.
    /// A key "context|text" serves <see cref="T(string, string)"/> with that context.</summary>
    internal static Func<Stream?>? DictionarySource { get; set; }

    /// <summary>Selects "en" or "fa" and remembers the choice for the next run.</summary>
    internal static void Set(string lang)
    {
        IsEn = lang == "en";
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(Key);
            key?.SetValue("Language", IsEn ? "en" : "fa", RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    /// <summary>The language the last run chose, or null when none was remembered.</summary>
    internal static string? Remembered()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Key);
            var lang = key?.GetValue("Language") as string;
            return lang is "en" or "fa" ? lang : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    internal static string T(string text) => IsEn && English().TryGetValue(text, out var en) ? en : text;

    internal static string T(string text, string context) =>
        IsEn && English().TryGetValue(context + "|" + text, out var en) ? en : T(text);

    /// <summary>Translates each line of a multi-line text on its own.</summary>
    internal static string TLines(string text) => string.Join("\n", text.Split('\n').Select(T));

    private static Dictionary<string, string> English()
    {
        if (_english is { } loaded) return loaded;
        using var stream = DictionarySource?.Invoke();
        return _english = stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
