/*
 * Opens the engine's WinForms windows through Program methods, drives them by invoking OnClick on
 * their controls, and checks what lands in config.json. Theme writes a minimal theme folder under
 * CONTENT for the catalog and palette code to find. All walks the control tree to find controls by
 * type, and F reads private fields such as the catalog page's card list. Each window test closes
 * its form in finally. The taskbar tests also stop Program.TaskbarStyle, since forms and that
 * style are shared state across the collection.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests.Engine;

/// <summary>
/// Окна движка (каталог, палитры, классические настройки, панель задач, лицензии) — через их
/// собственный код, щелчками по контролам.
/// </summary>
[Collection("engine")]
public sealed class WindowsTests
{
    static WindowsTests() { _ = EngineBase.DataHome; }

    /// <summary>
    /// Instance members of any visibility, which covers private fields and the protected OnClick.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    static object? F(object o, string name) => o.GetType().GetField(name, Any)!.GetValue(o);

    /// <summary>
    /// Calling protected Control.OnClick raises Click the way a user click would, without the
    /// window being shown.
    /// </summary>
    static void Click(Control c) => typeof(Control).GetMethod("OnClick", Any)!.Invoke(c, new object[] { EventArgs.Empty });

    static JsonObject Cfg() => (JsonObject)EngineBase.Call("ReadConfig")!;

    static void SetCfg(Action<JsonObject> m)
    {
        Directory.CreateDirectory((string)EngineBase.Get("BASE")!);
        var c = Cfg(); m(c); EngineBase.Call("WriteConfig", c);
    }

    /// <summary>
    /// Depth-first pre-order: each control is yielded before its children, following the order of
    /// Controls.
    /// </summary>
    static IEnumerable<T> All<T>(Control root) where T : Control
    {
        foreach (Control c in root.Controls)
        {
            if (c is T t) yield return t;
            foreach (var x in All<T>(c)) yield return x;
        }
    }

    /// <summary>
    /// The folder name is the theme id; the folder needs both index.html and theme.json.
    /// </summary>
    static void Theme(string id, string json)
    {
        var dir = Path.Combine((string)EngineBase.Get("CONTENT")!, id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "index.html"), "<html></html>");
        File.WriteAllText(Path.Combine(dir, "theme.json"), json);
    }

    /// <summary>
    /// A theme with two palette presets, red listed first. With no palette saved, the palette test
    /// expects red to be selected.
    /// </summary>
    const string Palettes = """
        {"name":"Тест-два","palettes":{"custom":true,"presets":[
          {"id":"red","name":"Красная","swatch":["#ff0000"]},
          {"id":"blue","name":"Синяя","swatch":["#0000ff","#000080"]}]}}
        """;

    [Fact]
    public void CatalogCardClickSwitchesThemeAndMarksItCurrent()
    {
        Theme("velvero-neon", """{"name":"Неон"}""");
        Theme("test-two", Palettes);
        // prevWallpaper is removed so the later assert shows that switching themes writes it.
        SetCfg(c => { c["wallpaper"] = "velvero-neon"; c.Remove("prevWallpaper"); });

        EngineBase.Call("ShowCatalogClassic", new object?[] { null });
        var form = (Form)EngineBase.Get("catalogForm")!;
        try
        {
            // The catalog page is reached as the target of the catalogOpenDetail delegate, which
            // exposes its private cards field.
            var page = ((Delegate)EngineBase.Get("catalogOpenDetail")!).Target!;
            var cards = ((IEnumerable<Program.ThemeCardControl>)F(page, "cards")!).ToList();
            Assert.True(cards.Single(c => (string)c.Tag == "velvero-neon").IsCurrent);

            // Clicking the test-two card saves it as the wallpaper and moves the old id into
            // prevWallpaper.
            Click(cards.Single(c => (string)c.Tag == "test-two"));

            var cfg = Cfg();
            Assert.Equal("test-two", (string?)cfg["wallpaper"]);
            Assert.Equal("velvero-neon", (string?)cfg["prevWallpaper"]);
            // After ShowCatalogStep runs again, the current mark must have moved to the new
            // theme's card.
            page.GetType().GetMethod("ShowCatalogStep", Any)!.Invoke(page, null);
            Assert.True(cards.Single(c => (string)c.Tag == "test-two").IsCurrent);
            Assert.False(cards.Single(c => (string)c.Tag == "velvero-neon").IsCurrent);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void PaletteTileClickSavesPalette()
    {
        Theme("test-two", Palettes);
        SetCfg(c => { c["wallpaper"] = "test-two"; c.Remove("palettes"); });

        using var form = new Form();
        var host = new Panel { Width = 420, Height = 600 };
        form.Controls.Add(host);
        // Builds tiles for test-two's presets inside host.
        EngineBase.Call("BuildPaletteBlock", host, 0, form, null, 0, 384, false);
        var tiles = All<Program.PaletteTile>(host).ToList();
        Assert.True(tiles.Single(t => (string)t.Tag == "red").Selected);

        var blue = tiles.Single(t => (string)t.Tag == "blue");
        Click(blue);

        // The choice is saved under palettes, keyed by theme id, and the selection moves from red
        // to blue.
        Assert.Equal("blue", (string?)Cfg()["palettes"]?["test-two"]);
        Assert.True(blue.Selected);
        Assert.False(tiles.Single(t => (string)t.Tag == "red").Selected);
    }

    [Fact]
    public void ClassicSettingsTogglesWriteTheirKeys()
    {
        SetCfg(c => { c["showTemp"] = true; c["showGraphs"] = true; c["clickThrough"] = false; });

        EngineBase.Call("ShowSettingsClassic");
        var form = (Form)EngineBase.Get("settingsForm")!;
        try
        {
            // «Датчики»: температура, мини-графики, клик по обоям (автозапуск здесь выключен — задачи нет)
            var toggles = All<Program.VelveroToggle>(form).Where(t => t.Enabled).ToList();
            // Only enabled toggles are counted; exactly three are expected, one for each key
            // checked below.
            Assert.Equal(3, toggles.Count);
            // Each click flips one key: the two true values become false and clickThrough becomes
            // true.
            foreach (var t in toggles) Click(t);

            var cfg = Cfg();
            Assert.False((bool)cfg["showTemp"]!);
            Assert.False((bool)cfg["showGraphs"]!);
            Assert.True((bool)cfg["clickThrough"]!);
        }
        finally { form.Close(); }
    }

    [Fact]
    public void TaskbarDialogSavesAndDeletesCustomPreset()
    {
        // No custom presets exist and "Выключено" is selected, so the new preset will be the only
        // entry.
        SetCfg(c => { c.Remove("taskbarCustomPresets"); c["taskbarPresetName"] = "Выключено"; });

        EngineBase.Call("ShowTaskbarSettings");
        var form = (Form)EngineBase.Get("taskbarForm")!;
        try
        {
            // The dialog's only text box holds the name for the new preset.
            All<TextBox>(form).Single().Text = "Мой синий";
            // Стиль здесь не ставится (нет user32): окно сообщает «Ошибка» — закрываем сообщение.
            string? shown = null;
            // Every 100 ms this UI timer closes any other modal form. The click below opens an
            // error message that would otherwise block the test; its caption is kept in shown.
            using var dismiss = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
            dismiss.Tick += (_, _) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(x => x != form && x.Modal).ToList()) { shown = box.Text; box.Close(); }
            };
            Click(All<Button>(form).Single(b => b.Text == "Сохранить как…"));
            // The error box carries the dialog's title as its caption.
            Assert.Equal("Оформление панели", shown);

            var cfg = Cfg();
            Assert.Equal("Мой синий", (string?)cfg["taskbarPresetName"]);
            // The preset is saved and selected even though applying the style failed.
            Assert.Equal("Мой синий", (string?)((JsonArray)cfg["taskbarCustomPresets"]!).Single()!["name"]);

            form.Close();                                            // заново: пресет в списке и выбран
            EngineBase.Call("ShowTaskbarSettings");
            form = (Form)EngineBase.Get("taskbarForm")!;
            // The delete button is visible because the selected preset is a custom one.
            var del = All<Button>(form).Single(b => b.Text == "Удалить выбранный пресет");
            Assert.True(del.Visible);
            Click(del);

            cfg = Cfg();
            Assert.Empty((JsonArray)cfg["taskbarCustomPresets"]!);
            // After the delete, the list is empty and the selection falls back to "Выключено".
            Assert.Equal("Выключено", (string?)cfg["taskbarPresetName"]);
        }
        finally { form.Close(); Program.TaskbarStyle.Stop(); }
    }

    [Fact]
    public void TaskbarPresetThatFailsAtStartIsSwitchedOff()
    {
        // Сборка Windows из (файлового) реестра Mono — стиль «поддерживается», а user32 здесь нет.
        const string Key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Keeps the current value so finally can restore it, or delete it if it was absent.
        var build = Microsoft.Win32.Registry.GetValue(Key, "CurrentBuildNumber", null);
        Microsoft.Win32.Registry.SetValue(Key, "CurrentBuildNumber", "19045");
        SetCfg(c => c["taskbarPresetName"] = "Тёмная");
        // Applying "Тёмная" fails at start, so the engine must save "Выключено" instead.
        try { EngineBase.Call("InitTaskbarFromConfig"); }
        finally
        {
            if (build != null) Microsoft.Win32.Registry.SetValue(Key, "CurrentBuildNumber", build);
            else using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", true))
                k!.DeleteValue("CurrentBuildNumber");
            Program.TaskbarStyle.Stop();
        }
        Assert.Equal("Выключено", (string?)Cfg()["taskbarPresetName"]);
    }

    [Fact]
    public void LicensesWindowListsEveryComponent()
    {
        EngineBase.Call("ShowLicenses");
        var form = (Form)EngineBase.Get("licensesForm")!;
        try
        {
            // Each name from ThirdPartyComponents.All must appear in the window's single rich text
            // box.
            var text = All<RichTextBox>(form).Single().Text;
            foreach (var c in ThirdPartyComponents.All) Assert.Contains(c.Name, text);
        }
        finally { form.Close(); }
    }
}
