/*
 * Checks how theme metadata is parsed and how the config helpers store theme choices.
 * ThemeInfo.Parse turns theme.json text into a model and falls back to defaults for anything
 * missing or invalid. ThemeCatalog tracks seen theme ids and orders the catalog. ThemePalettes and
 * ThemeSetting keep per-theme choices in the shared JsonObject config and remove entries equal to
 * the default. The Json fixture feeds several tests, and its odd values are what the filters are
 * checked against.
 */
using System.Text.Json.Nodes;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests;

// Темы: theme.json, «новые» в каталоге, палитры, настройки темы по экранам.
public class ThemeTests
{
    /// <summary>
    /// Odd values here and the result each one is expected to give: the number 5 in uses is
    /// dropped, and the "bad" swatch entry is dropped with the rest lower-cased. sat 9 ends up as
    /// 1. Light fps 999 is rejected as null, so the light description falls back to the default
    /// text. Extra quality keys such as stars reach ParamsFor.
    /// </summary>
    const string Json = @"{
      ""name"": ""Неон"", ""category"": ""abstract"", ""description"": ""Огни"", ""preview"": ""img/p.png"",
      ""weight"": ""heavy"", ""brand"": true, ""uses"": [""sensors"", ""clock"", 5], ""supports"": [""multiscreen""],
      ""photoCredit"": ""Фото: А."", ""sourcePack"": ""neon"", ""minEngine"": ""1.7.0"",
      ""palettes"": { ""custom"": true, ""accent"": ""#FF2F2F"", ""previewFilter"": false, ""presets"": [
        { ""id"": ""red"", ""name"": ""Красный"", ""hue"": 0, ""swatch"": [""#FF0000"", ""bad""] },
        { ""id"": ""blue"", ""name"": ""Синий"", ""hue"": 200, ""sat"": 9 } ] },
      ""settings"": [ { ""id"": ""bg"", ""label"": ""Фон"", ""perScreen"": true, ""default"": ""dark"",
        ""choices"": [[""dark"", ""Тёмный""], [""light"", ""Светлый""]] } ],
      ""quality"": { ""max"": { ""fps"": 60, ""does"": ""Всё"", ""stars"": 300 }, ""light"": { ""fps"": 999 } }
    }";

    [Fact]
    public void ThemeJsonIsParsed()
    {
        // The folder id is passed separately from the JSON. The category code abstract is also
        // turned into a display label.
        var t = ThemeInfo.Parse("velvero-neon", Json);
        Assert.Equal(("Неон", "abstract", "Абстракция", "Огни", "img/p.png", "heavy"),
                     (t.Name, t.Category, t.CategoryLabel, t.Description, t.Preview, t.Weight));
        Assert.True(t.Brand);
        Assert.Equal(new[] { "sensors", "clock" }, t.Uses);
        Assert.Equal(new[] { "multiscreen" }, t.Supports);
        Assert.Equal(("Фото: А.", "neon"), (t.PhotoCredit, t.SourcePack));
        Assert.Equal(new[] { "red", "blue" }, t.Palettes.Select(p => p.Id));
        Assert.Equal(new[] { "#ff0000" }, t.Palettes[0].Swatch);
        // hue 200 is kept as given, while the saturation of 9 is clamped down to 1.
        Assert.Equal((200d, 1d), (t.Palettes[1].Hue, t.Palettes[1].Sat));
        Assert.True(t.CustomPalette);
        Assert.Equal("#ff2f2f", t.PaletteAccent);
        Assert.False(t.PalettePreviewFilter);
        var s = Assert.Single(t.Settings);
        Assert.True(s.PerScreen);
        Assert.Equal("dark", s.Default);
        Assert.True(t.Quality.Declared);
        // A declared max fps of 60 is kept, but the light level's 999 comes back as null.
        Assert.Equal((60, (int?)null), (t.Quality.MaxFps, t.Quality.LightFps));
        Assert.Equal("Всё", t.Quality.MaxDoes);
        Assert.Equal(300, (int)t.Quality.ParamsFor(QualityLevel.Max)["stars"]!);
        Assert.StartsWith("Основные движения, меньше кадров", t.Quality.LightDoes);
    }

