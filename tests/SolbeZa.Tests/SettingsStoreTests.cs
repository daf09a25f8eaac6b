/*
 * Checks that SettingsStore writes values as strings into settings.json under the user's
 * application data folder, and that its typed getters return the caller's default when a key is
 * missing or does not parse. The tests share that real file, so their keys start with test.
 */
using System.Text.Json;
using SolbeZa.Core;

namespace SolbeZa.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void ValuesPersistInTheFile()
    {
        SettingsStore.Set("test.text", "value ✓");
        SettingsStore.Set("test.number", 42);

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolbeZa", "settings.json");
        // The file is a flat object of string values: 42 is stored as "42", and non-ASCII text
        // survives the round trip.
        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;
        Assert.Equal("value ✓", saved["test.text"]);
        Assert.Equal("42", saved["test.number"]);
    }

    [Fact]
    public void TypedGettersFallBackOnMissingOrBadValues()
    {
        SettingsStore.Set("test.notANumber", "twelve");
        SettingsStore.Set("test.flag", true);

        // "twelve" does not parse as an int, so the default 7 comes back, the same as for a
        // missing key.
        Assert.Equal(7, SettingsStore.GetInt("test.notANumber", 7));
        Assert.Equal(7, SettingsStore.GetInt("test.missing", 7));
        Assert.True(SettingsStore.GetBool("test.missing", true));
        // true is stored as a string, and GetBool reads it back as true.
        Assert.True(SettingsStore.GetBool("test.flag"));
    }
}
