/*
 * Handles the JSON messages that the HTML settings window posts through WebView2, and supplies a
 * few palette and theme helpers. OnUiMessage reads each message's "k" field and hands it to a
 * handler. Handlers for "set", "theme" and "act" go to UiSet, UiPickTheme and UiAction. Each
 * change reads the config, edits it and writes it back. The new state is then pushed to the
 * wallpaper view (only while `ready`) and to the settings page (via PostToUi). SelftestV16 drives
 * the same window and handlers end to end, saving section screenshots and cycling quality modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SylaNo.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

sealed partial class Program
{
    // --- Окно настроек (HTML) ---
    static void OnUiMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Any exception while handling a message is logged and swallowed, so one bad message
        // cannot escape the WebView2 event handler.
        try
        {
            string raw = null;
            // TryGetWebMessageAsString throws when the page posted a non-string message; the empty
            // catch leaves raw null, and the message is dropped.
            try { raw = e.TryGetWebMessageAsString(); } catch { }
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Valid JSON that is not an object, such as an array or a number, becomes null through
            // the cast and is ignored; malformed JSON throws and reaches the outer catch.
            var o = JsonNode.Parse(raw) as JsonObject;
            if (o == null) return;
            // An unknown or missing "k" matches no case, so nothing happens.
            var k = JsonConfig.GetString(o, "k", "");
            switch (k)
            {
                case "ready":
                    // The page has loaded: the full state is sent first, then any section that was
                    // requested before the page was ready.
                    uiReady = true;
                    PostToUi("btcui.state(" + BuildUiState().ToJsonString() + ")");
                    if (uiPendingSection != null)
                    {
                        // JsonValue.Create plus ToJsonString turns the section name into a quoted,
                        // escaped JavaScript string literal for the btcui.go call.
                        PostToUi("btcui.go(" + JsonValue.Create(uiPendingSection)!.ToJsonString() + ")");
                        // Cleared so the pending jump is made only once.
                        uiPendingSection = null;
                    }
                    break;
                case "palette":
                    {
                        string tid = JsonConfig.GetString(o, "theme", "");
                        string val = JsonConfig.GetString(o, "value", "");
                        var th = LoadThemes().FirstOrDefault(x => x.Id == tid);
                        // An unknown theme or a value longer than 40 characters is dropped
                        // silently; the value "default" is saved as an empty string, which
                        // SavePalette logs as the designed palette.
                        if (th == null || val.Length > 40) return;
                        // A value starting with "custom:" must be exactly custom:# plus six hex
                        // digits, for example "custom:#1A2b3C"; other values go on to
                        // ThemePalettes.Set together with the theme's presets.
                        if (val.StartsWith("custom:") && !Regex.IsMatch(val, "^custom:#[0-9a-fA-F]{6}$")) return;
                        SavePalette(tid, val == "default" ? "" : val, th.Palettes);
                        break;
                    }
                case "themeOpt":
                    {
                        string tid = JsonConfig.GetString(o, "theme", "");
                        string sid = JsonConfig.GetString(o, "id", "");
                        string val = JsonConfig.GetString(o, "value", "");
                        // A missing "screen" key gives null; when it is present, the log shows it
                        // one-based, so screen 0 is logged as monitor 1.
                        int? screen = o["screen"] == null ? (int?)null : JsonConfig.GetInt(o, "screen", -1);
                        var th = LoadThemes().FirstOrDefault(x => x.Id == tid);
                        var setting = th?.Settings.FirstOrDefault(x => x.Id == sid);
                        if (setting == null) return;
                        var cfg = ReadConfig();
                        // When ThemeSetting.Set rejects the value, the config is not written and
                        // only a log line remains.
                        if (!ThemeSetting.Set(cfg, tid, setting, val, screen))
                        {
                            Log("настройка темы отклонена: " + tid + "/" + sid + "=" + val);
                            return;
                        }
                        WriteConfig(cfg);
                        // The wallpaper gets the new config only when the engine is ready and the
                        // edited theme is the active one.
                        if (ready && tid == CurrentThemeId()) PushConfig();
                        Log("настройка темы: " + tid + "/" + sid + (screen.HasValue ? "[монитор " + (screen.Value + 1) + "]" : "") + " = " + val);
                        break;
                    }
                case "health":          // опрос датчиков для окна: включить/выключить
                    // If sensor data is already cached, it is posted at once instead of waiting
                    // for the next poll.
                    healthWanted = JsonConfig.GetBool(o, "on", false);
                    if (healthWanted && lastHealthJson != null)          // готовое — без ожидания
                        PostToUi("btcui.health(" + lastHealthJson + ")");
                    break;
                case "theme":
                    UiPickTheme(JsonConfig.GetString(o, "id", ""));
                    break;
                case "set":
                    UiSet(o["patch"] as JsonObject);
                    break;
                case "act":
                    UiAction(JsonConfig.GetString(o, "name", ""), o);
                    break;
            }
        }
        catch (Exception ex) { Log("окно настроек: сообщение: " + ex.Message); }
    }

    // set {patch}. Ключ, не прошедший UiKeys.IsValid, отклоняется с записью в лог.
    // quality ≠ auto дополнительно выставляет perfMode.
    static void UiSet(JsonObject patch)
    {
        // A missing patch, or a "patch" that is not a JSON object, arrives here as null and is
        // ignored.
        if (patch == null) return;
        var o = ReadConfig();
        bool restart = false, moved = false, battery = false, any = false, quality = false;
        // ToList snapshots the pairs first. DeepClone is needed because a JsonNode can have only
        // one parent, and each value still belongs to the patch.
        foreach (var kv in patch.ToList())
        {
            if (!UiKeys.IsValid(kv.Key, kv.Value)) { Log("окно настроек: ключ отклонён: " + kv.Key); continue; }
            o[kv.Key] = kv.Value.DeepClone();
            any = true;
            if (kv.Key == "perfMode") o["perfModeUser"] = true;     // выбран пользователем
            if (kv.Key == "quality")
            {
                var v = kv.Value.ToString();
                // A fixed quality such as "max" derives perfMode through QualityPolicy and marks
                // it as the user's choice, while "auto" clears that mark. If one patch holds both
                // perfMode and quality, whichever key comes later sets perfMode.
                if (v != "auto") { o["perfMode"] = QualityPolicy.PerfMode(QualityPolicy.Fixed(v)); o["perfModeUser"] = true; }
                else o["perfModeUser"] = false;    // вернулись в авто
                quality = true;                    // пересчёт ниже
            }
            if (UiKeys.NeedRestart.Contains(kv.Key)) restart = true;
            if (kv.Key == "mainScreen") moved = true;
            if (kv.Key == "batteryMode") battery = true;
        }
        // When no key passed validation, nothing is written or pushed.
        if (!any) return;
        WriteConfig(o);
        if (ready) { PushConfig(); PushState(); }
        if (moved) PushScreens();
        // The power source is checked right away rather than on the next timer tick.
        if (battery) CheckPowerSource();            // сразу, не ждать таймера
        if (quality || battery)
        {
            // The governor is reset before the recompute; the reason passed in depends on whether
            // quality or battery triggered it.
            qualityGovernor.Reset(); QualityRecompute(quality ? "выбор в окне" : "настройка батареи"); PushUiState();
        }
        // The restart notice is posted last, after the new state has already been pushed.
        if (restart) PostToUi("btcui.needRestart()");
    }

    // Выбор темы id: нет в каталоге — ничего; нужен новый движок — отказ с тостом.
    static void UiPickTheme(string id)
    {
        // An id that is not in the catalogue is ignored.
        var th = LoadThemes().FirstOrDefault(x => x.Id == id);
        if (th == null) return;
        if (th.NeedsNewerEngine(new Version(AppVersion)))
        { UiToast("Этим обоям нужна более новая версия программы — нажмите «Проверить обновления»"); return; }
        string prev = CurrentThemeId();
        // Re-picking the current theme skips the config write and navigation, but still refreshes
        // the UI state and shows the toast.
        if (th.Id != prev)
        {
            var o = ReadConfig();
            // SwitchTheme also gets the previous id, which the "revertTheme" action later uses to
            // go back.
            ThemePalettes.SwitchTheme(o, th.Id, prev);
            WriteConfig(o);
            NavigateContent();        // обои меняются сразу
            Log("тема: " + th.Id + " (окно настроек)");
            // Subscribers are told only after the config is written and navigation has started.
            ThemeChanged?.Invoke();
        }
        PushUiState();
        UiToast("Установлено: " + th.Name);
    }

    /// <summary>
    /// Runs named "act" commands from the page; o is the whole message, which some actions read for
    /// extra fields, and unknown names do nothing.
    /// </summary>
    static void UiAction(string name, JsonObject o)
    {
        switch (name)
        {
            case "close":
                uiForm?.Close();
                break;
            case "restartEngine":
                RestartEngine();
                break;
            case "reload":
                // The reload happens only when the engine is ready, yet the toast is shown either
                // way.
                if (ready) web.CoreWebView2.Reload();   // без перезапуска процесса
                UiToast("Обои перезагружены");
                break;
            case "update":
                CheckUpdate(true);
                break;
            case "folder":
                Open(CONTENT);
                break;
            case "taskbar":
                try { ShowTaskbarSettings(); }
                catch (Exception ex) { UiToast("Не удалось открыть оформление панели"); Log("ShowTaskbarSettings: " + ex.Message); }
                break;
            case "eyedropper":          // пипетка: цвет с экрана в свою палитру темы
                {
                    // The "theme" field defaults to the active theme.
                    string tid = JsonConfig.GetString(o, "theme", CurrentThemeId());
                    var th = LoadThemes().FirstOrDefault(x => x.Id == tid);
                    // Only themes that allow a custom palette accept a picked colour.
                    if (th == null || !th.CustomPalette) break;
                    Color? picked = null;
                    try
                    {
                        // The settings window is hidden and given time to disappear, via DoEvents
                        // plus 250 ms, so it is off screen before the picker opens.
                        uiForm?.Hide();
                        Application.DoEvents();
                        Thread.Sleep(250);
                        using (var picker = new ScreenColorPicker())
                        {
                            picker.ShowDialog();
                            // Picked stays without a value when no colour was chosen, and then
                            // nothing is saved.
                            picked = picker.Picked;
                        }
                    }
                    catch (Exception ex) { Log("пипетка: " + ex.Message); }
                    finally
                    {
                        // The finally block brings the window back even when the picker failed;
                        // errors here are ignored.
                        try { uiForm?.Show(); uiForm?.Activate(); } catch { }
                    }
                    if (!picked.HasValue) break;
                    SavePalette(tid, ThemePalettes.CustomValue(picked.Value.R, picked.Value.G, picked.Value.B), th.Palettes);
                    PushUiState();
                    UiToast("Цвет взят с экрана");
                    break;
                }
            case "about":
                ShowAbout();
                break;
            case "licenses":
                ShowLicenses();
                break;
            case "credits":
                try
                {
                    // Any failure while preparing or opening the credits file is ignored silently.
                    EnsureCredits();
                    Open(CreditsPath);
                }
                catch { }
                break;
            case "uninstall":
                try { ConfirmAndUninstall(); } catch (Exception ex) { Log("ConfirmAndUninstall: " + ex.Message); }
                break;
            case "classic":
                ShowSettingsClassic();
                break;
            case "classicCatalog":
                ShowCatalogClassic(null);
                break;
            case "revertTheme":
                {
                    var cfg = ReadConfig();
                    var cur = CurrentThemeId();
                    // A theme id counts as available only if CONTENT/<id>/index.html exists; false
                    // means there is nothing to revert to, and the config is left unwritten.
                    if (!ThemePalettes.RevertTheme(cfg, id => File.Exists(Path.Combine(CONTENT, id, "index.html")), cur))
                    { UiToast("Прежних обоев нет"); break; }
                    WriteConfig(cfg);
                    NavigateContent();
                    ThemeChanged?.Invoke();
                    PushUiState();
                    UiToast("Вернули прежние обои");
                    break;
                }
            case "autostart":
                {
                    bool on = JsonConfig.GetBool(o, "on", true);
                    // The UI state is re-sent only when the autostart change fails.
                    if (SetAutostart(on)) UiToast(on ? "Обои будут запускаться вместе с Windows" : "Автозапуск выключен");
                    else { UiToast("Не удалось изменить автозапуск"); PushUiState(); }
                    break;
                }
            case "service":
                Open(SHOP_SITE);
                break;
            case "serviceDone":
                {
                    var cfg = ReadConfig();
                    // Today's date is stored as yyyy-MM-dd and the "serviceShown" mark is removed;
                    // the reminder interval shown comes from ServiceReminder.Months.
                    cfg["serviceLast"] = DateTime.Today.ToString("yyyy-MM-dd");     // что сделали — отсюда считаем
                    cfg.Remove("serviceShown");
                    WriteConfig(cfg);
                    UiToast("Отметили: обслуживание сегодня. " + "Напомним через " + ServiceReminder.Months(cfg) + " мес.");
                    PushUiState();
                    break;
                }
            case "openNews":                // строка меню «Последние новости»
                {
                    var u = JsonConfig.GetString(o, "url", "");
                    // Only URLs accepted by SignedNews.IsAllowedUrl are opened.
                    if (SignedNews.IsAllowedUrl(u)) Open(u);
                    break;
                }
            case "newsSeen":                // пометка «прочитано»
                {
                    var cfg = ReadConfig();
                    // A missing or non-array "newsSeen" starts a new array.
                    var seen = cfg["newsSeen"] as JsonArray ?? new JsonArray();
                    // The set of stored ids stops duplicates, and new ids are appended in
                    // newsItems order.
                    var have = seen.Select(x => x?.ToString()).ToHashSet();
                    foreach (var it in newsItems)
                    {
                        var id = it?["id"]?.ToString();
                        if (id != null && !have.Contains(id)) seen.Add(id);
                    }
                    while (seen.Count > 100) seen.RemoveAt(0);    // файл не пухнет
                    cfg["newsSeen"] = seen;
                    WriteConfig(cfg);
                    break;
                }
            case "copyPhone":
                // Clipboard failures are ignored, and then no toast is shown.
                try { Clipboard.SetText(Program.SHOP_PHONE); UiToast("Телефон скопирован: " + Program.SHOP_PHONE); } catch { }
                break;
            case "uiClassicOn":             // вернуться к классическому окну
                {
                    // The classic mode is saved before the HTML window closes and the classic one
                    // opens.
                    var c = ReadConfig(); c["uiClassic"] = true; WriteConfig(c);
                    uiForm?.Close();
                    ShowSettingsClassic();
                    break;
                }
        }
    }

    // --- Самопроверка окна настроек: снимки разделов и проверка качества ---
    static async Task SelftestV16()
    {
        // Logs each GPU adapter with load, VRAM and temperature, and marks the one whose index
        // equals GpuMonitor.Active.
        SelftestLog("видеокарты: " + (GpuMonitor.Adapters.Count == 0 ? "нет данных" : string.Join(" | ", GpuMonitor.Adapters.Select((a, k) =>
            $"{a.Name} [{a.Luid}] {(a.Discrete ? "дискр." : "встр.")} {a.Load:0}% vram={(a.VramUsedGB.HasValue ? a.VramUsedGB.Value.ToString("0.0") + "/" + a.VramTotalGB.Value.ToString("0.0") : "—")} t={(a.Temp.HasValue ? a.Temp.Value.ToString("0") : "—")}{(k == GpuMonitor.Active ? " АКТИВНАЯ" : "")}"))));
        var watch = Stopwatch.StartNew();
        CollectData(true);
        SelftestLog("сбор данных с видеокартой: " + watch.ElapsedMilliseconds + " мс");
        // Without content\_ui\index.html the self-test cannot open the window, so it stops here.
        if (!File.Exists(Path.Combine(CONTENT, "_ui", "index.html")))
        { SelftestLog("окно HTML: нет content\\_ui — FAIL"); return; }
        await RefreshNews();
        var cfg = ReadConfig();
        // Forces the HTML window instead of the classic one before opening it.
        cfg["uiClassic"] = false;
        WriteConfig(cfg);
        OpenHtmlUi("wall");
        // Polls up to 40 times at 250 ms, so it waits at most about 10 seconds for the "ready"
        // message.
        for (int i = 0; i < 40 && !uiReady; i++) await Task.Delay(250);
        SelftestLog("окно HTML: " + (uiReady ? "готово" : "НЕ поднялось"));
        if (!uiReady) return;
        await Task.Delay(1500);
        foreach (var sec in new[] { "wall", "look", "quality", "sensors", "monitors", "health", "news", "system" })
        {
            PostToUi("btcui.go('" + sec + "')");
            // The health section waits 6000 ms instead of 1200.
            await Task.Delay(sec == "health" ? 6000 : 1200);
            try
            {
                // Each section is saved as ui_<section>.png in selftestDir; a failed capture is
                // logged and the loop goes on.
                using (var fs = File.Create(Path.Combine(selftestDir, "ui_" + sec + ".png")))
                    await uiWeb.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            }
            catch (Exception ex) { SelftestLog("ui_" + sec + ".png FAIL: " + ex.Message); }
        }
        SelftestLog("качество: " + QualityInfo(null).ToJsonString());
        foreach (var q in new[] { "max", "light", "off", "auto" })
        {
            // Each quality goes through UiSet, the same path the page uses. The wallpaper page's
            // state is then read back by script, and ExecuteScriptAsync returns that result
            // JSON-encoded.
            UiSet(new JsonObject { ["quality"] = q });
            await Task.Delay(1500);
            string page = await web.CoreWebView2.ExecuteScriptAsync("JSON.stringify({body:document.body.className,sx:window.SXA?{light:!!SXA.light,eco:!!SXA.eco,off:!!SXA.off}:null,q:(window.VELVERO&&VELVERO.config&&VELVERO.config.quality)||(window.SXA&&SXA.q)||null})");
            SelftestLog("качество " + q + " → " + QualityPolicy.Label(EffectiveQuality(null)) + ": " + page);
            if (q == "auto")
            {
                PostToUi("btcui.go('quality')");
                await Task.Delay(1200);
                try
                {
                    using (var fs = File.Create(Path.Combine(selftestDir, "ui_quality_auto.png")))
                        await uiWeb.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                }
                catch { }
            }
        }
        // The "update" key is expected to be rejected by UiKeys.IsValid; it is sent in the same
        // patch as an ordinary key, and the check reads the config afterwards.
        UiSet(new JsonObject { ["update"] = "x", ["perfMode"] = 1 });
        SelftestLog("окно HTML: запрет чужих ключей — " + (ReadConfig()["update"] is JsonValue ? "ПЛОХО" : "ок"));
        // Counts the theme cards, the current card and the pills in the settings page for the log.
        string counts = await uiWeb.CoreWebView2.ExecuteScriptAsync("JSON.stringify({cards:document.querySelectorAll('.card').length,cur:document.querySelectorAll('.card.cur').length,pills:document.querySelectorAll('.pill').length})");
        SelftestLog("окно HTML: снимки ui_*.png; " + counts);
        uiForm?.Close();
        await Task.Delay(300);
    }

    /// <summary>
    /// Raised after a theme pick or revert has been written to the config.
    /// </summary>
    static event Action ThemeChanged;

    static string CurrentThemeId()
    {
        // The theme id is the name of the folder that holds the active index file, for example
        // themes/aurora/index.html gives "aurora".
        return Path.GetFileName(Path.GetDirectoryName(ActiveIndex()));
    }

    static Color HexColor(string h)
    {
        // A string ColorTranslator cannot parse gives gray instead of an exception.
        try { return ColorTranslator.FromHtml(h); }
        catch { return Color.Gray; }
    }

    /// <summary>
    /// Does a read-modify-write of the config; an empty value is logged as the designed palette.
    /// </summary>
    static void SavePalette(string themeId, string value, IReadOnlyList<PalettePreset> presets)
    {
        var o = ReadConfig();
        ThemePalettes.Set(o, themeId, value, presets);
        WriteConfig(o);
        if (ready) PushConfig();
        Log("палитра: " + themeId + " → " + (string.IsNullOrEmpty(value) ? "как задумано" : value));
    }

    /// <summary>
    /// Builds a palette section in a new host panel inside pg. When no width is given, it uses
    /// pg.Width - 74, so 600 gives 526. The return value is the panel height after RebuildPalettes.
    /// </summary>
    static int BuildPaletteBlock(Panel pg, int top, Form owner,
        Action<string> onPick = null, int left = 28, int width = -1, bool withPrevButton = true)
    {
        var section = new PaletteSection();
        section.onPick = onPick;
        section.owner = owner;
        section.withPrevButton = withPrevButton;
        section.host = new Panel { Left = left, Top = top, Width = width > 0 ? width : pg.Width - 56 - 18, BackColor = pg.BackColor };
        pg.Controls.Add(section.host);
        section.images = new List<Image>();
        // The section is hooked to the owner form's close event, which runs its OnOwnerClosed.
        section.owner.FormClosed += section.OnOwnerClosed;
        section.RebuildPalettes();
        // The static paletteRefresh is overwritten, so it always points at the most recently built
        // palette block.
        paletteRefresh = section.RefreshPalettes;
        return section.host.Height;
    }

}