    /// <summary>
    /// A theme is locked only when the app version is below minEngine 1.6.9. An equal version
    /// (1.6.9) or a higher major (2.0) unlocks it.
    /// </summary>
    [Theory]
    [InlineData("1.6.0", true)]
    [InlineData("1.6.9", false)]
    [InlineData("2.0", false)]
    public void NewerEngineRequirementLocksTheme(string app, bool locked)
        => Assert.Equal(locked, ThemeInfo.Parse("x", @"{""minEngine"": ""1.6.9""}").NeedsNewerEngine(new Version(app)));

    /// <summary>
    /// Rows: null text, truncated JSON, an array root, and an object whose every field is invalid
    /// (blank name, unknown category, a preview path climbing out with "..", unknown weight,
    /// unparsable minEngine).
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"name\": ")]
    [InlineData("[1, 2]")]
    [InlineData("{ \"name\": \" \", \"category\": \"???\", \"preview\": \"../../x.png\", \"weight\": \"huge\", \"minEngine\": \"v2\" }")]
    public void MissingOrBrokenThemeJsonGivesDefaults(string? json)
    {
        var t = ThemeInfo.Parse("velvero-neon", json);
        // The name falls back to the folder id, the category to other, the preview to preview.png
        // and the weight to medium.
        Assert.Equal(("velvero-neon", "other", "preview.png", "medium"), (t.Name, t.Category, t.Preview, t.Weight));
        Assert.Empty(t.Palettes);
        Assert.False(t.CustomPalette);
        Assert.Empty(t.Settings);
        // An unparsable minEngine never locks the theme, even against version 0.1.
        Assert.False(t.NeedsNewerEngine(new Version(0, 1)));
        Assert.Equal("Полная анимация и все эффекты темы", t.Quality.MaxDoes);
    }

    /// <summary>
    /// Per these rows, a folder name is lower-case letters, digits, hyphens and underscores that
    /// does not start with an underscore or hyphen. Capitals, dots and slashes are refused.
    /// </summary>
    [Theory]
    [InlineData("velvero-neon", true)]
    [InlineData("sx_1", true)]
    [InlineData("_ui", false)]
    [InlineData("-x", false)]
    [InlineData("Neon", false)]
    [InlineData("..", false)]
    [InlineData("a/b", false)]
    public void ThemeFolderNames(string name, bool ok) => Assert.Equal(ok, ThemeCatalog.IsThemeFolderName(name));

    [Fact]
    public void SeenThemesAndCatalogOrder()
    {
        // SeenMissing stays true until seenThemes is written. WriteSeen then drops the duplicate,
        // turning b, a, b into two entries.
        var cfg = new JsonObject();
        Assert.True(ThemeCatalog.SeenMissing(cfg));
        ThemeCatalog.WriteSeen(cfg, new[] { "b", "a", "b" });
        Assert.False(ThemeCatalog.SeenMissing(cfg));
        Assert.Equal(2, ((JsonArray)cfg["seenThemes"]!).Count);
        // Seen ids are read back after a JSON round trip, as they would be after saving.
        var seen = ThemeCatalog.ReadSeen(JsonNode.Parse(cfg.ToJsonString())!.AsObject());
        Assert.True(ThemeCatalog.IsNew("c", seen));
        Assert.False(ThemeCatalog.IsNew("a", seen));
        // Sort puts unseen themes first and seen ones after, each group ordered by display name.
        // That gives d (Вечер) before c (Ясно), then a (Альфа) before b (Бета).
        var themes = new[] { ("a", "Альфа"), ("c", "Ясно"), ("b", "Бета"), ("d", "Вечер") }
            .Select(x => ThemeInfo.Parse(x.Item1, "{\"name\":\"" + x.Item2 + "\"}"));
        Assert.Equal(new[] { "d", "c", "a", "b" }, ThemeCatalog.Sort(themes, seen).Select(t => t.Id));
    }

    [Fact]
    public void PaletteChoiceIsStoredOnlyWhenItDiffersFromDefault()
    {
        // Choosing blue stores it under the theme id. Choosing red, the first preset and so the
        // default, removes the palettes key entirely. An unknown id such as green resolves to that
        // first preset.
        var t = ThemeInfo.Parse("neon", Json);
        var cfg = new JsonObject();
        ThemePalettes.Set(cfg, "neon", "blue", t.Palettes);
        Assert.Equal("blue", ThemePalettes.Effective(ThemePalettes.Selected(cfg, "neon"), t.Palettes, t.CustomPalette));
        ThemePalettes.Set(cfg, "neon", "red", t.Palettes);
        Assert.Null(cfg["palettes"]);
        Assert.Equal("red", ThemePalettes.Effective(ThemePalettes.Selected(cfg, "neon"), t.Palettes, t.CustomPalette));
        Assert.Equal("red", ThemePalettes.Effective("green", t.Palettes, t.CustomPalette));
    }

    [Fact]
    public void CustomColourNeedsCustomAllowed()
    {
        var t = ThemeInfo.Parse("neon", Json);
        // CustomValue clamps 300 to 255 and writes lower-case hex, so 51, 255, 300 becomes
        // custom:#33ffff. CustomColor parses that back into channels.
        var v = ThemePalettes.CustomValue(51, 255, 300);
        Assert.Equal("custom:#33ffff", v);
        Assert.Equal((51, 255, 255), ThemePalettes.CustomColor(v));
        // A custom value is honoured only when the theme allows custom colours; otherwise it
        // resolves to the first preset. A five-digit hex value parses to null.
        Assert.Equal("custom", ThemePalettes.Effective(v, t.Palettes, true));
        Assert.Equal("red", ThemePalettes.Effective(v, t.Palettes, false));
        Assert.Null(ThemePalettes.CustomColor("custom:#33ff9"));
    }

    [Fact]
    public void SwitchAndRevertThemeSwapBack()
    {
        // SwitchTheme moves the current wallpaper into prevWallpaper. RevertTheme swaps the two
        // only when the supplied check accepts the previous id.
        var cfg = new JsonObject { ["wallpaper"] = "a" };
        ThemePalettes.SwitchTheme(cfg, "b");
        Assert.Equal(("b", "a"), ((string)cfg["wallpaper"]!, (string)cfg["prevWallpaper"]!));
        Assert.False(ThemePalettes.RevertTheme(cfg, id => false));
        Assert.True(ThemePalettes.RevertTheme(cfg, id => true));
        Assert.Equal(("a", "b"), ((string)cfg["wallpaper"]!, (string)cfg["prevWallpaper"]!));
        // A previous id containing a path climb is refused even though the check accepts
        // everything.
        cfg["prevWallpaper"] = "../evil";
        Assert.False(ThemePalettes.RevertTheme(cfg, id => true));
    }

    [Fact]
    public void PerScreenSettingIsStoredPerScreenAndCleanedAtDefault()
    {
        // The setting is per-screen with default dark. Storing light for screen 1 returns true,
        // while screen 0 still reads the default.
        var s = ThemeInfo.Parse("neon", Json).Settings[0];
        var cfg = new JsonObject();
        Assert.True(ThemeSetting.Set(cfg, "neon", s, "light", 1));
        Assert.Equal(("dark", "light"), (ThemeSetting.Get(cfg, "neon", s, 0), ThemeSetting.Get(cfg, "neon", s, 1)));
        // Set refuses three cases: a missing screen for a per-screen setting, a value not among
        // the choices, and screen 16.
        Assert.False(ThemeSetting.Set(cfg, "neon", s, "light", null));
        Assert.False(ThemeSetting.Set(cfg, "neon", s, "pink", 0));
        Assert.False(ThemeSetting.Set(cfg, "neon", s, "light", 16));
        // Returning screen 1 to the default removes the whole themeOptions key.
        Assert.True(ThemeSetting.Set(cfg, "neon", s, "dark", 1));
        Assert.Null(cfg["themeOptions"]);
    }
}
