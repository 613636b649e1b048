/*
 * Handles the desktop-side plumbing of the wallpaper host: repairing the autostart task, the
 * per-user uninstall entry and self-uninstall, finding or downloading and signature-checking the
 * WebView2 runtime, firewall rules, and extracting the bundled page content and notice files. It
 * creates the WebView2 environment, handles page messages and recovers from engine crashes by
 * reloading the page or rebuilding the control. It parents the form under the desktop host and
 * uses a low-level mouse hook to repost clicks and wheel events to the page's render window. These
 * parts share the static fields web, form, ready, renderHwnd and the recovery counters. The render
 * window is found only after a navigation completes, and every reload or rebuild clears it first,
 * so the hook forwards nothing in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using static Native;
using static SylaNo.Core.EngineDefaults;
using SylaNo.Core;
using LibreHardwareMonitor.Hardware;

/// <summary>
/// WebView2-оболочка живых обоев.
/// Прикрепляет окно под иконки рабочего стола и рисует в нём страницу обоев.
/// Клики по обоям пробрасывает на страницу. Если браузерный движок погибает,
/// оболочка его пересоздаёт или перезагружает страницу.
/// </summary>
internal sealed partial class Program
{
    /// <summary>
    /// The taskFormat value in config lets later starts skip schtasks entirely. The task is rebuilt
    /// only when it exists and its exported XML lacks TASK_MARKER. The flag is saved only after a
    /// second query confirms the marker, so a failed rebuild is tried again on the next start.
    /// </summary>
    static void RepairAutostartTaskIfNeeded()
    {
        try
        {
            var c = ReadConfig();
            if (CfgStr(c, "taskFormat", "") == TASK_MARKER)
                return; // уже новый формат — выходим без обращений к планировщику
            // Null or whitespace output from the query is taken to mean the task does not exist.
            string xml = RunCapture("schtasks", "/query", "/tn", TASK_NAME, "/xml", "ONE");
            if (string.IsNullOrWhiteSpace(xml))
            {
                Log("task repair: задача не найдена — пропускаю (создастся установщиком)");
                return; // задачи нет — не навязываем
            }
            // An existing task that already carries the marker needs no rebuild, so only the
            // config flag is recorded.
            if (xml.Contains(TASK_MARKER))
            { c["taskFormat"] = TASK_MARKER; WriteConfig(c);  return; } // новый формат — запоминаем
            Log("task repair: обнаружена СТАРАЯ задача автозапуска с опасными умолчаниями Планировщика (остановка при переходе на батарею / лимит 72ч / нет самоподъёма) — пересоздаю");
            CreateAutostartTask();
            string check = RunCapture("schtasks", "/query", "/tn", TASK_NAME, "/xml", "ONE");
            // Config is read again rather than reusing c, so any changes written to it in between
            // are kept.
            if (check != null && check.Contains(TASK_MARKER))
            { c = ReadConfig(); c["taskFormat"] = TASK_MARKER; WriteConfig(c); Log("task repair: ГОТОВО — задача переведена в формат " + TASK_MARKER); }
            else Log("task repair: пересоздание не подтвердилось — попробую при следующем запуске");
        }
        catch (System.Exception e) { Log("RepairAutostartTaskIfNeeded: " + e.Message); }
    }

    // ── запись в "Программы и компоненты" (Параметры → Приложения) ─────────────
    static void RegisterUninstallEntry()
    {
        // If the size calculation fails, the entry is still written with a size of 0. The values
        // come from BuildValues and go under HKCU, so no elevation is needed.
        try
        {
            long sizeKb = 0;
            // Integer division rounds down, so 1,536,000 bytes gives 1500 KB.
            try { sizeKb = DirSizeBytes(InstallDir) / 1024; }
            catch (System.Exception e) { Log("RegisterUninstallEntry dir size: " + e.Message); }
            var entries = UninstallRegistryInfo.BuildValues(
                InstalledExe, InstallDir, AppVersion, SHOP_NAME, SHOP_SITE, sizeKb);
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                UninstallRegistryInfo.SubKeyPath))
            {
                foreach (var kv in entries)
                {
                    // Int values are stored as DWORD and every other value as String, so the kind
                    // matches what BuildValues produced for each key.
                    var kind = kv.Value is int
                        ? Microsoft.Win32.RegistryValueKind.DWord
                        : Microsoft.Win32.RegistryValueKind.String;
                    k.SetValue(kv.Key, kv.Value, kind);
                }
                Log("uninstall registry entry written (" + UninstallRegistryInfo.SubKeyPath + "), size=" + sizeKb + "KB");
            }
        }
        catch (System.Exception e) { Log("RegisterUninstallEntry: " + e.Message); }
    }

    /// <summary>
    /// Removes the whole subkey tree. A missing key is not an error, so repeated uninstalls do
    /// nothing harmful.
    /// </summary>
    static void RemoveUninstallEntry()
    {
        try
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(
                SylaNo.Core.UninstallRegistryInfo.SubKeyPath, throwOnMissingSubKey: false);
            Log("uninstall registry entry removed");
        }
        catch (System.Exception e) { Log("RemoveUninstallEntry: " + e.Message); }
    }

    /// <summary>
    /// Sums the lengths of all files recursively. A null, empty or missing path returns 0. A file
    /// whose length cannot be read is skipped, but an error while enumerating directories goes to
    /// the caller.
    /// </summary>
    static long DirSizeBytes(string path)
    {
        long size = 0;
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
        foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try { size += new FileInfo(f).Length; } catch { }
        }
        return size;
    }

    /// <summary>
    /// Any answer other than Yes cancels the uninstall.
    /// </summary>
    static void ConfirmAndUninstall()
    {
        if (MessageBox.Show(
            "Полностью удалить BRITEREX: живые обои, автозапуск, файрвол-правила и папку установки?\n\nЭто действие нельзя отменить.",
            SHOP_NAME + " · удаление",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The uninstaller is started before this instance shuts down. If it cannot be started, the
        // running engine stays up and the user sees the error.
        try
        {
            // Удаление выполняет установленная копия, если она есть; иначе — текущий exe.
            string exe = File.Exists(InstalledExe) ? InstalledExe : SelfExe;
            Process.Start(new ProcessStartInfo(exe, "--uninstall") { UseShellExecute = true });
        }
        catch (System.Exception e)
        {
            Log("ConfirmAndUninstall spawn FAIL: " + e.Message);
            Info("Не удалось запустить удаление:\n" + e.Message);
            return;
        }
        Log("uninstall requested from tray menu — завершаю текущий движок");
        intentionalExit = true;
        Cleanup();
        // The crash marker is removed, as it is on a successful page load, so a deliberate exit
        // leaves no marker behind.
        try { if (File.Exists(CRASHFLAG)) File.Delete(CRASHFLAG); } catch { }
        // Hiding the tray icon before Application.Exit keeps a stale icon from staying in the
        // notification area.
        try { tray.Visible = false; } catch { }
        Application.Exit();
    }

    /// <summary>
    /// Lazily yields msedgewebview2.exe from each version subfolder under both Program Files roots.
    /// Roots that are unset or missing are skipped, and a version folder without the exe yields
    /// nothing.
    /// </summary>
    static IEnumerable<string> WebView2SystemExes()
    {
        foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles") })
        {
            if (string.IsNullOrEmpty(pf)) continue;
            var baseDir = System.IO.Path.Combine(pf, "Microsoft", "EdgeWebView", "Application");
            if (!Directory.Exists(baseDir)) continue;
            foreach (var ver in Directory.GetDirectories(baseDir))
            {
                var exe = System.IO.Path.Combine(ver, "msedgewebview2.exe");
                if (File.Exists(exe)) yield return exe;
            }
        }
    }

    /// <summary>
    /// A bundled runtime or any system install ends the check at once. Otherwise the archive is
    /// downloaded into memory, written to BASE, unpacked into BASE/runtime and verified. All errors
    /// are logged and swallowed, so callers must check RuntimeDir afterwards to learn whether the
    /// runtime is now there.
    /// </summary>
    static void EnsureRuntime()
    {
        try
        {
            if (RuntimeDir() != null) { Log("runtime: bundled present"); return; }
            // The loop only tests whether the sequence has any item; it returns on the first one.
            foreach (var _ in WebView2SystemExes()) { Log("runtime: system evergreen present"); return; }
            Log("runtime: not found → downloading " + RUNTIME_URL);
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            var tgzPath = System.IO.Path.Combine(BASE, "wv2rt.tgz");
            File.WriteAllBytes(tgzPath, http.GetByteArrayAsync(RUNTIME_URL).GetAwaiter().GetResult());
            var rtDir = System.IO.Path.Combine(BASE, "runtime");
            Directory.CreateDirectory(rtDir);
            // Распакованное будет запущено и получит правила брандмауэра — каждый exe/dll должен
            // быть с действительной подписью Microsoft, иначе рантайм удаляется целиком.
            try
            {
                // A non-zero tar exit code counts as failure. The archive is then left on disk
                // while the runtime folder is removed.
                if (Run("tar", "-xzf", tgzPath, "-C", rtDir) != 0) throw new IOException("tar не распаковал " + tgzPath);
                File.Delete(tgzPath);
                foreach (var f in Directory.GetFiles(rtDir, "*", SearchOption.AllDirectories))
                {
                    // Only .exe and .dll files are checked; other files are accepted as they are.
                    if (!f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                    using var signer = Authenticode.SignerCert(f);
                    // Verify must return 0 and the signer subject must name the organization. One
                    // bad file throws, the catch deletes the whole runtime folder, and the
                    // exception is rethrown to the outer log.
                    if (Authenticode.Verify(f) != 0 || signer == null || !signer.Subject.Contains("O=Microsoft Corporation"))
                        throw new IOException("нет действительной подписи Microsoft: " + f);
                }
            }
            catch { try { Directory.Delete(rtDir, true); } catch { } throw; }
            Log("runtime extracted to " + rtDir);
        }
        catch (System.Exception e) { Log("EnsureRuntime: " + e.Message); }
    }

    /// <summary>
    /// Yields rule names paired with executables: the engine itself (the installed copy when
    /// present), the bundled runtime if RuntimeDir finds one, then each system runtime numbered in
    /// enumeration order, e.g. two versions give Sys0 and Sys1.
    /// </summary>
    static IEnumerable<(string name, string exe)> FirewallTargets()
    {
        yield return (TASK_NAME, File.Exists(InstalledExe) ? InstalledExe : SelfExe);
        string rt = RuntimeDir();
        if (rt != null) yield return ("BRITEREX WebView2", System.IO.Path.Combine(rt, "msedgewebview2.exe"));
        int i = 0;
        foreach (var exe in WebView2SystemExes()) yield return ("BRITEREX WebView2 Sys" + (i++), exe);
    }

    static void EnsureFirewall()
    {
        // Разрешающие правила (вход/выход) для движка обоев и исполняемых файлов WebView2.
        foreach (var (name, exe) in FirewallTargets())
        {
            // Targets whose file does not exist get no rules.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) continue;
            // The rule is deleted first because netsh accepts duplicate names, so repeated runs
            // would otherwise pile up copies. The exit codes of all three calls are ignored.
            Run("netsh", "advfirewall", "firewall", "delete", "rule", "name=" + name);
            Run("netsh", "advfirewall", "firewall", "add", "rule", "name=" + name, "dir=in", "action=allow", "program=" + exe, "enable=yes", "profile=any");
            Run("netsh", "advfirewall", "firewall", "add", "rule", "name=" + name, "dir=out", "action=allow", "program=" + exe, "enable=yes", "profile=any");
        }
        Log("firewall rules applied");
    }

    /// <summary>
    /// BASE/runtime, where EnsureRuntime unpacks, is checked before the folder next to the
    /// executable. A folder counts only if it contains msedgewebview2.exe. Null means the system
    /// runtime is used.
    /// </summary>
    static string RuntimeDir()
    {
        foreach (var d in new[] { System.IO.Path.Combine(BASE, "runtime"), System.IO.Path.Combine(AppContext.BaseDirectory, "runtime") })
            if (File.Exists(System.IO.Path.Combine(d, "msedgewebview2.exe"))) return d;
        return null;
    }

    // GPU-политика браузерного движка (config.gpuMode: auto|off). Перезапуск движка подхватывает.
    static int GpuModeIndex(string v)
    {
        return GpuMode.IndexOf(v);
    }

    static string BuildBrowserArgs()
    {
        // A missing key, an unreadable config or a non-string value, which makes the cast throw,
        // all leave "auto".
        string mode = "auto";
        try { mode = (string)(ReadConfig()["gpuMode"] ?? "auto"); } catch { }
        // Lowercasing makes "OFF" disable the GPU too. Any value other than "off" behaves like
        // auto.
        mode = mode.ToLowerInvariant();
        // These flags keep the page rendering and its timers running at full rate while the window
        // sits behind the desktop icons. The disk cache is capped at 8388608 bytes (8 MiB).
        var args = new System.Collections.Generic.List<string>
        {
            "--disable-features=CalculateNativeWinOcclusion",
            "--disable-backgrounding-occluded-windows",
            "--disable-renderer-backgrounding",
            "--disable-background-timer-throttling",
            "--disable-gpu-shader-disk-cache",
            "--disk-cache-size=8388608"
        };
        if (mode == "off") args.Add("--disable-gpu");
        var s = string.Join(" ", args);
        Log("browser args (gpuMode=" + mode + "): " + s);
        return s;
    }

    /// <summary>
    /// The user data folder is always BASE/wv2, and rt being null selects the system runtime. If
    /// creation with the extra arguments fails, it is retried without them, so a bad flag set
    /// cannot block startup.
    /// </summary>
    static async Task InitWeb()
    {
        try
        {
            var rt = RuntimeDir();
            Log("runtime=" + (rt ?? "system-evergreen"));
            CoreWebView2Environment env;
            try
            {
                var opts = new CoreWebView2EnvironmentOptions(null, null, null, false, null)
                { AdditionalBrowserArguments = BuildBrowserArgs() };
                env = await CoreWebView2Environment.CreateAsync(rt, System.IO.Path.Combine(BASE, "wv2"), opts);
            }
            catch (System.Exception eargs)
            {
                Log("CreateAsync with browser args FAILED (" + eargs.Message + ") — retrying without them");
                env = await CoreWebView2Environment.CreateAsync(rt, System.IO.Path.Combine(BASE, "wv2"), null);
            }
            // CoreWebView2 is not available until this await completes, so every event hookup and
            // setting has to come after it.
            await web.EnsureCoreWebView2Async(env);
            webEnv = env;
            Log("webview2 ready");
            web.CoreWebView2.ProcessFailed += OnWebViewProcessFailed;
            web.DefaultBackgroundColor = System.Drawing.Color.Black;
            var st = web.CoreWebView2.Settings;
            st.AreDefaultContextMenusEnabled = false;
            st.IsZoomControlEnabled = false;
            st.AreDevToolsEnabled = false;
            st.IsStatusBarEnabled = false;
            web.CoreWebView2.WebMessageReceived += OnWebMessage; // сообщения от страницы обоев
            // Runs after every completed navigation, including the reloads done by crash recovery.
            // The page therefore gets config, monitors and state again, and renderHwnd is looked
            // up again; the mouse hook needs it.
            web.CoreWebView2.NavigationCompleted += (_, __) =>
            {
                ready = true;
                try { if (File.Exists(CRASHFLAG)) File.Delete(CRASHFLAG); } catch { }
                PushConfig();
                RefreshMonitors();
                CheckPowerSource();
                PushScreens();
                PushState();
                StartTimers();
                FindRenderHwnd();
                // selftestStarted keeps a reload from starting the self-test twice.
                if (Selftest)
                {
                    if (!selftestStarted) { selftestStarted = true; RunSelftest(); }
                }
                else CheckUpdateDelayed();
            };
            web.CoreWebView2.Navigate(new Uri(ActiveIndex()).AbsoluteUri);
        }
        catch (System.Exception e)
        {
            Log("InitWeb FAIL: " + e);
            // The runtime repair is tried only once. If the rebuilt control fails again, the flag
            // sends it straight to the error screen.
            if (!webRuntimeRepairTried)
            {
                webRuntimeRepairTried = true;
                Log("InitWeb: пробую восстановить компонент WebView2 (однократно)");
                try
                {
                    await Task.Run(EnsureRuntime);   // загрузка до 15 минут — не на потоке окна
                    // EnsureRuntime swallows its own errors, so success is judged only by whether
                    // RuntimeDir now finds a runtime.
                    if (RuntimeDir() != null)
                    { Log("InitWeb: рантайм WebView2 доставлен — повторная инициализация"); RecreateWebViewDelayed(); return; }
                    Log("InitWeb: рантайм WebView2 доставить не удалось");
                }
                catch (System.Exception er) { Log("InitWeb repair: " + er.Message); }
            }
            ShowError("Не удалось запустить компонент отображения (WebView2):\n" + e.Message);
        }
    }

    // Сообщения от страницы: {k:"detail"} — открыть настройки на вкладке самочувствия,
    // {k:"slow"} — отчёт о тормозящих обоях, {k:"tileMetric", id:"cpu|gpu", v:0..2} — выбранная
    // метрика круга; сохраняется в config.json (ключи tileMetricCpu/tileMetricGpu).
    static void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The message is read as a string first and as raw JSON if that fails. JSON that is not an
        // object gives null and is ignored, and invalid JSON throws into the log. For example,
        // {"k":"tileMetric","id":"gpu","v":1} stores tileMetricGpu = 1.
        try
        {
            string raw = null;
            try { raw = e.TryGetWebMessageAsString(); } catch { }
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Сообщение не строка — берём полный JSON.
                try { raw = e.WebMessageAsJson; } catch { }
            }
            if (string.IsNullOrWhiteSpace(raw)) return;
            var msg = JsonNode.Parse(raw) as JsonObject;
            if (msg != null && JsonConfig.GetString(msg, "k", "") == "detail")
            { ShowSettings("health"); return; } // клик по инфо-плашке → открыть настройки на вкладке самочувствия
            if (msg != null && JsonConfig.GetString(msg, "k", "") == "slow")
            { QualitySlowReport(msg); return; } // страница пометила обои тормозящими → отчёт о качестве
            if (msg == null || JsonConfig.GetString(msg, "k", "") != "tileMetric") return;
            string id = JsonConfig.GetString(msg, "id", "");
            int v = JsonConfig.GetInt(msg, "v", 0);
            // Values outside 0..2 are dropped; this also keeps the TileMetricLabels lookup in
            // range.
            if (v < 0 || v > 2) return;
            string key = id == "cpu" ? "tileMetricCpu" : (id == "gpu" ? "tileMetricGpu" : null);
            if (key == null) return;
            var c = ReadConfig(); c[key] = v; WriteConfig(c);
            Log("плитка " + id + ": показывать «" + TileMetricLabels[v] + "» (сохранено в config.json)");
        }
        catch (System.Exception ex) { Log("WebMessage: " + ex.Message); }
    }

    /// <summary>
    /// Attempts are counted in a window measured from the previous failure, not the first. For
    /// example, failures at minutes 0, 2, 4, 6 and 8 reach attempt 5 and show the error screen,
    /// while a failure 11 minutes after the last one resets the count to 1. Once the limit is hit,
    /// no recovery is started.
    /// </summary>
    static void OnWebViewProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        try
        {
            Log($"WebView2 ProcessFailed: kind={e.ProcessFailedKind} reason={e.Reason} exit={e.ExitCode}");
            var since = DateTime.Now - lastWebRecovery;
            if (since.TotalMinutes > 10) webRecoveryAttempts = 0;
            lastWebRecovery = DateTime.Now;
            if (++webRecoveryAttempts > 4)
            {
                Log("WebView2 ProcessFailed: превышен лимит попыток восстановления — показываю экран ошибки");
                ShowError("Компонент отображения (WebView2) несколько раз подряд завершился с ошибкой.\nПопробуйте перезагрузить компьютер или переустановить приложение.");
                return;
            }
            switch (e.ProcessFailedKind)
            {
                // When the browser process dies, the whole control is unusable, so it is rebuilt
                // rather than reloaded.
                case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                    // Браузерный процесс движка ушёл — текущий движок непригоден: пересоздаём WebView2.
                    Log("WebView2: погиб браузерный процесс — пересоздаю WebView2 (попытка " + webRecoveryAttempts + ")");
                    RecreateWebViewDelayed();
                    return;
                case CoreWebView2ProcessFailedKind.RenderProcessExited:
                case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                default:
                    // Остальные сбои: просто перезагружаем страницу обоев.
                    Log("WebView2: перезагружаю страницу обоев (попытка " + webRecoveryAttempts + ")");
                    // Clearing ready and renderHwnd stops the mouse hook from posting to a dead
                    // render window until NavigationCompleted finds the new one. If Reload throws,
                    // the code falls back to a rebuild.
                    ready = false; renderHwnd = IntPtr.Zero;
                    try { web.CoreWebView2.Reload(); }
                    catch (System.Exception er) { Log("reload FAIL: " + er.Message); RecreateWebViewDelayed(); }
                    return;
            }
        }
        catch (System.Exception ex) { Log("OnWebViewProcessFailed: " + ex); }
    }

    /// <summary>
    /// A one-shot 3-second WinForms timer runs the rebuild on the UI thread; it stops and disposes
    /// itself on its first tick. The old control is detached and disposed before a new docked one
    /// is added, and InitWeb then creates a fresh environment and navigates again.
    /// </summary>
    static void RecreateWebViewDelayed()
    {
        try
        {
            var t = new System.Windows.Forms.Timer { Interval = 3000 };
            t.Tick += async (_, __) =>
            {
                t.Stop(); t.Dispose();
                try
                {
                    ready = false; renderHwnd = IntPtr.Zero;
                    var old = web;
                    // Unsubscribing first keeps failures from the disposed control from feeding
                    // back into recovery.
                    try { old.CoreWebView2.ProcessFailed -= OnWebViewProcessFailed; } catch { }
                    try { form.Controls.Remove(old); } catch { }
                    try { old.Dispose(); } catch { }
                    web = new WebView2 { Dock = DockStyle.Fill };
                    form.Controls.Add(web);
                    await InitWeb();
                    Log("WebView2 пересоздан");
                }
                catch (System.Exception e) { Log("RecreateWebView FAIL: " + e); }
            };
            t.Start();
        }
        catch (System.Exception e) { Log("RecreateWebViewDelayed: " + e.Message); }
    }

    /// <summary>
    /// Hides the web view and covers the form with a dark full-size panel holding a centred card.
    /// Any exception is swallowed, so showing the error never throws.
    /// </summary>
    static void ShowError(string t)
    {
        try
        {
            web.Visible = false;
            var bg = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(10, 10, 14) };
            var card = new Panel { Width = 560, Height = 300, BackColor = System.Drawing.Color.FromArgb(20, 20, 28) };
            var img = LoadLogoImage();
            var logo = new PictureBox { Width = 96, Height = 96, Left = (card.Width - 96) / 2, Top = 28, SizeMode = PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.Transparent };
            if (img != null) logo.Image = img;
            card.Controls.Add(logo);
            card.Controls.Add(new Label { Text = SHOP_NAME, Top = 132, Left = 0, Width = card.Width, Height = 26, ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 14f, System.Drawing.FontStyle.Bold), TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            card.Controls.Add(new Label { Text = t, Top = 164, Left = 32, Width = card.Width - 64, Height = 74, ForeColor = System.Drawing.Color.FromArgb(210, 210, 218), Font = new System.Drawing.Font("Segoe UI", 10.5f), TextAlign = System.Drawing.ContentAlignment.TopCenter });
            card.Controls.Add(new Label { Text = "Ctrl + Alt + Q — выход", Top = card.Height - 34, Left = 0, Width = card.Width, Height = 22, ForeColor = ACCENT, Font = new System.Drawing.Font("Segoe UI Semibold", 9.5f), TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            bg.Controls.Add(card);
            bg.Resize += (_, __) => card.Location = new System.Drawing.Point((bg.Width - card.Width) / 2, (bg.Height - card.Height) / 2);
            form.Controls.Add(bg);
            bg.BringToFront();
            card.Location = new System.Drawing.Point((bg.Width - card.Width) / 2, (bg.Height - card.Height) / 2);
        }
        catch { }
    }

    /// <summary>
    /// The idempotency check runs only on the first attempt. Retries are scheduled by this method
    /// itself, so they go straight to the search.
    /// </summary>
    static void AttachToDesktop(int attempt = 0)
    {
        // Идемпотентность: при первой попытке проверяем, не прикреплены ли мы уже корректно —
        // тогда повторный SetParent не вызываем.
        if (attempt == 0)
        {
            try
            {
                if (form != null && !form.IsDisposed && form.IsHandleCreated)
                {
                    var root = GetAncestor(form.Handle, GA_PARENT);
                    // For a top-level window GA_PARENT yields the desktop window, so GetParent is
                    // tried instead.
                    if (root == IntPtr.Zero || root == GetDesktopWindow()) root = GetParent(form.Handle);
                    if (root != IntPtr.Zero && IsWindow(root) && WorkerWClassifier.IsDesktopHostClass(ClassNameOf(root)))
                    {
                        Log($"AttachToDesktop: уже корректно прикреплено (parent={root} class={ClassNameOf(root)}) — пропускаю, SetParent не вызываю");
                        lastAttachedParent = root;
                        return;
                    }
                }
            }
            catch (System.Exception ex) { Log("AttachToDesktop idempotency check: " + ex.Message); }
        }
        var progman = FindWindow("Progman", null);
        IntPtr r;
        // The reply is ignored, and the one-second timeout keeps a hung shell from blocking the UI
        // thread.
        SendMessageTimeout(progman, 0x052C, new IntPtr(0x0D), new IntPtr(1), 0, 1000, out r);
        IntPtr workerw = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
        string mode = "child-of-progman";
        if (workerw == IntPtr.Zero)
        {
            // Each top-level window hosting SHELLDLL_DefView overwrites workerw with the next
            // WorkerW after it in z-order, so the last match wins.
            EnumWindows((top, p) =>
            {
                if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    workerw = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                return true;
            }, IntPtr.Zero);
            mode = "toplevel-sibling";
        }
        Log($"attach#{attempt} progman={progman} workerw={workerw} ({mode})");
        // Up to four retries 500 ms apart (five tries in about two seconds). After that, Progman
        // itself becomes the parent.
        if (workerw == IntPtr.Zero && attempt < 4)
        {
            var t = new System.Windows.Forms.Timer { Interval = 500 };
            t.Tick += (_, __) => { t.Stop(); t.Dispose(); AttachToDesktop(attempt + 1); };
            t.Start(); return;
        }
        var parent = workerw != IntPtr.Zero ? workerw : progman;
        var res = SetParent(form.Handle, parent);
        lastAttachedParent = parent;
        Log($"SetParent -> {parent} ret={res} err={Marshal.GetLastWin32Error()}");
        var vs = SystemInformation.VirtualScreen;
        // The window is sized to the virtual screen that spans all monitors; for example, two
        // 1920×1080 monitors side by side give 3840×1080.
        MoveWindow(form.Handle, 0, 0, vs.Width, vs.Height, true);
        SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0013u); // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
    }

    /// <summary>
    /// Searches every descendant of the form and stops at the first Chrome_RenderWidgetHostHWND. If
    /// none is found, renderHwnd becomes zero and the mouse hook forwards nothing.
    /// </summary>
    static void FindRenderHwnd()
    {
        try
        {
            IntPtr found = IntPtr.Zero;
            EnumChildWindows(form.Handle, (h, l) =>
            {
                if (ClassNameOf(h) == "Chrome_RenderWidgetHostHWND") { found = h; return false; }
                return true;
            }, IntPtr.Zero);
            renderHwnd = found;
            Log("renderHwnd=" + found);
        }
        catch { }
    }

    static void InstallMouseHook()
    {
        // The delegate is kept in a field so the garbage collector cannot collect it while Windows
        // still calls it through the hook.
        hookRef = MouseHook;
        hookId = SetWindowsHookEx(WH_MOUSE_LL, hookRef, GetModuleHandle(null), 0);
        if (hookId == IntPtr.Zero) Log("mouse hook FAILED, Win32 error=" + Marshal.GetLastWin32Error());
        else Log("mouse hook=" + hookId);
    }

    /// <summary>
    /// Only points whose top window has a desktop hit-test class count, so clicks over other
    /// applications are never reposted.
    /// </summary>
    static bool OverDesktop(POINT p)
    {
        return WorkerWClassifier.IsDesktopHitTestClass(ClassNameOf(WindowFromPoint(p)));
    }

    /// <summary>
    /// Button and wheel events over the desktop are copied to the render window with PostMessage.
    /// CallNextHookEx always runs, so the desktop and its icons still get the original event.
    /// </summary>
    static IntPtr MouseHook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && renderHwnd != IntPtr.Zero)
        {
            int m = (int)wParam;
            if (m == WM_LBUTTONDOWN || m == WM_LBUTTONUP || m == WM_RBUTTONDOWN || m == WM_RBUTTONUP || m == WM_MOUSEWHEEL)
            {
                try
                {
                    var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                    if (OverDesktop(info.pt))
                    {
                        if (m == WM_MOUSEWHEEL)
                        {
                            // WM_MOUSEWHEEL carries screen coordinates, so the point is packed
                            // unconverted. The high word of mouseData holds the wheel delta.
                            IntPtr lp = (IntPtr)(((info.pt.Y & 0xffff) << 16) | (info.pt.X & 0xffff));
                            IntPtr wp = (IntPtr)(info.mouseData & 0xFFFF0000);
                            PostMessage(renderHwnd, (uint)m, wp, lp);
                        }
                        else
                        {
                            var p = info.pt;
                            ScreenToClient(renderHwnd, ref p);
                            // Coordinates are masked to 16 bits each, so X = -10 is sent as
                            // 0xFFF6. For example, client point (2000, 300) packs as (300 << 16) |
                            // 2000.
                            IntPtr lp = (IntPtr)(((p.Y & 0xffff) << 16) | (p.X & 0xffff));
                            // Left-button messages get MK_LBUTTON as key state; right-button
                            // messages get none.
                            IntPtr keys = (m == WM_LBUTTONDOWN || m == WM_LBUTTONUP) ? (IntPtr)MK_LBUTTON : IntPtr.Zero;
                            PostMessage(renderHwnd, (uint)m, keys, lp);
                        }
                    }
                }
                catch { }
            }
        }
        return CallNextHookEx(hookId, code, wParam, lParam);
    }

    // content.zip встроен как manifest-ресурс; рядом с распакованным контентом хранится штамп.
    static string ContentStampPath { get { return System.IO.Path.Combine(CONTENT, ".content-stamp"); } }

    // Штамп контента = первые 16 hex SHA-256 встроенного архива. При смене штампа
    // (или отсутствии index.html) архив распаковывается заново с перезаписью файлов.
    static void EnsureContent()
    {
        bool has = System.IO.File.Exists(System.IO.Path.Combine(CONTENT, "index.html"));
        byte[] zip = null;
        try
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.content.zip"))
            {
                // Without the resource, nothing is extracted and whatever content is already on
                // disk stays in use.
                if (s == null) { Log("content.zip resource missing"); return; }
                using (var ms = new MemoryStream()) { s.CopyTo(ms); zip = ms.ToArray(); }
            }
        }
        catch (System.Exception e) { Log("EnsureContent: не прочитан встроенный content.zip: " + e.Message); return; }
        string stamp = "";
        try { stamp = UpdateIntegrity.Sha256Hex(zip).Substring(0, 16); } catch { }
        string cur = null;
        try { if (File.Exists(ContentStampPath)) cur = File.ReadAllText(ContentStampPath); } catch { }
        if (!ContentStamp.NeedsRefresh(has, cur, stamp)) return;

        Directory.CreateDirectory(CONTENT);
        // Extraction overwrites files but does not remove files missing from the new archive. It
        // is not wrapped in a try, so a failure goes to the caller and, with no stamp written,
        // extraction runs again on the next start.
        using (var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            z.ExtractToDirectory(CONTENT, overwriteFiles: true);
        try { File.WriteAllText(ContentStampPath, stamp); } catch { }
        Log(has ? ("content обновлён из встроенного пакета (штамп " + cur + " → " + stamp + ")")
                : ("content extracted (штамп " + stamp + ")"));
    }

    // Copies the bundled third-party license notices to a known location so the user can read
    // which open-source components ship with this build.
    static string ThirdPartyNoticesPath { get { return System.IO.Path.Combine(BASE, "THIRD-PARTY-NOTICES.txt"); } }

    /// <summary>
    /// The notices are rewritten from the embedded resource as UTF-8 on every call. A missing
    /// resource only logs.
    /// </summary>
    static void EnsureThirdPartyNotices()
    {
        try
        {
            Directory.CreateDirectory(BASE);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.THIRD-PARTY-NOTICES.txt"))
            {
                if (s == null) { Log("THIRD-PARTY-NOTICES.txt resource missing"); return; }
                using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                    File.WriteAllText(ThirdPartyNoticesPath, r.ReadToEnd(), System.Text.Encoding.UTF8);
            }
        }
        catch (System.Exception e) { Log("EnsureThirdPartyNotices: " + e.Message); }
    }

    // Список сторонних компонентов: CREDITS.txt в BASE и копия в папке установки, если она есть.
    static string CreditsPath { get { return System.IO.Path.Combine(BASE, "CREDITS.txt"); } }

    /// <summary>
    /// CREDITS.txt in BASE is always rewritten. The install folder copy has its own catch, so
    /// failing to write it does not affect the BASE copy.
    /// </summary>
    static void EnsureCredits()
    {
        try
        {
            Directory.CreateDirectory(BASE);
            var text = Credits.Render(ThirdPartyComponents.All, AppVersion);
            File.WriteAllText(CreditsPath, text, System.Text.Encoding.UTF8);
            try
            {
                if (Directory.Exists(InstallDir))
                    File.WriteAllText(System.IO.Path.Combine(InstallDir, "CREDITS.txt"), text, System.Text.Encoding.UTF8);
            }
            catch (System.Exception e) { Log("EnsureCredits (installdir copy): " + e.Message); }
        }
        catch (System.Exception e) { Log("EnsureCredits: " + e.Message); }
    }
}
