/*
 * Implements theme discovery, config defaults, the autostart toggle, the classic settings window
 * and a palette self-test for the wallpaper engine. Themes are subfolders of CONTENT that contain
 * an index.html. Settings live in a JSON config that every routine reads with ReadConfig, edits
 * and saves back with WriteConfig. The settings window is built through a ClassicSettingsBuilder
 * that owns the controls and callbacks. The global ThemeChanged event keeps the window's theme
 * card up to date, and the settingsForm field keeps the window to a single instance. The self-test
 * switches themes and palettes in the live WebView, checks the page state through scripts and logs
 * the results to selftest.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using System.Drawing;
using SylaNo.Core;
using Microsoft.Web.WebView2.Core;

internal sealed partial class Program
{
    // `--selftest-palettes`: для каждой темы из набора (по умолчанию — текущей)
    // применяет её палитры, проверяет через JS перелицовку без перезагрузки,
    // снимает каждую палитру, затем сбрасывает тему на «как задумано».
    static async Task SelftestPalettes()
    {
        var themes = LoadThemes();
        SelftestLog($"темы с палитрами: {themes.Count(t => t.Palettes.Count > 0)} из {themes.Count} ({string.Join(", ", themes.Select(t => $"{t.Id}:{t.Palettes.Count}{(t.CustomPalette ? "+свой" : "")}"))})");
        // With no theme list given, only the current theme is tested.
        var targets = selftestPalThemes ?? [CurrentThemeId()];   // по умолчанию — текущая тема
        int ok = 0, bad = 0;
        foreach (var id in targets)
        {
            var t = themes.FirstOrDefault(x => x.Id == id);
            if (t is null) { SelftestLog($"палитры: темы {id} нет"); bad++; continue; }
            // Each target theme is written to config as the wallpaper and loaded, then given a
            // fixed 7-second wait to finish loading.
            var startCfg = ReadConfig();
            startCfg["wallpaper"] = id;
            WriteConfig(startCfg);
            NavigateContent();
            await Task.Delay(7000);
            // The marker is set once after load; a page reload would clear it, so the later
            // noReload check shows whether palettes were applied in place.
            await web.CoreWebView2.ExecuteScriptAsync("window.__stMark=1");
            var pals = t.Palettes.Select(p => p.Id).ToList();
            // Themes that allow a custom palette are also tested with a fixed custom colour.
            if (t.CustomPalette) pals.Add("custom:#33ff99");
            foreach (var p in pals)
            {
                SavePalette(id, p, t.Palettes);
                await Task.Delay(1800);   // палитра применяется без перезагрузки страницы
                // For example "custom:#33ff99" is expected to show as data-palette "custom", while
                // an ordinary palette id must appear unchanged.
                string want = p.StartsWith("custom:") ? "custom" : p;
                var jr = await web.CoreWebView2.ExecuteScriptAsync(
                    "JSON.stringify({pal:document.body.getAttribute('data-palette')," +
                    "noReload:window.__stMark===1,clock:!!document.querySelector('[data-time],.clock')})");
                bool good = false;
                try
                {
                    // ExecuteScriptAsync returns the script result as JSON, and the script itself
                    // returns a JSON string, so the result is parsed twice: first to unwrap the
                    // string, then to read the object. Any parse error leaves good false and
                    // counts as a failure.
                    var raw = (string)JsonNode.Parse(jr)!;
                    var o = JsonNode.Parse(raw) as JsonObject;
                    // All three checks must pass: the expected palette attribute, the surviving
                    // reload marker and a clock element on the page.
                    good = (string?)o?["pal"] == want && (bool?)o?["noReload"] == true && (bool?)o?["clock"] == true;
                }
                catch { }
                if (good) ok++; else bad++;
                try   // снимок каждой палитры
                {
                    // The file name turns "custom:#" into "custom_", so "custom:#33ff99" gives
                    // palette_<id>_custom_33ff99.png. A failed snapshot is only logged and does
                    // not change the counts.
                    using var fs = File.Create(Path.Combine(selftestDir!, $"palette_{id}_{p.Replace("custom:#", "custom_")}.png"));
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                }
                catch (Exception ex) { SelftestLog($"снимок палитры FAIL: {ex.Message}"); }
                SelftestLog($"палитра {id}/{p}: {(good ? "ок" : "НЕ ПРИМЕНИЛАСЬ")} {jr}");
            }
            SavePalette(id, "", t.Palettes);   // сброс — «как задумано»
            await Task.Delay(1200);
            var back = await web.CoreWebView2.ExecuteScriptAsync("document.body.getAttribute('data-palette')");
            // The raw result is a JSON-quoted string, so a substring test is used. The expected
            // value is the theme's first palette id, or "default" when the theme has none.
            bool reset = back.Contains(t.Palettes.Count > 0 ? t.Palettes[0].Id : "default");
            if (reset) ok++; else bad++;
            // Also logs whether a "palettes" key is still left in config after the reset.
            SelftestLog($"«как задумано» {id}: {(reset ? "ок" : "НЕТ")} {back}; в config палитр {(ReadConfig()["palettes"] is null ? "нет (чисто)" : ReadConfig()["palettes"]!.ToJsonString())}");
        }
        SelftestLog($"палитры итог: ок {ok}, сбоев {bad}");
    }

    // Возврат к прежней теме.
    static void RevertToPreviousTheme()
    {
        var c = ReadConfig();
        string cur = CurrentThemeId();
        // RevertTheme gets a check that accepts only ids whose folder has an index.html; when it
        // returns false, nothing is written.
        if (!ThemePalettes.RevertTheme(c, id => File.Exists(Path.Combine(CONTENT, id, "index.html")), cur))
        { Info("Прежней темы нет."); return; }
        // Config is saved before navigation so that the reloaded content sees the restored
        // wallpaper; the two callbacks then let any open UI catch up.
        WriteConfig(c);
        NavigateContent();
        Log($"тема: возврат к прежней {(string?)c["wallpaper"]} (была {cur})");
        paletteRefresh?.Invoke();
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// Returns one ThemeInfo for each CONTENT subfolder that has a valid theme folder name and an
    /// index.html and is not retired. A missing or unreadable theme.json is passed to Parse as
    /// null. If the folder listing itself fails, the error is logged and the themes gathered so far
    /// are returned.
    /// </summary>
    static List<ThemeInfo> LoadThemes()
    {
        var list = new List<ThemeInfo>();
        try
        {
            foreach (var dir in Directory.GetDirectories(CONTENT))
            {
                var id = Path.GetFileName(dir);
                if (!ThemeCatalog.IsThemeFolderName(id) || !File.Exists(Path.Combine(dir, "index.html"))) continue;
                if (RetiredThemes.IsRetired(id)) continue;
                string? json = null;
                try { var f = Path.Combine(dir, "theme.json"); if (File.Exists(f)) json = File.ReadAllText(f); } catch { }
                list.Add(ThemeInfo.Parse(id, json));
            }
        }
        catch (Exception ex) { Log("LoadThemes: " + ex.Message); }
        return list;
    }

    /// <summary>Сколько новых тем (не просмотренных).</summary>
    static int NewThemesCount()
    {
        var seen = ThemeCatalog.ReadSeen(ReadConfig());
        return LoadThemes().Count(t => ThemeCatalog.IsNew(t.Id, seen));
    }

    /// <summary>Путь к index.html текущих обоев; если его нет — запасной.</summary>
    static string ActiveIndex()
    {
        try
        {
            var cfg = ReadConfig();
            // A missing wallpaper key becomes an empty id and falls through to the fallbacks.
            var id = (string?)(cfg["wallpaper"] ?? "");
            if (!string.IsNullOrEmpty(id) && ThemeCatalog.IsThemeFolderName(id))
            {
                var idx = Path.Combine(CONTENT, id, "index.html");
                if (File.Exists(idx)) return idx;
            }
            // Fallback order: the configured theme, then the velvero-neon folder, then
            // CONTENT/index.html. The last path is returned even if it does not exist, including
            // after an exception.
            var def = Path.Combine(CONTENT, "velvero-neon", "index.html");
            if (File.Exists(def)) return def;
        }
        catch { }
        return Path.Combine(CONTENT, "index.html");
    }

    /// <summary>Дописывает в config недостающие поля; заданные не трогает.</summary>
    static void EnsureConfigV15()
    {
        var cfg = ReadConfig();
        bool changed = false;
        // Only absent keys are filled, so explicit values, including zero, are kept, and the file
        // is written only if something was added.
        if (cfg["batteryMode"] is null) { cfg["batteryMode"] = 0; changed = true; }
        if (cfg["mainScreen"] is null) { cfg["mainScreen"] = "auto"; changed = true; }
        if (ThemeCatalog.SeenMissing(cfg))
        {
            // On first creation, seenThemes is filled with the ids of every theme installed at
            // that moment.
            ThemeCatalog.WriteSeen(cfg, LoadThemes().Select(t => t.Id));
            changed = true;
            Log($"config: seenThemes заведён ({((JsonArray)cfg["seenThemes"]!).Count} тем)");
        }
        if (changed) WriteConfig(cfg);
    }

    // ---------------------------- автозапуск при входе ----------------------
    static bool? AutostartEnabled()
    {
        try
        {
            // Queries the scheduled task as XML. The result has three states: null when the output
            // is empty or the call throws, otherwise the enabled flag that TaskXml reads from the
            // XML.
            var xml = RunCapture("schtasks", ["/query", "/tn", TASK_NAME, "/xml", "ONE"]);
            if (string.IsNullOrWhiteSpace(xml)) return null;   // задачи нет / чтение не удалось — неизвестно
            return TaskXml.IsTaskEnabled(xml);
        }
        catch { return null; }
    }

    static bool SetAutostart(bool on)
    {
        // Success means schtasks exited with code 0; the exit code is logged either way.
        int rc = Run("schtasks", ["/change", "/tn", TASK_NAME, on ? "/enable" : "/disable"]);
        Log($"автозапуск {(on ? "включён" : "выключен")} (schtasks rc={rc})");
        return rc == 0;
    }

    // ------------------------------ окно 1.5 -------------------------------
    static void ShowSettingsClassic()
    {
        var ui = new ClassicSettingsBuilder();
        // открытое (или свёрнутое) окно поднимается, а не создаётся заново
        if (settingsForm is { IsDisposed: false }) { settingsForm.Activate(); return; }
        var cfg = ReadConfig();

        ui.HostForm = StyledForm("Настройки — BRITEREX Живые обои", 760, 540);
        ui.HostForm.Font = new Font("Segoe UI", 10f);

        // левый лоток
        ui.side = new Panel { Left = 0, Top = 0, Width = 200, Height = ui.HostForm.ClientSize.Height, BackColor = Color.FromArgb(10, 11, 16) };
        ui.HostForm.Controls.Add(ui.side);
        ui.logo = LoadLogoImage();
        if (ui.logo is not null)
        {
            ui.side.Controls.Add(new PictureBox { Image = ui.logo, SizeMode = PictureBoxSizeMode.Zoom, Left = 20, Top = 20, Width = 44, Height = 44 });
        }
        ui.side.Controls.Add(new Label { Text = SHOP_NAME, Left = 70, Top = 24, Width = 128, Height = 20, ForeColor = TEXT, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        ui.side.Controls.Add(new Label { Text = "Живые обои " + AppVersion, Left = 70, Top = 44, Width = 128, Height = 18, ForeColor = MUTE, Font = new Font("Segoe UI", 8.5f) });

        // страницы
        ui.body = new Panel { Left = 200, Top = 0, Width = ui.HostForm.ClientSize.Width - 200, Height = ui.HostForm.ClientSize.Height, BackColor = BG };
        ui.HostForm.Controls.Add(ui.body);

        // полоска «Перезапустить»
        ui.restartNote = new Label { Left = 28, Top = ui.body.Height - 46, Width = 380, Height = 36, ForeColor = Color.FromArgb(255, 178, 74), Visible = false, Text = "Это изменение заработает после перезапуска обоев.", TextAlign = ContentAlignment.MiddleLeft };
        ui.restartBtn = StyledButton("Перезапустить обои", primary: true);
        ui.restartBtn.SetBounds(ui.body.Width - 228, ui.body.Height - 50, 200, 38);
        ui.restartBtn.Visible = false;
        ui.restartBtn.Click += (_, _) => RestartEngine();
        ui.body.Controls.Add(ui.restartNote);
        ui.body.Controls.Add(ui.restartBtn);

        ui.pages = new List<Panel>();
        ui.tabs = new List<Button>();

        int y;
        // Оформление — сводка + переход в каталог
        var lookPage = ui.AddPage("Оформление", "Обои выбираются в каталоге, там же — их цвета и детали.");
        // GetPanelHeight serves as the page's running vertical cursor; each row places controls at
        // it, then moves it down with AddPanelHeight.
        ui.curPic = new PictureBox { Left = 28, Top = GetPanelHeight(lookPage), Width = 224, Height = 126, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        lookPage.Controls.Add(ui.curPic);
        // metaX = 28 + 224 + 18 = 270, and metaW keeps a 28-px margin plus 18 px more; for a
        // 560-px page, metaW = 560 − 270 − 46 = 244.
        int metaX = 28 + 224 + 18, metaW = lookPage.Width - metaX - 28 - 18;
        ui.curName = new Label { Left = metaX, Top = GetPanelHeight(lookPage), Width = metaW, Height = 26, ForeColor = TEXT, Font = new Font("Segoe UI Semibold", 12.5f), AutoEllipsis = true };
        ui.curMeta = new Label { Left = metaX, Top = GetPanelHeight(lookPage) + 28, Width = metaW, Height = 40, ForeColor = MUTE, Font = new Font("Segoe UI", 8.5f) };
        lookPage.Controls.Add(ui.curName);
        lookPage.Controls.Add(ui.curMeta);
        var openCat = StyledButton("Каталог обоев…", primary: true);
        // The catalog button is at most 200 px wide but shrinks when the text column is narrower.
        openCat.SetBounds(metaX, GetPanelHeight(lookPage) + 86, Math.Min(200, metaW), 40);
        openCat.Click += (_, _) => ShowCatalogClassic(null);
        lookPage.Controls.Add(openCat);
        // curImg is cleared before RefreshThemeCard fills the card from the current theme.
        ui.curImg = null;
        ui.RefreshThemeCard();
        // Moves the cursor down by 148 px: the 126-px preview plus a 22-px gap.
        AddPanelHeight(lookPage, 148);
        // Цвета и вид
        y = ui.AddTextRow(lookPage, "Цвета и вид этих обоев", "Палитра, свой цвет, шрифты и надпись — для темы, которая стоит сейчас.", 200);
        var curSetBtn = StyledButton("Настроить…");
        // Right-aligned buttons share one layout: page width minus the 28-px margin, the 200-px
        // width and 18 px more, placed 2 px above the row's top.
        curSetBtn.SetBounds(lookPage.Width - 28 - 200 - 18, GetPanelHeight(lookPage) - 2, 200, 36);
        curSetBtn.Click += (_, _) => ShowCatalogClassic(CurrentThemeId());
        lookPage.Controls.Add(curSetBtn);
        // The cursor moves down by whichever is taller, the text row or the 36-px button, plus a
        // 20-px gap; the system rows below repeat this.
        AddPanelHeight(lookPage, Math.Max(y, 36) + 20);
        // обои сменились — сводка догоняет; при закрытии окна подписка снимается
        ui.onTheme = ui.ScheduleThemeRefresh;
        ThemeChanged += ui.onTheme;
        ui.HostForm.FormClosed += ui.HandleThemeFormClosed;
        // Датчики и плитки
        var sensorsPage = ui.AddPage("Датчики", "Температура берётся только с настоящего датчика. Нет датчика — прочерк, без оценок.");
        ui.AddToggle(sensorsPage, "Показывать температуру", null, CfgBool(cfg, "showTemp", true), ui.SetShowTemp);
        ui.AddToggle(sensorsPage, "Мини-графики в плитках", null, CfgBool(cfg, "showGraphs", true), ui.SetShowGraphs);
        string[] metricNames = ["Авто", "Температура, °C", "Нагрузка, %"];
        // The combo index for each tile comes from EngineDefaults.TileMetric, in the order Auto,
        // temperature, load.
        ui.AddComboRow(sensorsPage, "Плитка процессора показывает", "Авто: температура, если есть датчик.", metricNames, EngineDefaults.TileMetric(cfg, "tileMetricCpu"), ui.SetTileMetricCpu, 250);
        ui.AddComboRow(sensorsPage, "Плитка видеокарты показывает", null, metricNames, EngineDefaults.TileMetric(cfg, "tileMetricGpu"), ui.SetTileMetricGpu, 250);
        ui.AddToggle(sensorsPage, "Клик по обоям", "Плитки нажимаются мышью. Слегка нагружает систему.", EngineDefaults.ClickThrough(cfg), ui.SetClickThrough);
        // Мониторы — карта и главный блок
        var monitorsPage = ui.AddPage("Мониторы", "Тема рисуется на каждом мониторе отдельно. Логотип, часы и датчики — на главном, на остальных — фон и часы.");
        // The monitor list is refreshed before the map and the combo read from it; the map gets
        // its own list copy built by ToList.
        RefreshMonitors();
        ui.map = new MonitorMap { Left = 28, Top = GetPanelHeight(monitorsPage), Width = monitorsPage.Width - 56 - 18, Height = 150, Monitors = monitors.ToList(), Main = MainMonitorIndex() };
        monitorsPage.Controls.Add(ui.map);
        AddPanelHeight(monitorsPage, 150 + 16);
        var mainNames = new List<string> { "Авто (основной монитор Windows)" };
        for (int i = 0; i < monitors.Count; i++) mainNames.Add($"Монитор {i + 1} — {monitors[i].W}×{monitors[i].H}{(monitors[i].Primary ? " (основной)" : "")}");
        // mainScreen holds "auto" or a zero-based monitor index, and combo item 0 is Auto, so the
        // index is shifted by one. With 3 monitors, "1" selects item 2, while "auto", "5" or a
        // negative number selects item 0.
        int mainIdx = int.TryParse(CfgStr(cfg, "mainScreen", "auto"), out int ms) && ms >= 0 && ms < monitors.Count ? ms + 1 : 0;
        ui.AddComboRow(monitorsPage, "Главный блок на мониторе", null, mainNames.ToArray(), mainIdx, ui.SetMainScreen, 300);

        // Экономия
        var savingPage = ui.AddPage("Экономия", "Когда игра или видео открыты на весь экран, анимация на этом мониторе встаёт на паузу. Когда закрыты все мониторы или экран заблокирован — обои не рисуются совсем.");
        ui.AddComboRow(savingPage, "Анимация", "Лёгкое движение — умолчание: почти не нагружает видеокарту.",
            ["Без анимации (экономно)", "Лёгкое движение (рекомендуется)", "Полная анимация"],
            CfgInt(cfg, "perfMode", 1), ui.SetPerfMode, 250);
        ui.AddComboRow(savingPage, "На батарее", "Для ноутбуков.",
            ["Экономно: без анимации", "Пауза: обои застывают", "Как от сети"],
            PowerPolicy.Mode(cfg), ui.SetBatteryMode, 250);
        ui.AddComboRow(savingPage, "Видеокарта для отрисовки", "Программный режим — если обои тормозят на встроенном видео Intel.",
            ["Авто (рекомендуется)", "Всегда видеокарта", "Программный"],
            GpuModeIndex((string)(cfg["gpuMode"] ?? "auto")!), ui.SetGpuMode, 250);

        // Система
        var systemPage = ui.AddPage("Система", null);
        var auto = AutostartEnabled();
        // If the task state is unknown, the toggle is shown off and disabled, with a reinstall
        // hint.
        ui.AddToggle(systemPage, "Запускать вместе с Windows", auto is null ? "Задача автозапуска не найдена — переустановите программу." : "Обои появятся сами после входа в систему.",
            auto ?? false, v =>
        {
            if (!SetAutostart(v)) Info("Не удалось изменить автозапуск. Подробности в журнале engine.log.");
        }).Enabled = auto.HasValue;
        y = ui.AddTextRow(systemPage, $"Версия {AppVersion}", "Обновления проверяются автоматически при запуске.", 200);
        var updBtn = StyledButton("Проверить обновления");
        updBtn.SetBounds(systemPage.Width - 28 - 200 - 18, GetPanelHeight(systemPage) - 2, 200, 36);
        updBtn.Click += async (_, _) => await CheckUpdate(interactive: true);
        systemPage.Controls.Add(updBtn);
        AddPanelHeight(systemPage, Math.Max(y, 36) + 20);
        y = ui.AddTextRow(systemPage, "Папка с темами", "Для своих картинок и тем.", 200);
        var folderBtn = StyledButton("Открыть папку");
        folderBtn.SetBounds(systemPage.Width - 28 - 200 - 18, GetPanelHeight(systemPage) - 2, 200, 36);
        folderBtn.Click += (_, _) => Open(CONTENT);
        systemPage.Controls.Add(folderBtn);
        AddPanelHeight(systemPage, Math.Max(y, 36) + 20);
        y = ui.AddTextRow(systemPage, "Новое окно настроек", "Окно 1.6 с каталогом, «Здоровьем ПК» и новостями.", 200);
        var new16Btn = StyledButton("Открыть новое");
        new16Btn.SetBounds(systemPage.Width - 28 - 200 - 18, GetPanelHeight(systemPage) - 2, 200, 36);
        new16Btn.Click += ui.SwitchToNewUi;
        systemPage.Controls.Add(new16Btn);
        AddPanelHeight(systemPage, Math.Max(y, 36) + 20);
        y = ui.AddTextRow(systemPage, "Магазин BRITEREX", SHOP_PHONE + " · " + SHOP_ADDR, 200);
        var aboutBtn = StyledButton("О программе");
        aboutBtn.SetBounds(systemPage.Width - 28 - 200 - 18, GetPanelHeight(systemPage) - 2, 200, 36);
        aboutBtn.Click += (_, _) => ShowAbout();
        systemPage.Controls.Add(aboutBtn);
        AddPanelHeight(systemPage, Math.Max(y, 36) + 20);

        // The first tab is selected before the form is shown.
        ui.SelectTab(0);
        ui.HostForm.FormClosed += ui.HandleLogoFormClosed;
        // Stored so that later calls to this method bring this window forward instead of building
        // another.
        settingsForm = ui.HostForm;
        ui.HostForm.Show();
        ui.HostForm.Activate();
    }

    // -------------------------- саморазбор окна --------------------------
    static bool Selftest => selftestDir is not null;
    static void SelftestLog(string line)
    {
        Log("SELFTEST " + line);
        // Write errors on the self-test file are ignored; the line has already gone to the main
        // log.
        try { File.AppendAllText(Path.Combine(selftestDir!, "selftest.txt"), line + Environment.NewLine); } catch { }
    }

    // ---------------------------- мелкие узоры 1.6 ---------------------------
    // Высота текста в ширину w — чтобы считать высоту карточки до рисования.
    static int TextH(string t, Font font, int w) =>
        TextRenderer.MeasureText(t ?? "",
            font, new Size(Math.Max(40, w), 0), TextFormatFlags.WordBreak).Height + 2;

    // Цветная бирка; возвращает x для следующей.
    static int Badge(Graphics g, string text, Color bg, Color fg, int x)
    {
        using var font = new Font("Segoe UI", 8f, FontStyle.Bold);
        var sz = TextRenderer.MeasureText(text, font);
        // Each badge is 20 px high at y = 8, padded 8 px beyond the text width, with corners of
        // radius 10.
        var rc = new Rectangle(x, 8, sz.Width + 8, 20);
        using (var path = VelveroToggle.Round(rc, 10))
        using (var b = new SolidBrush(bg))
            g.FillPath(b, path);
        TextRenderer.DrawText(g, text, font, rc, fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // Leaves a 6-px gap: text 30 px wide drawn at x = 10 fills 10..48 and returns 54.
        return rc.Right + 6;
    }

    /// <summary>
    /// Chooses a Russian noun form from the last digits: 1, 21 and 101 give one; 2–4, 22 and 34
    /// give few; 11–14, 5–20 and 25 give many. Negative n gives negative remainders and so always
    /// falls to many.
    /// </summary>
    static string Plural(int n, string one, string few, string many)
    {
        int m10 = n % 10, m100 = n % 100;
        if (m10 == 1 && m100 != 11) return one;
        if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
        return many;
    }
}
