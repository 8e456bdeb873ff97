/*
 * Tests the setup window and the interface-language layer by reaching into private members through
 * reflection. Lang.In switches the language for one test body and always switches back to Farsi
 * afterwards, so tests that run outside it see the Farsi default. The tests check four things:
 * which page images get rendered, that English pages have no Farsi left, how translations fall
 * back, and what a rejected install folder reports.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using PhoenixGuardian.App.Services;

namespace PhoenixGuardian.Setup.Tests;

/// <summary>Runs a test body in the given interface language with the dictionary Program hands to UiLang.</summary>
internal static class Lang
{
    internal static void In(string lang, Action body)
    {
        // The dictionary source is set before Set so that English lookups read the embedded
        // resource in the Setup assembly.
        UiLang.DictionarySource = () => typeof(Installer).Assembly.GetManifestResourceStream("PhoenixGuardian.Setup.en.json");
        UiLang.Set(lang);
        // Restoring in finally keeps Farsi as the default even when the body throws.
        try { body(); }
        finally { UiLang.Set("fa"); }
    }

    /// <summary>
    /// Tries a non-public instance property first and then a field with the same name; if neither
    /// exists, the call fails.
    /// </summary>
    internal static T Private<T>(object target, string name) =>
        (T)(target.GetType().GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(target)
            ?? target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!);

    /// <summary>
    /// Matches any character in the Arabic-script block U+0600 to U+06FF, so a single untranslated
    /// Farsi letter fails the check.
    /// </summary>
    internal static bool HasFarsi(string text) => Regex.IsMatch(text, "[\u0600-\u06FF]");
}

public class WindowTests
{
    [Theory]
    [InlineData(false, "0_ready.png")]
    [InlineData(true, "0_confirm.png")]
    public void RenderShotsWritesEveryPage(bool uninstall, string first)
    {
        // A fresh folder for each run keeps files from earlier runs out of the listing.
        var dir = Path.Combine(Path.GetTempPath(), "shots-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(0, SetupWindow.RenderShots(dir, uninstall));
        // Sorting by name makes the numeric prefixes set the expected order of the three pages.
        Assert.Equal([first, "1_installing.png", "2_done.png"], Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void EnglishPagesAndInstallerLinesHaveNoFarsi()
    {
        Lang.In("en", () =>
        {
            var tx = typeof(SetupWindow).GetMethod("Tx", BindingFlags.NonPublic | BindingFlags.Static)!;
            foreach (var uninstall in new[] { false, true })
            {
                using var window = new SetupWindow(uninstall);
                Assert.False(Lang.HasFarsi((string)tx.Invoke(null, [window.Text])!));
                for (var step = 0; step < 3; step++)
                {
                    // Writing _step directly walks pages 0 to 2 without running an install.
                    typeof(SetupWindow).GetField("_step", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, step);
                    var label = (string)tx.Invoke(null, [Lang.Private<string>(window, "PrimaryLabel")])!;
                    Assert.False(Lang.HasFarsi(label), label);
                }
            }
            var lines = new List<string>();
            // Uninstall is expected to throw, but any lines it reported before throwing are still
            // checked.
            Assert.Throws<InvalidOperationException>(() => Installer.Uninstall(lines.Add, null));
            foreach (var line in lines.Concat(new[] { 0, 1058, 1067, 1260 }.Select(Installer.ServiceDoneMessage)))
                Assert.False(Lang.HasFarsi(UiLang.T(line)), line);
        });
    }

    [Fact]
    public void LanguageTranslatesOnlyInEnglishAndIsRemembered()
    {
        Lang.In("en", () =>
        {
            Assert.Equal("en", UiLang.Remembered());
            // The "setup:action" context selects "Uninstall", while an unknown context falls back
            // to the plain entry.
            Assert.Equal("Uninstall", UiLang.T("حذف", "setup:action"));
            Assert.Equal("Cancel", UiLang.T("لغو", "no-such-context"));
            // Text with no dictionary entry comes back unchanged, and TLines translates each line
            // separately.
            Assert.Equal("بدون ترجمه", UiLang.T("بدون ترجمه"));
            Assert.Equal("Close\nCancel", UiLang.TLines("بستن\nلغو"));
        });
        Assert.Equal("fa", UiLang.Remembered());
        Assert.Equal("لغو", UiLang.T("لغو"));
    }

    [Fact]
    public void RejectedFolderOffersASupportReportWithItsPathAndReason()
    {
        using var install = new SetupWindow(false);
        using var uninstall = new SetupWindow(true);
        Assert.True(Lang.Private<bool>(install, "CanSaveSupportReport"));
        Assert.False(Lang.Private<bool>(uninstall, "CanSaveSupportReport"));
        // .Value expects a new install window to already hold a location error.
        var error = Lang.Private<(string Text, string Detail)?>(install, "_locationError")!.Value;
        var report = SetupSupportLog.Create(false, error.Detail, "0123456789abcdef0123456789abcdef").ToString();
        Assert.Contains("target  : " + error.Detail, report);
        Assert.Contains("attempt : 0123456789abcdef0123456789abcdef", report);
        // This runs outside Lang.In, so the error text is still in Farsi.
        Assert.Contains("نوع پوشه یا قالب درایو برای نصب پشتیبانی نمی\u200cشود.", error.Text);
    }
}
