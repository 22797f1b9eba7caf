/*
 * Tests of the settings window and ClassicClientSettings on Game/config.ini. The constructor
 * clears the root and creates an empty Game folder, which Save needs in order to write the file,
 * and Dispose clears it again. The helpers and Root come from LauncherTests through the static
 * import.
 */
using static ElteRo.Launcher.Tests.LauncherTests;

namespace ElteRo.Launcher.Tests;

public sealed class SettingsTests : IDisposable
{
    public SettingsTests()
    {
        ResetRoot();
        Directory.CreateDirectory(GamePath(string.Empty));
    }

    public void Dispose() => ResetRoot();

    [Fact]
    public void SaveWritesTheChosenValuesAndKeepsTheClientsOtherLines()
    {
        // A comment, sections and a key with no matching property, all of which Save must leave as
        // they are.
        File.WriteAllLines(GamePath("config.ini"), ["; written by the client", "[Video]", "Width=1920", "Height=1080", "Language=Português", "[Network]", "Server=game-portal.example"]);
        using var form = ShowSettings();
        // Each combo is found by an item it offers, here the preset and resolution lists.
        Combo(form, "Classic").SelectedItem = "Classic";
        Combo(form, "1280 × 720").SelectedItem = "1280 × 720";

        Button(form, "SAVE SETTINGS").PerformClick();

        var lines = File.ReadAllLines(GamePath("config.ini"));
        // Only the first seven lines are compared, because Save appends the keys the file lacked
        // after them.
        Assert.Equal(["; written by the client", "[Video]", "Width=1280", "Height=720", "Language=Português", "[Network]", "Server=game-portal.example"], lines.Take(7));
        var saved = new ClassicClientSettings(Root);
        saved.Load();
        // Saving with the Classic preset writes Remaster and FXAA off, Sharpness 0 and Saturation
        // 100.
        Assert.Equal((1280, 720, "Português", false, false, 0, 100), (saved.Width, saved.Height, saved.Language, saved.RemasterEnabled, saved.FxaaEnabled, saved.Sharpness, saved.Saturation));
    }

    [Fact]
    public void SavedPresetValuesSelectThePresetAndAMovedSliderTurnsItCustom()
    {
        // The values the form should recognise as the Cinematic preset.
        File.WriteAllLines(GamePath("config.ini"), ["RemasterEnabled=1", "FxaaEnabled=1", "SortParticleDraws=1", "Sharpness=60", "Saturation=125", "Contrast=118", "Exposure=108"]);
        using var form = ShowSettings();
        var preset = Combo(form, "Custom");
        Assert.Equal("Cinematic", preset.SelectedItem);

        // The slider at 60 is the one loaded from Sharpness=60.
        Find<TrackBar>(form).Single(slider => slider.Value == 60).Value = 50;

        Assert.Equal("Custom", preset.SelectedItem);
    }

    [Fact]
    public void NoConfigurationOpensWithTheDefaultsAndSaveWritesIt()
    {
        using var form = ShowSettings();
        Assert.Equal("Enhanced (Recommended)", Combo(form, "Custom").SelectedItem);
        // With no file, the resolution shown comes from the Width and Height defaults.
        Assert.Equal("1024 × 768", Combo(form, "1280 × 720").SelectedItem);

        // With no file, Save writes every property, Width=1024 among them.
        new ClassicClientSettings(Root).Save();

        Assert.Contains("Width=1024", File.ReadAllLines(GamePath("config.ini")));
    }

    // As LauncherForm.OpenSettings creates it
    private static LauncherSettingsForm ShowSettings()
    {
        var form = new LauncherSettingsForm(Root);
        form.Show();
        return form;
    }

    /// <summary>
    /// The item text is only a lookup key; it need not be selected.
    /// </summary>
    private static ComboBox Combo(Control form, string item) => Find<ComboBox>(form).Single(combo => combo.Items.Contains(item));
}
