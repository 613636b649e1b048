/*
 * Opens the settings and wallpaper catalog windows, choosing between a classic WinForms catalog
 * and an HTML page hosted in WebView2 based on a config flag and on whether the HTML page exists
 * on disk. ShowSettings and ShowCatalog pick the route; the HTML route creates one form, starts
 * WebView2 when that form loads, and falls back to the classic window if either step throws.
 * Scripts reach the page through PostToUi, which is gated by the shared uiReady flag and runs on
 * the form's thread. BuildUiState assembles the JSON snapshot of themes, categories, monitors and
 * allowed config keys that PushUiState sends. Both windows are kept in static fields, so a second
 * open request only activates the existing window.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using SylaNo.Core;
using LibreHardwareMonitor.Hardware;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

sealed partial class Program
{
    /// <summary>
    /// State for the classic catalog lives in a CatalogPage object; its methods are stored in the
    /// static catalogOpenDetail and catalogBack delegates, so code outside this method can drive
    /// the open window.
    /// </summary>
    static void ShowCatalogClassic(string detailsFor = null)
    {
        var page = new CatalogPage();
        page.detailsFor = detailsFor;
        // If a catalog window already exists, the page built just above is abandoned, and a
        // requested theme is opened through the delegate saved by the first call.
        if (catalogForm != null && !catalogForm.IsDisposed)
        {
            catalogForm.Activate();
            if (page.detailsFor != null) catalogOpenDetail?.Invoke(page.detailsFor);
            return;
        }
        // Sort takes the seen set, so it is read from config before the themes are ordered.
        page.seen = ThemeCatalog.ReadSeen(ReadConfig());
        page.themes = ThemeCatalog.Sort(LoadThemes(), page.seen);
        page.current = CurrentThemeId();
        page.engineV = new Version(AppVersion);
        page.images = new List<Image>();

        // The layout below uses absolute coordinates for this 1040x700 size: each step panel
        // starts at 92 and is 608 high, so it ends exactly at 700.
        page.Owner = StyledForm("Каталог обоев — BRITEREX", 1040, 700);
        page.Owner.Font = new Font("Segoe UI", 10f);

        page.title = new Label { Left = 28, Top = 18, Width = 600, Height = 38, ForeColor = TEXT, Font = new Font("Segoe UI Semibold", 18f) };
        page.sub = new Label { Left = 30, Top = 58, Width = 700, Height = 22, ForeColor = MUTE };
        page.steps = new StepBar { Left = 712, Top = 26 };
        page.Owner.Controls.Add(page.title);
        page.Owner.Controls.Add(page.sub);
        page.Owner.Controls.Add(page.steps);

        // Первый экран — каталог: линия категорий над сеткой миниатюр
        page.step1 = new Panel { Left = 0, Top = 92, Width = 1040, Height = 608, BackColor = BG };
        page.chips = new FlowLayoutPanel
        {
            Left = 22, Top = 4, Width = 780, Height = 40,
            BackColor = BG, WrapContents = false
        };
        var btnUpdate = StyledButton("Проверить обновления", false);
        btnUpdate.SetBounds(802, 2, 210, 36);
        btnUpdate.Click += async (_, _) => await CheckUpdate(true);
        // Прокручиваемая сетка миниатюр
        page.grid = new FlowLayoutPanel
        {
            Left = 14, Top = 52, Width = 1020, Height = page.step1.Height - 60,
            AutoScroll = true, BackColor = BG, Padding = new Padding(4, 0, 4, 8)
        };
        page.step1.Controls.Add(page.chips);
        page.step1.Controls.Add(btnUpdate);
        page.step1.Controls.Add(page.grid);
        page.Owner.Controls.Add(page.step1);

        // Второй экран — настройки своего обоя
        page.step2 = new Panel { Left = 0, Top = 92, Width = 1040, Height = 608, BackColor = BG, Visible = false };
        page.Owner.Controls.Add(page.step2);

        page.cards = new List<ThemeCardControl>();
        page.filter = "all";   // фильтр по категории
        catalogOpenDetail = page.ShowThemeById;
        catalogBack = page.ShowCatalogStep;

        // Chips and cards are built before switching to the catalog step, and a requested theme is
        // looked up only afterwards, so its details open on top of a filled catalog.
        page.RebuildChips();
        page.RebuildCards();
        page.ShowCatalogStep();
        if (page.detailsFor != null)
        {
            var theme = page.themes.FirstOrDefault(page.IsDetailsTheme);
            if (theme != null) page.ShowThemeDetails(theme);
        }
        page.Owner.FormClosed += page.OnFormClosed;
        // catalogForm is assigned only after the window is fully built, so the reuse check at the
        // top of this method never finds a half-built form.
        catalogForm = page.Owner;
        page.Owner.Show();
        page.Owner.Activate();
    }

    /// <summary>
    /// This is true when the uiClassic config flag is set or the HTML page is missing. The config
    /// is read again on every evaluation.
    /// </summary>
    static bool UiClassic => CfgBool(ReadConfig(), "uiClassic", false) || !File.Exists(Path.Combine(CONTENT, "_ui", "index.html"));

    static void ShowSettings() => ShowSettings(null);

    /// <summary>
    /// On the classic route only the "wall" section is acted on, by opening the catalog; any other
    /// section opens classic settings. The catch covers only errors thrown synchronously by
    /// OpenHtmlUi, because WebView2 startup fails later inside InitUiWeb, which has its own
    /// fallback.
    /// </summary>
    static void ShowSettings(string section)
    {
        if (UiClassic)
        {
            if (section == "wall") { ShowCatalogClassic(); return; }
            ShowSettingsClassic();
            return;
        }
        try { OpenHtmlUi(section); }
        catch (Exception e) { Log("окно настроек HTML: " + e.Message + " — открываю старое"); ShowSettingsClassic(); }
    }

    static void ShowCatalog(string detailsFor = null)
    {
        // The HTML route ignores detailsFor and only opens the "wall" section.
        if (UiClassic) { ShowCatalogClassic(detailsFor); return; }
        ShowSettings("wall");
    }
    static void ShowGallery() => ShowCatalog();

    // ==================================================================
    // Окно настроек: WebView2 + _ui/index.html
    // ==================================================================
    static void OpenHtmlUi(string section)
    {
        // For an existing window the section is applied only if the page is ready; otherwise the
        // request is dropped. The section is JSON-encoded, so quotes in it cannot break the
        // script.
        if (uiForm != null && !uiForm.IsDisposed)
        {
            uiForm.Activate();
            if (section != null && uiReady) PostToUi("btcui.go(" + JsonValue.Create(section).ToJsonString() + ")");
            return;
        }
        // For a new window the section is kept in uiPendingSection, and uiReady is cleared so
        // PostToUi drops scripts until the flag is set again.
        uiPendingSection = section;
        uiReady = false;
        var f = FormDarkExt.WithDarkTitle(new Form
        {
            Text = "BRITEREX · Живые обои",
            ClientSize = new Size(1180, 780),
            StartPosition = FormStartPosition.CenterScreen,
            BackColor = Color.FromArgb(9, 9, 14),
            Icon = appIcon,
            MinimumSize = new Size(900, 600),
            AutoScaleMode = AutoScaleMode.Dpi
        });
        var w = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(9, 9, 14) };
        f.Controls.Add(w);
        uiForm = f;
        uiWeb = w;
        // On close, every theme currently loaded is marked as seen in config, so none of them
        // shows as new next time. Config errors are swallowed so the cleanup still runs, and the
        // static references are cleared so the next call builds a fresh window.
        f.FormClosed += (_, _) =>
        {
            healthWanted = false;
            uiReady = false;
            try
            {
                var cfg = ReadConfig();
                var seen = ThemeCatalog.ReadSeen(cfg);
                foreach (var t in LoadThemes()) seen.Add(t.Id);
                ThemeCatalog.WriteSeen(cfg, seen);
                WriteConfig(cfg);
            }
            catch { }
            try { w.Dispose(); } catch { }
            uiForm = null;
            uiWeb = null;
        };
        // WebView2 is started on Load, after the form exists, so Close and the fallback in
        // InitUiWeb work on a created form.
        f.Load += async (_, _) => await InitUiWeb(f, w);
        f.Show();
        f.Activate();
    }

    static async Task InitUiWeb(Form f, WebView2 w)
    {
        try
        {
            // A shared environment in webEnv is reused when present; otherwise a new one is
            // created with its user data folder under BASE/wv2.
            var env = webEnv;
            if (env == null)
            {
                var options = new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = BuildBrowserArgs() };
                env = await CoreWebView2Environment.CreateAsync(RuntimeDir(), Path.Combine(BASE, "wv2"), options);
            }
            await w.EnsureCoreWebView2Async(env);
            var settings = w.CoreWebView2.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.IsBuiltInErrorPageEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            // Any navigation that is not a file: URI is cancelled, so links in the page cannot
            // replace the local UI.
            w.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Marking the request handled without supplying a window suppresses every popup.
            w.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            w.CoreWebView2.WebMessageReceived += OnUiMessage;
            w.CoreWebView2.Navigate(new Uri(Path.Combine(CONTENT, "_ui", "index.html")).AbsoluteUri);
        }
        catch (Exception e)
        {
            Log("окно настроек HTML: WebView2 не поднялся (" + e.Message + ") — открываю старое окно");
            try { f.Close(); } catch { }
            ShowSettingsClassic();
        }
    }

    static void PostToUi(string script)
    {
        try
        {
            // The fields are copied to locals because FormClosed can null them at any moment.
            var f = uiForm; var w = uiWeb;
            if (f == null || f.IsDisposed || !f.IsHandleCreated || w == null || !uiReady) return;
            // Readiness is checked again inside the queued call, because the form can close
            // between queuing and running. The script's result is not awaited, and all errors are
            // swallowed.
            f.BeginInvoke(new Action(() =>
            {
                try { if (uiReady && w.CoreWebView2 != null) w.CoreWebView2.ExecuteScriptAsync(script); } catch { }
            }));
        }
        catch { }
    }

    /// <summary>
    /// The text is JSON-encoded to form a valid JavaScript string literal.
    /// </summary>
    static void UiToast(string text) => PostToUi("btcui.toast(" + JsonValue.Create(text).ToJsonString() + ")");
    static void PushUiState()
    {
        if (uiReady) PostToUi("btcui.state(" + BuildUiState().ToJsonString() + ")");
    }

    /// <summary>
    /// Config is read once and shared by every lookup below. Each setting's choices become [value,
    /// label] pairs, and per-screen values are keyed by the monitor index as a string: two monitors
    /// give "0" and "1", and zero monitors still give "0".
    /// </summary>
    static JsonObject BuildUiState()
    {
        var cfg = ReadConfig();
        var seen = ThemeCatalog.ReadSeen(cfg);
        var engineV = new Version(AppVersion);
        var current = CurrentThemeId();
        var themes = ThemeCatalog.Sort(LoadThemes(), seen);
        var tarr = new JsonArray();
        // Per-screen values need the monitor list, so it is refreshed before them (the screen map
        // below uses the same list); with no monitors one slot, index 0, is still written.
        RefreshMonitors();
        foreach (var t in themes)
        {
            var settings = new JsonArray();
            foreach (var s in t.Settings)
            {
                var item = new JsonObject
                {
                    ["id"] = s.Id, ["label"] = s.Label, ["hint"] = s.Hint,
                    ["perScreen"] = s.PerScreen,
                    ["choices"] = new JsonArray(s.Choices.Select(c => (JsonNode)new JsonArray(c.value, c.label)).ToArray())
                };
                if (s.PerScreen)
                {
                    var vals = new JsonObject();
                    for (var i = 0; i < Math.Max(1, monitors.Count); i++)
                        vals[i.ToString()] = ThemeSetting.Get(cfg, t.Id, s, i);
                    item["values"] = vals;
                }
                else item["value"] = ThemeSetting.Get(cfg, t.Id, s);
                settings.Add(item);
            }
            var palettes = new JsonArray(t.Palettes.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.Id,
                ["name"] = p.Name,
                ["swatch"] = new JsonArray(p.Swatch.Select(s => (JsonNode)JsonValue.Create(s)).ToArray()),
                ["preview"] = string.IsNullOrEmpty(p.Preview) ? "" : "../" + t.Id + "/" + p.Preview.Replace('\\', '/'),
                ["hue"] = p.Hue,
                ["sat"] = p.Sat
            }).ToArray());
            var palette = ThemePalettes.Selected(cfg, t.Id);
            var custom = ThemePalettes.CustomColor(palette);
            tarr.Add(new JsonObject {
                ["id"] = t.Id, ["name"] = t.Name, ["cat"] = t.Category, ["catLabel"] = t.CategoryLabel,
                ["desc"] = t.Description ?? "",
                ["preview"] = "../" + t.Id + "/" + t.Preview.Replace('\\', '/'),
                ["weight"] = t.Weight, ["brand"] = t.Brand,
                ["isNew"] = ThemeCatalog.IsNew(t.Id, seen),
                ["locked"] = t.NeedsNewerEngine(engineV),
                ["credit"] = t.PhotoCredit ?? "",
                ["uses"] = new JsonArray(t.Uses.Select(u => (JsonNode)JsonValue.Create(u)).ToArray()),
                ["supports"] = new JsonArray(t.Supports.Select(s => (JsonNode)JsonValue.Create(s)).ToArray()),
                ["sx"] = t.Id.StartsWith("sx-") || t.Id.StartsWith("foto-"),
                ["palettes"] = palettes,
                ["custom"] = t.CustomPalette,
                ["palette"] = ThemePalettes.Effective(palette, t.Palettes, t.CustomPalette)
                    ?? "",
                ["customColor"] = custom.HasValue ? ThemePalettes.CustomValue(custom.Value.Item1, custom.Value.Item2, custom.Value.Item3).Substring("custom:".Length) : "",
                ["accent"] = t.PaletteAccent,
                ["pfilter"] = t.PalettePreviewFilter,
                ["settings"] = settings,
                ["q"] = new JsonObject {
                    ["max"] = t.Quality.MaxDoes + (t.Quality.MaxFps.HasValue ? " · до " + t.Quality.MaxFps + " к/с" : ""),
                    ["light"] = t.Quality.LightDoes + (t.Quality.LightFps.HasValue ? " · " + t.Quality.LightFps + " к/с" : "") }
            });
        }
        var cats = new JsonArray();
        // Categories follow the order of CategoryLabels, and only those with at least one loaded
        // theme are listed.
        foreach (var kv in ThemeInfo.CategoryLabels)
        {
            var n = themes.Count(t => t.Category == kv.Key);
            if (n > 0) cats.Add(new JsonObject { ["id"] = kv.Key, ["label"] = kv.Value, ["count"] = n });
        }
        var prev = CfgStr(cfg, "prevWallpaper", "");
        // A previous wallpaper is offered only if it is set, differs from the current one, and is
        // still among the loaded themes.
        ThemeInfo prevTheme = string.IsNullOrEmpty(prev) || prev == current
            ? null : themes.FirstOrDefault(t => t.Id == prev);
        var mons = new JsonArray();
        for (var i = 0; i < monitors.Count; i++)
            mons.Add(new JsonObject { ["i"] = i, ["x"] = monitors[i].X, ["y"] = monitors[i].Y,
                ["w"] = monitors[i].W, ["h"] = monitors[i].H, ["primary"] = monitors[i].Primary });
        var cfgOut = new JsonObject();
        // Only keys listed in UiKeys.Allowed are exposed. Each value is deep-cloned because a
        // JsonNode can belong to only one parent, and reparenting a node still attached to cfg
        // would throw.
        foreach (var k in UiKeys.Allowed)
            if (cfg[k] != null) cfgOut[k] = cfg[k].DeepClone();
        // These four keys get defaults when absent, so the page always receives a value for them.
        if (cfgOut["perfMode"] == null) cfgOut["perfMode"] = 1;
        if (cfgOut["batteryMode"] == null) cfgOut["batteryMode"] = 0;
        if (cfgOut["mainScreen"] == null) cfgOut["mainScreen"] = "auto";
        if (cfgOut["gpuMode"] == null) cfgOut["gpuMode"] = "auto";
        // autostart is sent as null in selftest mode, and news is cloned for the same
        // single-parent reason as the config values.
        return new JsonObject
        {
            ["version"] = AppVersion,
            ["build"] = "",
            ["quality"] = QualityInfo(cfg),
            ["themes"] = tarr,
            ["cats"] = cats,
            ["current"] = current,
            ["prevTheme"] = prevTheme is null ? null : new JsonObject { ["id"] = prevTheme.Id, ["name"] = prevTheme.Name },
            ["cfg"] = cfgOut,
            ["monitors"] = mons,
            ["mainIndex"] = MainMonitorIndex(),
            ["autostart"] = Selftest ? null : AutostartEnabled(),
            ["news"] = newsItems.DeepClone(),
            ["newsUnseen"] = NewsUnseen(),
            ["service"] = ServiceState(cfg),
            ["shop"] = new JsonObject { ["phone"] = SHOP_PHONE, ["site"] = SHOP_SITE, ["addr"] = SHOP_ADDR },
            ["forkNote"] = forkNote,
            ["selftest"] = Selftest,
            ["taskbarOk"] = TaskbarStyle.IsStyleSupported()
        };
    }
}
