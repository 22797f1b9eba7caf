/*
 * Reads and writes Game/config.ini under the launcher root as key=value lines. Keys are matched to
 * this class's public properties by reflection, ignoring case. Load changes only the properties
 * whose line is present and parses, so the initializer defaults stay for the rest. Save rewrites
 * the values of known keys, keeps every other line, and appends keys the file lacks. Values are
 * written in invariant culture, with bools as 1 or 0, so Save without a prior Load writes the
 * current, default values over what the file holds.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace ElteRo.Launcher;

internal sealed class ClassicClientSettings
{
    private readonly string _path;

    /// <summary>
    /// Only the path is fixed here; nothing is read until Load.
    /// </summary>
    public ClassicClientSettings(string launcherRoot) => _path = Path.Combine(launcherRoot, "Game", "config.ini");

    public int Width { get; set; } = 1024;
    public int Height { get; set; } = 768;
    public string Language { get; set; } = "English";
    public string FontFamily { get; set; } = string.Empty;
    public bool Windowed { get; set; } = true;
    public bool VSync { get; set; } = true;
    public bool UnlimitedFps { get; set; }
    public int SoundVolume { get; set; } = 10;
    public int MusicVolume { get; set; } = 10;
    public int Zoom { get; set; } = 1735;
    public int CursorScale { get; set; } = 100;
    public bool RemasterEnabled { get; set; } = true;
    public bool FxaaEnabled { get; set; } = true;
    public bool SortParticleDraws { get; set; } = true;
    public int Sharpness { get; set; } = 40;
    public int Saturation { get; set; } = 115;
    public int Contrast { get; set; } = 110;
    public int Exposure { get; set; } = 103;

    public void Load()
    {
        // With no file, every property keeps its initializer value.
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
        {
            // For duplicate keys, each matching line is applied in turn, so the last one wins.
            if (FindProperty(line) is not { } property) continue;
            // The value is everything after the first '=', so "FontFamily=a=b" yields "a=b", and
            // "FontFamily=" yields an empty string.
            var value = line.Substring(line.IndexOf('=') + 1).Trim();
            // String properties take the text as is, e.g. "Language=Português"; int and bool
            // properties need an integer, so "VSync=yes" is skipped and the default stays, while
            // "VSync=2" sets true.
            if (property.PropertyType == typeof(string)) property.SetValue(this, value);
            else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                property.SetValue(this, property.PropertyType == typeof(bool) ? number != 0 : number);
        }
    }

    // Rewrites the lines of known keys in place and keeps the client's other lines as they are
    public void Save()
    {
        // A missing file starts from no lines, so Save writes a complete new file, but the Game
        // folder must already exist.
        var lines = File.Exists(_path) ? File.ReadAllLines(_path, Encoding.UTF8).ToList() : [];
        // Starts as all public properties; each one found in a line is removed, and whatever
        // remains is appended.
        var missing = typeof(ClassicClientSettings).GetProperties().ToList();
        for (var i = 0; i < lines.Count; i++)
            if (FindProperty(lines[i]) is { } property)
            {
                // Keeps the key text exactly as written up to and including '=', so " width = 800"
                // becomes " width =1280".
                lines[i] = lines[i].Substring(0, lines[i].IndexOf('=') + 1) + FormatValue(property);
                missing.Remove(property);
            }
        // Appended keys use the property name and come in the order reflection returns them.
        lines.AddRange(missing.Select(property => property.Name + "=" + FormatValue(property)));
        // The file is written as UTF-8 without a byte order mark.
        File.WriteAllLines(_path, lines, new UTF8Encoding(false));
    }

    // Sections, comments and foreign keys match no property
    private static PropertyInfo? FindProperty(string line)
    {
        var separator = line.IndexOf('=');
        // "separator > 0" rules out lines with no '=' and lines that start with '='. The key is
        // trimmed, so "width =" still matches Width.
        return separator > 0 ? typeof(ClassicClientSettings).GetProperty(line.Substring(0, separator).Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
    }

    /// <summary>
    /// Bools become "1" or "0", which Load maps back through "number != 0". Other values use
    /// invariant culture, and a null string becomes empty.
    /// </summary>
    private string FormatValue(PropertyInfo property) => property.GetValue(this) switch
    {
        bool flag => flag ? "1" : "0",
        var value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
