/*
 * Shows the About and licenses windows, keeps the "update" section of the config as a record of
 * update attempts, downloads and installs a new executable, and starts the periodic collection of
 * hardware data for the wallpaper page. SelfUpdateExe writes a "pending" entry before handing over
 * to a batch script and quitting. On the next launch VerifyPendingUpdateOnStartup reads that
 * entry, compares the running version with the target and records the outcome through
 * RecordUpdateAttempt, which keeps a failure counter per version. StartTimers opens the sensors
 * once and starts a UI timer. Each tick calls PushData, which runs CollectData on a thread-pool
 * thread and hands the JSON back to the WebView2 page on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using SylaNo.Core;
using LibreHardwareMonitor.Hardware;

partial class Program
{
    /// <summary>
    /// Builds a new non-modal About window on every call; unlike ShowLicenses it keeps no reference
    /// to the form, so several can be open at once.
    /// </summary>
    static void ShowAbout()
    {
        var w = StyledForm("О программе", 460, 388);
        var logoImg = Program.LoadLogoImage();
        var logo = new PictureBox
        {
            Left = 24, Top = 22, Width = 88, Height = 88,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
        };
        // The loaded logo image wins and the application icon is the fallback; if both are null
        // the picture box stays empty.
        if (logoImg != null) logo.Image = logoImg;
        else if (appIcon != null) logo.Image = appIcon.ToBitmap();
        // The shown image is disposed on close: the loaded logo or the bitmap made from appIcon.
        w.FormClosed += (_, _) => { try { logo.Image?.Dispose(); } catch { } };
        w.Controls.Add(logo);
        const int tx = 128;
        w.Controls.Add(new Label { Text = SHOP_NAME, Left = tx, Top = 28, Width = 306, Height = 30, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Color.White });
        w.Controls.Add(new Label { Text = $"Живые обои · версия {AppVersion}", Left = tx, Top = 62, Width = 306, ForeColor = ACCENT, Font = new Font("Segoe UI Semibold", 9.5f) });
        w.Controls.Add(new Label { Text = "Магазин компьютерной техники\nи сборки игровых ПК в Севастополе", Left = tx, Top = 84, Width = 306, Height = 40, ForeColor = MUTE });
        w.Controls.Add(new Panel { Left = 24, Top = 124, Width = 410, Height = 1, BackColor = Color.FromArgb(48, 48, 58) });
        int y = 142;
        w.Controls.Add(new Label { Text = "☎  +7 (900) 000-00-00", Left = 26, Top = y, Width = 410, ForeColor = Color.White }); y += 26;
        w.Controls.Add(new Label { Text = "📍  Город, ул. Примерная, 1 · ежедн. 11:00–20:00", Left = 26, Top = y, Width = 410, ForeColor = Color.White }); y += 30;
        var link = new LinkLabel { Text = SHOP_SITE.Replace("https://", ""), Left = 26, Top = y, Width = 410, LinkColor = ACCENT, ActiveLinkColor = Color.White };
        link.LinkClicked += (_, _) => Open(SHOP_SITE);
        w.Controls.Add(link);
        // Buttons are placed from the bottom of the client area: two side by side 96 px up and one
        // full-width button 52 px up, so they follow the height passed to StyledForm.
        var go = StyledButton("Перейти на сайт", true); go.SetBounds(26, w.ClientSize.Height - 96, 200, 38);
        go.Click += (_, _) => Open(SHOP_SITE);
        var upd = StyledButton("Проверить обновления", false); upd.SetBounds(234, w.ClientSize.Height - 96, 200, 38);
        // The About window passes true so the check runs as interactive, while the startup check
        // in CheckUpdateDelayed passes false.
        upd.Click += async (_, _) => await CheckUpdate(true);
        var lic = StyledButton("Лицензии и компоненты…", false); lic.SetBounds(26, w.ClientSize.Height - 52, 408, 38);
        // Errors from ShowLicenses are logged and shown in a message box instead of escaping the
        // click handler.
        lic.Click += (_, _) => { try { ShowLicenses(); } catch (Exception ex) { Log($"ShowLicenses FAIL: {ex.Message}"); Info("Не удалось открыть окно лицензий:\n" + ex.Message); } };
        w.Controls.Add(go);
        w.Controls.Add(upd);
        w.Controls.Add(lic);
        w.Show();
        w.Activate();
    }

    static void ShowLicenses()
    {
        // Only one licenses window is kept: while the stored form exists and is not disposed, it
        // is brought to the front instead of a second one being built.
        if (licensesForm != null && !licensesForm.IsDisposed) { licensesForm.Activate(); return; }

        var w = StyledForm("Лицензии и компоненты", 560, 500);
        // The text box fills the form with a 20 px margin and leaves 100 px at the bottom for the
        // button row.
        var txt = new RichTextBox
        {
            Left = 20, Top = 20, Width = w.ClientSize.Width - 40, Height = w.ClientSize.Height - 100,
            ReadOnly = true, BackColor = CARD, ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f),
            Text = ThirdPartyNotices.Render(ThirdPartyComponents.All)
        };
        w.Controls.Add(txt);

        var openTxt = StyledButton("THIRD-PARTY-NOTICES.txt", false); openTxt.SetBounds(20, w.ClientSize.Height - 52, 240, 38);
        // Each file button first makes sure its file exists (the Ensure call) and only then opens
        // it; any exception goes to a message box.
        openTxt.Click += (_, _) => { try { EnsureThirdPartyNotices(); Open(ThirdPartyNoticesPath); } catch (Exception ex) { Info("Не удалось открыть файл:\n" + ex.Message); } };
        var openThx = StyledButton("💛 Благодарности", false); openThx.SetBounds(268, w.ClientSize.Height - 52, 150, 38);
        openThx.Click += (_, _) => { try { EnsureCredits(); Open(CreditsPath); } catch (Exception ex) { Info("Не удалось открыть благодарности:\n" + ex.Message); } };
        var close = StyledButton("Закрыть", true); close.SetBounds(w.ClientSize.Width - 128, w.ClientSize.Height - 52, 108, 38);
        close.Click += (_, _) => w.Close();
        w.Controls.Add(openTxt);
        w.Controls.Add(openThx);
        w.Controls.Add(close);

        // The form is stored only after all its controls are added, so the reuse check above never
        // activates a half-built window.
        licensesForm = w;
        w.Show();
        w.Activate();
    }

    /// <summary>
    /// Any exception from MessageBox is swallowed, so this can be called from failure paths without
    /// throwing again.
    /// </summary>
    static void Info(string msg) { try { MessageBox.Show(msg, "BRITEREX · Живые обои", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { } }

    // ---- учёт обновления (раздел "update") --------------------------------------------

    static JsonObject ReadUpdateState()
    {
        // A missing section, a value that is not an object, or any read error all give a fresh
        // empty object, so callers never get null.
        try { return ReadConfig()["update"] as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    /// <summary>
    /// Reads the whole config, lets mutate change the "update" section (creating it when absent)
    /// and writes the whole config back. Errors are only logged; the caller is not told that the
    /// change was lost.
    /// </summary>
    static void WriteUpdateState(Action<JsonObject> mutate)
    {
        try
        {
            var cfg = ReadConfig();
            var u = cfg["update"] as JsonObject ?? new JsonObject();
            mutate(u);
            cfg["update"] = u;
            WriteConfig(cfg);
        }
        catch (Exception ex) { Log("WriteUpdateState: " + ex.Message); }
    }

    /// <summary>
    /// Replaces last_attempt with this attempt. The count continues only when the previous record
    /// has the same version (ordinal match) and result "failed" (case-insensitive). Example: two
    /// failures for 2.1 store 1, then 2; a failure for 2.2 after that stores 1; any result other
    /// than "failed" stores 0.
    /// </summary>
    static void RecordUpdateAttempt(string version, string result, string reason)
    {
        WriteUpdateState(u =>
        {
            var prev = u["last_attempt"] as JsonObject;
            int count = 0;
            if (prev != null &&
                string.Equals(prev["version"]?.ToString(), version, StringComparison.Ordinal) &&
                string.Equals(prev["result"]?.ToString(), "failed", StringComparison.OrdinalIgnoreCase))
                count = SylaNo.Core.JsonConfig.GetInt(prev, "count", 0);

            u["last_attempt"] = new JsonObject
            {
                ["version"] = version,
                ["ts"] = DateTimeOffset.UtcNow.ToString("o"),
                ["result"] = result,
                ["reason"] = reason ?? "",
                ["count"] = string.Equals(result, "failed", StringComparison.OrdinalIgnoreCase) ? count + 1 : 0
            };
        });
    }

    // После перезапуска сравниваем версию запущенного процесса с целью, записанной перед подменой.
    static void VerifyPendingUpdateOnStartup()
    {
        var u = ReadUpdateState();
        // Without a pending entry there was no hand-over to check, so the method returns before
        // the leftover files are cleaned up.
        if (u["pending"] is not JsonObject pending) return;

        string target = pending["target"]?.ToString() ?? "";
        string from = pending["from"]?.ToString() ?? "";
        string running = AppVersion;

        // маркер результата, который пишет update.bat (OK / FAIL ...)
        string stageHint = "";
        string resultFile = Path.Combine(BASE, "update_result.txt");
        // The marker file is optional. Read errors leave the hint empty, and its trimmed text is
        // only appended to log and reason strings.
        try { if (File.Exists(resultFile)) stageHint = File.ReadAllText(resultFile).Trim(); } catch { }
        string hint = string.IsNullOrEmpty(stageHint) ? "" : $" [update.bat: {stageHint}]";

        // Both branches remove "pending", so each hand-over is verified on exactly one start.
        if (UpdatePolicy.VersionApplied(target, running))
        {
            Log($"обновление применилось {from}→{running} (цель была {target}){hint}");
            WriteUpdateState(x =>
            {
                x["last_applied_version"] = running;
                x.Remove("pending");
            });
            // A result of "ok" stores count 0, which clears the consecutive failure count for that
            // version.
            RecordUpdateAttempt(target, "ok", "применилось после перезапуска");
        }
        else
        {
            Log($"обновление НЕ применилось: ожидалась {target}, запущена {running} — подмена exe не прошла (файл был занят?){hint}");
            WriteUpdateState(x => x.Remove("pending"));
            // Recorded as "failed", which continues or starts the per-version failure count in
            // RecordUpdateAttempt.
            RecordUpdateAttempt(target, "failed", "после перезапуска версия не сменилась" + hint);
        }

        // хвосты прошлого обновления
        foreach (string leftover in new[] { "BRITEREX.new.exe", "update.bat", "update_result.txt" })
        {
            // Cleanup runs after the outcome is recorded and also removes update_result.txt, so a
            // stale marker is not read on a later start. Each deletion fails silently on its own.
            try { string p = Path.Combine(BASE, leftover); if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }

    // Скачать новый exe (3 попытки) → проверить размер, sha256 и подпись → подменить через update.bat и выйти.
    static async Task SelfUpdateExe(string exeUrl, string targetVersion, long expectedSize, string expectedSha, bool interactive)
    {
        // Any download smaller than 20 MiB (20 971 520 bytes) is treated as incomplete.
        const long MinExeBytes = 20L * 1024 * 1024;
        // The path of the running executable is the target that update.bat later overwrites with
        // the new file.
        string curExe = Process.GetCurrentProcess().MainModule.FileName;
        string newExe = Path.Combine(BASE, "BRITEREX.new.exe");
        bool downloaded = false;
        long got = 0;
        string lastErr = "";

        // The loop ends after the first attempt that passes all size checks, or after three
        // attempts. A size mismatch moves to the next attempt at once; only exceptions wait, 10 s
        // after attempt 1 and 20 s after attempt 2, with no wait after the third.
        for (int attempt = 1; attempt <= 3 && !downloaded; attempt++)
        {
            try
            {
                // A file left by an earlier attempt is removed so that each attempt starts from
                // scratch.
                try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
                // A new client is made per attempt with a 60-minute timeout. ResponseHeadersRead
                // lets the body stream straight to disk instead of being buffered in memory.
                using var dl = new HttpClient { Timeout = TimeSpan.FromMinutes(60) };
                dl.DefaultRequestHeaders.Add("User-Agent", "SylaNo/" + AppVersion);
                using var resp = await dl.GetAsync(exeUrl, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                long? contentLen = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync())
                using (var dst = new FileStream(newExe, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                    await src.CopyToAsync(dst);

                // Size checks run in this order: the 20 MiB floor, then the Content-Length if the
                // server sent one, then the manifest size if it is positive. Example: a manifest
                // size of 0 and no Content-Length leave only the floor.
                got = new FileInfo(newExe).Length;
                if (got < MinExeBytes)
                {
                    lastErr = $"скачано {got} байт (< {MinExeBytes}) — файл неполный";
                    Log("SelfUpdateExe: " + lastErr);
                    continue;
                }
                if (contentLen.HasValue && got != contentLen.Value)
                {
                    lastErr = $"скачано {got} из {contentLen.Value} байт — обрыв";
                    Log("SelfUpdateExe: " + lastErr);
                    continue;
                }
                if (expectedSize > 0 && got != expectedSize)
                {
                    lastErr = $"размер {got} != ожидаемого {expectedSize} из манифеста";
                    Log("SelfUpdateExe: " + lastErr);
                    continue;
                }
                downloaded = true;
            }
            catch (Exception ex)
            {
                lastErr = ex.Message;
                Log($"SelfUpdateExe: попытка {attempt}/3 не удалась — {ex.Message}");
                if (attempt < 3)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(10 * attempt)); } catch { }
                }
            }
        }

        // After three failed attempts the partial file is deleted and a failure is recorded. This
        // method only logs the UPDATE_BACKOFF interval and does not wait for it.
        if (!downloaded)
        {
            try { if (File.Exists(newExe)) File.Delete(newExe); } catch { }
            RecordUpdateAttempt(targetVersion, "failed", "не удалось скачать exe: " + lastErr);
            Log($"SelfUpdateExe: обновление до {targetVersion} НЕ выполнено (закачка провалилась) — бэк-офф {UPDATE_BACKOFF.TotalHours:0} ч");
            if (interactive) Info("Не удалось скачать обновление (проблема со связью). Повторим автоматически позже.\n\n" + lastErr);
            return;
        }

        // ---- проверка: sha256 из манифеста, затем подпись против закреплённого корня ----
        string reject = null;
        string actualSha;
        using (var fs = File.OpenRead(newExe)) actualSha = UpdateIntegrity.Sha256Hex(fs);
        // The signature check against the pinned root runs only after the hash matches, so a
        // mismatch reports the hash reason alone.
        if (!UpdateIntegrity.Matches(expectedSha, actualSha))
        {
            reject = "sha256 " + actualSha + " не совпал с манифестом " + expectedSha;
        }
        else
        {
            // The root certificate is disposed when the else block ends, right after
            // Authenticode.IsOurs uses it.
            using var root = PinnedRootCert();
            if (!Authenticode.IsOurs(newExe, root, out string sigInfo)) reject = "подпись: " + sigInfo;
            else Log("SelfUpdateExe: " + sigInfo);
        }
        if (reject == null) Log("SelfUpdateExe: sha256 совпал");

        // A rejection deletes the file, records a failure with the reason and returns before
        // "pending" is written, so the next start has nothing to verify.
        if (reject != null)
        {
            try { File.Delete(newExe); } catch { }
            RecordUpdateAttempt(targetVersion, "failed", "проверка безопасности: " + reject);
            Log("SelfUpdateExe: обновление ОТКЛОНЕНО — " + reject);
            if (interactive) Info("Скачанный файл обновления не прошёл проверку (хеш или подпись) и удалён. Установка отменена.\n\n" + reject);
            return;
        }

        // Integer division gives whole megabytes, e.g. 73 400 320 bytes logs 70.
        Log($"SelfUpdateExe: скачано {got / (1024 * 1024)} МБ, готовлю подмену {AppVersion}→{targetVersion}");
        // "pending" is written before the script starts and the process quits, because the next
        // start needs it to tell a replaced exe from a failed move.
        WriteUpdateState(u =>
        {
            u["pending"] = new JsonObject
            {
                ["target"] = targetVersion,
                ["from"] = AppVersion,
                ["ts"] = DateTimeOffset.UtcNow.ToString("o")
            };
        });

        // All helper files sit in BASE next to the new exe. On the next start
        // VerifyPendingUpdateOnStartup removes the same names except update.log.
        string updBat = Path.Combine(BASE, "update.bat");
        string log = Path.Combine(BASE, "update.log");
        string resultMarker = Path.Combine(BASE, "update_result.txt");

        // update.bat tries the move up to 12 times. Each try first waits about 2 s with "ping -n
        // 3", so the exiting process has time to release its exe; that gives roughly 24 s in
        // total. The script writes OK or FAIL to the result marker. It then restarts the program
        // through the scheduled task, or launches the exe directly if schtasks fails. cmd reads the
        // file in the OEM code page, so it is written in that code page (paths with Cyrillic).
        File.WriteAllText(updBat,
            "@echo off\r\n" +
            "setlocal enabledelayedexpansion\r\n" +
            "set \"NEW=" + newExe + "\"\r\n" +
            "set \"CUR=" + curExe + "\"\r\n" +
            "set \"RES=" + resultMarker + "\"\r\n" +
            "set \"LOG=" + log + "\"\r\n" +
            "echo [%date% %time%] update.bat start >> \"%LOG%\"\r\n" +
            "set \"OK=0\"\r\n" +
            "for /L %%i in (1,1,12) do (\r\n" +
            "  ping -n 3 127.0.0.1 >nul\r\n" +
            "  move /y \"%NEW%\" \"%CUR%\" >> \"%LOG%\" 2>&1\r\n" +
            "  if not errorlevel 1 ( set \"OK=1\" & goto done )\r\n" +
            "  echo [try %%i] move errorlevel !errorlevel! >> \"%LOG%\"\r\n" +
            ")\r\n" +
            ":done\r\n" +
            "if \"%OK%\"==\"1\" ( echo OK> \"%RES%\" & echo [%date% %time%] move OK >> \"%LOG%\" ) else ( echo FAIL move> \"%RES%\" & echo [%date% %time%] move FAILED after retries >> \"%LOG%\" )\r\n" +
            "schtasks /run /tn \"BRITEREX Wallpaper\" >nul 2>&1 || start \"\" \"%CUR%\"\r\n",
            System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

        // Info is modal and runs before the script is launched, so in interactive mode the script
        // starts only after the user closes the box.
        if (interactive) Info("Обновление загружено. Программа перезапустится.");
        // The batch file is started through the shell with a hidden window. Quit follows at once
        // so the running exe can be released for the script's move.
        Process.Start(new ProcessStartInfo(updBat) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
        Quit();
    }

    static async Task CheckUpdateDelayed()
    {
        // startupChecked makes this run once per process. The update check waits 8 s and is
        // non-interactive, and the news refresh still runs if the check throws.
        if (startupChecked) return;
        startupChecked = true;
        try
        {
            await Task.Delay(8000);
            await CheckUpdate(false);
        }
        catch { }
        try { await RefreshNews(); } catch { }
    }

    static void StartTimers()
    {
        // Runs once per process. Sensors, the CPU counter, GpuMonitor and the CPU/GPU names are
        // set up before the timer starts, so the first PushData already has them.
        if (timersStarted) return;
        timersStarted = true;
        InitLhmSafe();
        try
        {
            cpuPc = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first NextValue of a percentage counter returns 0, so one call here sets a
            // baseline for the first real reading.
            cpuPc.NextValue();
        }
        catch { }
        try
        {
            GpuMonitor.Log = Log;
            GpuMonitor.RefreshAdapters();
            GpuMonitor.Sample(null);
        }
        catch (Exception ex) { Log("GpuMonitor init: " + ex.Message); }
        cpuName = ReadCpuName();
        // The GPU name comes from GpuMonitor's active adapter, with ReadGpuName as the fallback
        // when there is none.
        gpuName = GpuNames.Short(GpuMonitor.ActiveAdapter?.Name ?? ReadGpuName());
        // The interval depends on eco mode through PowerPolicy. QualityRecompute runs before the
        // first tick, and PushData is called once at once instead of waiting a full interval.
        dataTimer = new System.Windows.Forms.Timer { Interval = PowerPolicy.DataIntervalMs(ecoMode) };
        dataTimer.Tick += (_, _) => PushData();
        QualityRecompute("старт");
        dataTimer.Start();
        PushData();
    }

    // LibreHardwareMonitor открывается с таймаутом: при HVCI драйвер заблокирован и открытие может зависнуть.
    static void InitLhmSafe()
    {
        // With HVCI on, opening is not attempted at all, and hardwareMonitor stays null so
        // temperature reading has no monitor.
        if (IsHvciEnabled())
        {
            hardwareMonitor = null;
            Log("LHM skipped: HVCI (Memory Integrity) enabled — WinRing0 driver blocklisted, would hang/fail. Engine continues without temps.");
            return;
        }
        try
        {
            // Opening runs on the thread pool so that the wait below can give up after 5 s instead
            // of blocking startup.
            var openTask = Task.Run(() =>
            {
                var c = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
                c.Open();
                c.Accept(lhmVisitor);
                return c;
            });
            // Wait returns false on timeout. If the open throws, Wait throws an
            // AggregateException, which is handled below.
            if (openTask.Wait(TimeSpan.FromSeconds(5)))
            {
                hardwareMonitor = openTask.Result;
                Log("LHM opened, hw=" + hardwareMonitor.Hardware.Count());
            }
            else
            {
                hardwareMonitor = null;
                Log("LHM open TIMEOUT (>5s, вероятно HVCI/заблокированный драйвер) — сенсоры отключены, движок продолжает без t°");
                // The open may still finish after the timeout. This continuation then closes the
                // late Computer instead of leaving it open, and it runs only if the task completed
                // successfully.
                openTask.ContinueWith(t =>
                {
                    try
                    {
                        t.Result?.Close();
                        Log("LHM: запоздавшее открытие закрыто (после таймаута)");
                    }
                    catch { }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }
        catch (AggregateException ex)
        {
            // An exception from inside the open task arrives wrapped, so the inner message is
            // logged when there is one.
            hardwareMonitor = null;
            Log("LHM unavailable: " + (ex.InnerException?.Message ?? ex.Message));
        }
        catch (Exception ex)
        {
            hardwareMonitor = null;
            Log("LHM unavailable: " + ex.Message);
        }
    }

    // Сбор данных — в фоне, передача в страницу — в UI-потоке; GPU/диски/сеть — через тик.
    static void PushData()
    {
        // Ticks are simply skipped until the page is ready and the WebView2 core exists, and while
        // the wallpaper is hidden.
        if (!ready || web == null || web.CoreWebView2 == null) return;
        if (wallpaperHidden) return;
        // collecting lets only one collection run at a time. A tick that arrives while a collection
        // is still running is dropped, not queued.
        if (collecting) return;
        try
        {
            // The render window handle is looked up lazily, on the first tick that finds it unset.
            if (renderHwnd == IntPtr.Zero) FindRenderHwnd();
            collecting = true;
            // The counter is incremented first and odd values are heavy, so heavy and light ticks
            // alternate; a heavy tick also samples GPU, drives and network.
            bool heavyTick = ++dataTickCounter % 2 == 1;
            Task.Run(() =>
            {
                string json = null;
                double elapsedMs = 0;
                try
                {
                    var sw = Stopwatch.StartNew();
                    json = CollectData(heavyTick);
                    elapsedMs = sw.Elapsed.TotalMilliseconds;
                }
                catch (Exception ex)
                {
                    // pushErrLogged is shared by all three catch sites in this method, so only the
                    // first push error of the process is logged.
                    if (!pushErrLogged) { pushErrLogged = true; Log("сбор данных EX: " + ex); }
                }
                finally { collecting = false; }

                // collecting is already cleared at this point, so the next tick may start a new
                // collection while this JSON is still being dispatched. A collection slower than
                // 200 ms is logged at most once every 30 s, together with the part timings.
                if (elapsedMs > 200 && DateTime.Now - lastSlowCollectLog >= TimeSpan.FromSeconds(30))
                {
                    lastSlowCollectLog = DateTime.Now;
                    Log("сбор данных занял " + elapsedMs.ToString("0") + " мс (GPU/диски в этом тике: " + (heavyTick ? "да" : "нет") + "; " + lastCollectParts + ")");
                }
                if (json == null) return;

                try
                {
                    // form is read once into a local so the checks and BeginInvoke use the same
                    // instance. BeginInvoke queues the script on the UI thread without blocking
                    // this worker.
                    var f = form;
                    if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
                    f.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // The state is checked again on the UI thread because readiness or
                            // visibility may have changed during collection. The script calls
                            // velveroData only if the page has defined it, and passes the JSON as
                            // an object literal.
                            if (ready && !wallpaperHidden && web != null && web.CoreWebView2 != null)
                                web.CoreWebView2.ExecuteScriptAsync("window.velveroData && velveroData(" + json + ")");
                        }
                        catch (Exception ex)
                        {
                            if (!pushErrLogged) { pushErrLogged = true; Log("velveroData EX: " + ex.Message); }
                        }
                    }));
                }
                catch { }
            });
        }
        catch (Exception ex)
        {
            // The flag is cleared here because, when scheduling fails, the worker's finally block
            // never ran.
            collecting = false;
            if (!pushErrLogged) { pushErrLogged = true; Log("PushData EX: " + ex); }
        }
    }

    /// <summary>
    /// Runs on the worker thread. Temperatures are read on every tick; GPU, drives, network and
    /// QualityTick only on heavy ticks, and light ticks reuse lastGpu and lastDrives.
    /// </summary>
    static string CollectData(bool heavyTick)
    {
        double cpu = 0;
        try { cpu = cpuPc?.NextValue() ?? 0f; } catch { }
        // The counter reading is clamped to 0–100.
        if (cpu > 100) cpu = 100;
        if (cpu < 0) cpu = 0;

        var sw = Stopwatch.StartNew();
        var (cpuTemp, gpuTempSensor, sensors) = ReadTemps();
        long sensorsMs = sw.ElapsedMilliseconds;
        long gpuMs = 0, drivesMs = 0, netMs = 0;

        if (heavyTick)
        {
            sw.Restart();
            try
            {
                lastGpu = GpuMonitor.Sample(sensors);
                var active = GpuMonitor.ActiveAdapter;
                if (active != null && !string.IsNullOrEmpty(active.Name)) gpuName = GpuNames.Short(active.Name);
            }
            catch (Exception ex)
            {
                if (!gpuErrLogged) { gpuErrLogged = true; Log("GpuMonitor.Sample: " + ex.Message); }
            }
            gpuMs = sw.ElapsedMilliseconds;

            sw.Restart();
            if (drivesSkip > 0) drivesSkip--;
            else
            {
                lastDrives = ReadDrives();
                drivesMs = sw.ElapsedMilliseconds;
                // A drive read slower than 400 ms skips the next five heavy ticks, about ten timer
                // ticks. While skipping, "(реже)" is added to the timing summary.
                if (drivesMs > 400) drivesSkip = 5;
            }

            sw.Restart();
            if (netSkip > 0) netSkip--;
            else
            {
                ReadNet();
                netMs = sw.ElapsedMilliseconds;
                // The network read follows the same rule as drives: over 400 ms skips the next
                // five heavy ticks.
                if (netMs > 400) netSkip = 5;
            }
            QualityTick(cpu);
        }

        lastCollectParts = $"датчики {sensorsMs}, видеокарта {gpuMs}, диски {drivesMs}{(drivesSkip > 0 ? " (реже)" : "")}, сеть {netMs}{(netSkip > 0 ? " (реже)" : "")} мс";

        // If GpuMonitor lists any adapter, the active adapter's temperature is used, or null if
        // there is no active adapter. The sensor value is used only when the list is empty.
        double? gpuTemp = GpuMonitor.Adapters.Count > 0 ? GpuMonitor.ActiveAdapter?.Temp : gpuTempSensor;
        // dwLength must hold the struct size before GlobalMemoryStatusEx is called. If the call
        // throws, the other fields stay zero and both totals come out as 0.
        var mem = new Native.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
        try { Native.GlobalMemoryStatusEx(ref mem); } catch { }
        // Dividing by 1073741824 (1024³) gives GiB, e.g. 17 179 869 184 bytes gives 16.
        double totalGb = mem.ullTotalPhys / 1073741824.0;
        double usedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;
        var drives = JsonSerializer.SerializeToNode(lastDrives) as JsonArray;

        // Build creates the base payload, and AddV16 adds to it from the adapter list, the active
        // adapter and lastDn/lastUp. HealthFeed gets the same readings before the JSON string is
        // returned.
        var payload = DataPayload.Build(cpu, lastGpu, (int)mem.dwMemoryLoad, cpuName, gpuName, usedGb, totalGb, cpuTemp, gpuTemp, drives);
        DataPayload.AddV16(payload, GpuMonitor.Adapters, GpuMonitor.Active, lastDn, lastUp);
        HealthFeed(cpu, cpuTemp, (int)mem.dwMemoryLoad, usedGb, totalGb);
        return payload.ToJsonString();
    }
}
