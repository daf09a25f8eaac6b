/*
 * Writes an English and a hu locale file next to the test binaries, loads hu, and checks that its
 * entry wins, an English-only key falls back to English, and an unknown key comes back unchanged.
 */
using SolbeZa.Core;

namespace SolbeZa.Tests;

public class LocalizerTests
{
    [Fact]
    public void LocaleOverridesEnglishAndAMissingKeyComesBackAsItself()
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "en.json"), """{"greeting":"Hello","farewell":"Goodbye"}""");
        File.WriteAllText(Path.Combine(folder, "hu.json"), """{"greeting":"Szia"}""");

        Localizer.Instance.Load("hu");

        Assert.Equal("Szia", Localizer.L("greeting"));
        Assert.Equal("Goodbye", Localizer.L("farewell"));
        Assert.Equal("no.such.key", Localizer.L("no.such.key"));
    }
}
