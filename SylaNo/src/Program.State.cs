/*
 * Holds the tray program's shared static state and the routines built on it. Each CPU sample goes
 * into a short rolling queue that feeds a health report, which is cached as JSON and posted to the
 * UI when asked for. Timers drive a periodic service reminder and a news refresh. News is used
 * only after its detached signature checks out against an embedded certificate and a pinned root.
 * When ForkBranch.Detect reports a fork install, the migration parks that install's content
 * folders in a reserve directory and stores a pending wallpaper, which FinishForkWallpaper later
 * maps to a local theme. Config edits are read-modify-write cycles on the JSON config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using SylaNo.Core;

internal sealed partial class Program
{
    /// <summary>
    /// Flags and counters below are process-wide statics; the ones marked volatile are read and
    /// written from more than one thread.
    /// </summary>
    static int logRotateCheckCounter = 0;
    static bool ready = false;
    static nint renderHwnd = IntPtr.Zero;
    static nint hookId = IntPtr.Zero;
    static bool wallpaperHidden = false;
    static bool allMonitorsCovered = false;
    static bool sessionLocked = false;
    static List<MonitorRect> monitors = new List<MonitorRect>();
    static List<int> pausedMonitors = new List<int>();
    static bool onBattery = false;
    static bool ecoMode = false;
    static bool batteryPauseAll = false;
    static volatile bool collecting = false;
    static DateTime lastSlowCollectLog = DateTime.MinValue;
    static volatile bool stallWatchStop = false;
    static DateTime lastStallLog = DateTime.MinValue;
    static volatile bool intentionalExit = false;
    /// <summary>
    /// Captured once when the class is first touched, so it stays fixed for the life of the
    /// process.
    /// </summary>
    static readonly DateTime processStartedAt = DateTime.Now;
    static volatile bool watchdogSuspended = false;
    static int watchdogLostStreak = 0;
    static nint lastAttachedParent = IntPtr.Zero;
    static bool systemEventsHooked = false;
    static bool silentInstall = false;
    static readonly string[] GpuModeValues = SylaNo.Core.GpuMode.Values;
    static bool webRuntimeRepairTried = false;
    static int webRecoveryAttempts = 0;
    static DateTime lastWebRecovery = DateTime.MinValue;
    /// <summary>
    /// UI palette colors used by the classic WinForms windows; they are spread over this block and
    /// the TEXT/CARD2/LINE/TEAL fields further down.
    /// </summary>
    static readonly Color BG = Color.FromArgb(14, 15, 22);
    static readonly Color CARD = Color.FromArgb(24, 26, 36);
    static readonly Color ACCENT = Color.FromArgb(255, 47, 47);
    static readonly Color MUTE = Color.FromArgb(154, 160, 171);
    static bool updating = false;
    static bool startupChecked = false;
    static readonly TimeSpan UPDATE_BACKOFF = TimeSpan.FromHours(24);
    static bool gpuErrLogged = false;
    static int dataTickCounter = 0;
    static double lastGpu = 0d;
    static List<object> lastDrives = new List<object>();
    static bool timersStarted = false;
    static readonly LhmVisitor lhmVisitor = new LhmVisitor();
    static bool lhmTempLogged = false;
    static bool pushErrLogged = false;
    /// <summary>
    /// Both network counters start at -1 and netPrevAt at DateTime.MinValue until real values are
    /// stored.
    /// </summary>
    static long netPrevRx = -1L;
    static long netPrevTx = -1L;
    static DateTime netPrevAt = DateTime.MinValue;
    static string lastCollectParts = "";
    /// <summary>
    /// Keyed by string, each entry keeps a timestamp next to the cached value.
    /// </summary>
    static readonly Dictionary<string, (DateTime, object)> netDriveCache = new Dictionary<string, (DateTime, object)>();
    static readonly QualityGovernor qualityGovernor = new QualityGovernor();
    static string lastQualityKey = "";
    static readonly Color TEXT = Color.FromArgb(241, 243, 245);
    static readonly Color CARD2 = Color.FromArgb(32, 35, 47);
    static readonly Color LINE = Color.FromArgb(42, 45, 58);
    static readonly Color TEAL = Color.FromArgb(37, 208, 230);
    /// <summary>
    /// Rolling window of the most recent CPU load samples, capped at 24 by HealthFeed; it is locked
    /// on every access.
    /// </summary>
    static readonly Queue<double> cpuMinute = new Queue<double>();
    static JsonArray newsItems = new JsonArray();
    static DateTime newsFetchedAt = DateTime.MinValue;

    static void HealthFeed(double cpu, double? cpuTemp, int ramPct, double ramUsed, double ramTotal)
    {
        try
        {
            // The sample is always recorded, even when the report is skipped below, so the average
            // stays current for the next time the health page is opened.
            lock (cpuMinute)
            {
                cpuMinute.Enqueue(cpu);
                while (cpuMinute.Count > 24) cpuMinute.Dequeue();
            }
            // Skips building the report only when nobody is watching and a cached report already
            // exists, so the first call always produces lastHealthJson.
            if (!healthWanted && lastHealthJson != null) return;

            double avg;
            // The queue is never empty here because a sample was just enqueued, so Average cannot
            // throw.
            lock (cpuMinute) avg = cpuMinute.Average();

            var gpu = GpuMonitor.ActiveAdapter;
            var items = new List<HealthItem>
            {
                HealthAdvice.CpuTemp(cpuTemp),
                HealthAdvice.GpuTemp(gpu == null ? null : gpu.Temp, gpu == null ? "" : GpuNames.Short(gpu.Name)),
                HealthAdvice.CpuLoad(avg),
                HealthAdvice.Ram(ramPct, ramUsed, ramTotal),
            };
            // Only fixed drives that are ready and report a positive size are listed; per-drive
            // failures are swallowed so one bad volume does not drop the whole report.
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.TotalSize <= 0) continue;
                    // Used percent is (total - free) * 100 / total and free space is bytes / 2^30;
                    // a 500 GiB drive with 100 GiB free gives 80% and 100.
                    items.Add(HealthAdvice.Drive(drive.Name.TrimEnd('\\'),
                        (drive.TotalSize - drive.AvailableFreeSpace) * 100d / drive.TotalSize,
                        drive.AvailableFreeSpace / 1073741824d));
                }
                catch { }
            }
            // The overall light is computed from all items, including the drives added above.
            var light = HealthAdvice.Overall(items);

            var gpus = new JsonArray();
            // The index is compared with GpuMonitor.Active so the UI can mark which adapter the
            // temperature advice above was based on.
            for (int i = 0; i < GpuMonitor.Adapters.Count; i++)
            {
                var g = GpuMonitor.Adapters[i];
                gpus.Add(new JsonObject
                {
                    ["name"] = GpuNames.Short(g.Name),
                    ["full"] = g.Name,
                    ["kind"] = g.Kind,
                    ["active"] = i == GpuMonitor.Active,
                    ["load"] = Math.Round(g.Load),
                    ["temp"] = g.Temp.HasValue ? JsonValue.Create(Math.Round(g.Temp.Value)) : null,
                    ["vramUsed"] = g.VramUsedGB.HasValue ? JsonValue.Create(Math.Round(g.VramUsedGB.Value, 1)) : null,
                    ["vramTotal"] = g.VramTotalGB.HasValue ? JsonValue.Create(Math.Round(g.VramTotalGB.Value, 1)) : null,
                });
            }

            // Uptime is read from the Stopwatch timestamp (the performance counter), which counts
            // from the system boot, not from this process start.
            var up = TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            var r = new JsonObject();
            r["light"] = light.ToString().ToLowerInvariant();
            r["headline"] = HealthAdvice.Headline(light);
            r["items"] = new JsonArray(items.Select(x => (JsonNode?)x.ToJson()).ToArray());
            r["cpu"] = new JsonObject
            {
                ["name"] = cpuName ?? "",
                ["load"] = Math.Round(cpu),
                ["avg"] = Math.Round(avg),
                ["temp"] = cpuTemp.HasValue ? JsonValue.Create(Math.Round(cpuTemp.Value)) : null,
            };
            r["gpus"] = gpus;
            r["ram"] = new JsonObject
            {
                ["pct"] = ramPct,
                ["used"] = Math.Round(ramUsed, 1),
                ["total"] = Math.Round(ramTotal),
            };
            // Days are shown only when nonzero; 27 hours of uptime becomes 1 д 3 ч 0 мин.
            r["uptime"] = (up.Days > 0 ? up.Days + " д " : "") + up.Hours + " ч " + up.Minutes + " мин";
            r["sensors"] = hardwareMonitor != null;
            r["service"] = ServiceState(ReadConfig());
            // The cached string is refreshed on every full build, so a later request can be
            // answered without waiting for the next sample.
            lastHealthJson = r.ToJsonString();
            if (healthWanted) PostToUi("btcui.health(" + lastHealthJson + ")");
        }
        catch (Exception ex)
        {
            // Only the first failure is logged; later exceptions are dropped silently for the rest
            // of the process.
            if (!healthErrLogged)
            {
                healthErrLogged = true;
                Log("HealthFeed: " + ex.Message);
            }
        }
    }

    static JsonObject ServiceState(JsonObject cfg)
    {
        // A null due date leaves the due, dueText and overdue fields empty or false.
        DateTime? due = ServiceReminder.DueDate(cfg);
        return new JsonObject
        {
            ["on"] = ServiceReminder.Enabled(cfg),
            ["months"] = ServiceReminder.Months(cfg),
            ["last"] = CfgStr(cfg, "serviceLast", ""),
            ["due"] = due.HasValue ? due.Value.ToString("yyyy-MM-dd") : "",
            ["dueText"] = due.HasValue ? due.Value.ToString("d MMMM yyyy", new CultureInfo("ru-RU")) : "",
            ["overdue"] = due.HasValue && DateTime.Today >= due.Value.Date,
        };
    }

    static void StartServiceReminder()
    {
        try
        {
            var cfg = ReadConfig();
            // EnsureStarted returning true means it changed cfg, and only then is the config
            // rewritten.
            if (ServiceReminder.EnsureStarted(cfg, DateTime.Today))
            {
                WriteConfig(cfg);
                Log("обслуживание: отсчёт напоминания начат с " + cfg["serviceLast"]?.ToString());
            }
            // The repeating timer fires every 6 hours (21,600,000 ms) and also triggers the news
            // refresh, whose own 12-hour throttle decides whether a download happens.
            serviceTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
            serviceTimer.Tick += (_, _) =>
            {
                CheckServiceReminder();
                _ = RefreshNews();
            };
            serviceTimer.Start();
            // One-shot timer that stops and disposes itself after the first check, 90 seconds
            // after start, so the first reminder does not wait six hours.
            var first = new System.Windows.Forms.Timer { Interval = 90000 };
            first.Tick += (_, _) =>
            {
                first.Stop();
                first.Dispose();
                CheckServiceReminder();
            };
            first.Start();
            // Balloon clicks open the health page only after CheckServiceReminder has set
            // balloonOpensHealth.
            tray.BalloonTipClicked += (_, _) =>
            {
                if (balloonOpensHealth) ShowSettings("health");
            };
        }
        catch (Exception ex)
        {
            Log("StartServiceReminder: " + ex.Message);
        }
    }

    static void CheckServiceReminder()
    {
        try
        {
            var cfg = ReadConfig();
            // ShouldNotify decides from the config and the current time; nothing below runs when
            // it returns false.
            if (!ServiceReminder.ShouldNotify(cfg, DateTime.Now)) return;
            // The shown date is written to the config before the balloon is displayed, so
            // ShouldNotify sees it on later checks even if the tip fails to show.
            cfg["serviceShown"] = DateTime.Today.ToString("yyyy-MM-dd");
            WriteConfig(cfg);
            balloonOpensHealth = true;
            tray.ShowBalloonTip(15000, "Пора обслужить компьютер",
                "Прошло " + ServiceReminder.Months(cfg) + " мес. Чистка от пыли и свежая термопаста вернут тишину и прохладу. BRITEREX, +7 (900) 000-00-00. Нажмите, чтобы открыть «Здоровье ПК».",
                ToolTipIcon.Info);
            Log("обслуживание: показано напоминание");
        }
        catch (Exception ex)
        {
            Log("CheckServiceReminder: " + ex.Message);
        }
    }

    static string NewsCache => Path.Combine(BASE, "news_cache.json");

    static X509Certificate2? OurLeafCert()
    {
        // Returns null when the embedded certificate resource is absent; otherwise the resource
        // bytes are buffered and loaded as a certificate.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SylaNo.velvero_codesign.cer");
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return X509CertificateLoader.LoadCertificate(ms.ToArray());
    }

    static bool AcceptNews(byte[] json, byte[] sig, string from)
    {
        using var leaf = OurLeafCert();
        using var root = PinnedRootCert();
        // The verification uses both the embedded leaf and the pinned root; on failure the current
        // newsItems are left untouched.
        if (!CodeSignPin.VerifyDetached(json, sig, leaf, root, out _))
        {
            Log("новости (" + from + "): подпись НЕ сошлась — не показываю");
            return false;
        }
        // Items are parsed with the current time, and this replaces the whole list rather than
        // merging.
        newsItems = SignedNews.Items(json, DateTime.Now);
        return true;
    }

    static async Task RefreshNews()
    {
        try
        {
            // The disk cache is read only when nothing is loaded yet and both the JSON and its
            // .sig file exist; it is verified like a download.
            if (newsItems.Count == 0 && File.Exists(NewsCache) && File.Exists(NewsCache + ".sig"))
                AcceptNews(File.ReadAllBytes(NewsCache), File.ReadAllBytes(NewsCache + ".sig"), "кэш");
            // Self-test stops after the cache check, so no network request is ever made there.
            if (Selftest)
            {
                SelftestLog("новости из кэша: " + newsItems.Count + " (подпись проверена)");
                return;
            }
            if (DateTime.Now - newsFetchedAt < TimeSpan.FromHours(12)) return;
            // The timestamp is set before the request, so a failed or rejected download also waits
            // 12 hours before the next try.
            newsFetchedAt = DateTime.Now;

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.Add("User-Agent", "SylaNo/" + AppVersion);
            var resp = await http.GetAsync(NEWS_URL);
            if (!resp.IsSuccessStatusCode) return;
            byte[] json = await resp.Content.ReadAsByteArrayAsync();
            // Unlike the first request, GetByteArrayAsync throws on a non-success status, which
            // lands in the catch below and is logged.
            byte[] sig = await http.GetByteArrayAsync(NEWS_URL + ".sig");
            // Size caps are 65,536 bytes for the JSON and 4,096 bytes for the signature, checked
            // after both are downloaded.
            if (json.Length > 65536 || sig.Length > 4096)
            {
                Log("новости: слишком большой файл — пропускаю");
                return;
            }
            if (AcceptNews(json, sig, "сервер"))
            {
                // The cache is written only after the signature verified, so a file pair on disk
                // has passed verification when saved.
                File.WriteAllBytes(NewsCache, json);
                File.WriteAllBytes(NewsCache + ".sig", sig);
                Log("новости: принято " + newsItems.Count + " (подпись CN=BRITEREX верна)");
                PushUiState();
            }
        }
        catch (Exception ex)
        {
            Log("новости: " + ex.Message);
        }
    }

    static int NewsUnseen()
    {
        // A missing or non-array newsSeen entry yields an empty set, so every item counts as
        // unseen.
        var seen = (ReadConfig()["newsSeen"] as JsonArray)?.Select(x => x?.ToString()).ToHashSet() ?? new HashSet<string?>();
        return newsItems.Count(n => !seen.Contains(n?["id"]?.ToString()));
    }

    static IEnumerable<string> ContentMarkers()
    {
        // Markers use forward slashes and are converted to the platform separator before checking
        // under CONTENT; only markers that exist are yielded.
        foreach (var marker in new[] { "_core/photogl.js", "_ui/detail.html", "LivelyProperties.json" })
        {
            if (File.Exists(Path.Combine(CONTENT, marker.Replace('/', Path.DirectorySeparatorChar))))
                yield return marker;
        }
    }

    static void MigrateFromForkIfNeeded(string? installedVersion, string where)
    {
        try
        {
            var cfg = ReadConfig();
            if (!ForkBranch.Detect(installedVersion, cfg, ContentMarkers())) return;
            Log("ВЕТКА 2.7: обнаружена (" + where + ", exe=" + (installedVersion ?? "?") + ", last_applied="
                + ((cfg["update"] as JsonObject)?["last_applied_version"]?.ToString() ?? "-") + ") — перевожу на наш канал");
            // A timestamped copy of the config is taken before any change; a failed backup does
            // not stop the migration.
            try { File.Copy(ConfigPath, ConfigPath + ".bak_vetka27_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), true); } catch { }
            if (ForkBranch.ResetUpdateState(cfg)) Log("ВЕТКА 2.7: сброшено состояние обновлений 2.7.x");

            string wallpaper = CfgStr(cfg, "wallpaper", "");
            // The configured wallpaper is stored as pending only when it has no theme.json under
            // CONTENT; FinishForkWallpaper later resolves it.
            if (!string.IsNullOrEmpty(wallpaper) && !File.Exists(Path.Combine(CONTENT, wallpaper, "theme.json")))
                cfg["forkWallpaper"] = wallpaper;
            cfg["forkMigrated"] = AppVersion + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            WriteConfig(cfg);

            if (Directory.Exists(CONTENT))
            {
                string reserve = Path.Combine(CONTENT, "_vetka27_rezerv");
                // Folders that IsForkOnlyFolder flags are moved into the reserve folder, and an
                // earlier copy with the same name there is deleted first so Move does not fail.
                foreach (var dir in Directory.GetDirectories(CONTENT))
                {
                    string name = Path.GetFileName(dir);
                    bool hasTheme = File.Exists(Path.Combine(dir, "theme.json"));
                    // A folder counts as a pack if pack.json sits in it or in any direct
                    // subfolder.
                    bool hasPack = File.Exists(Path.Combine(dir, "pack.json"))
                        || Directory.GetDirectories(dir).Any(x => File.Exists(Path.Combine(x, "pack.json")));
                    if (!ForkBranch.IsForkOnlyFolder(name, hasTheme, hasPack)) continue;
                    try
                    {
                        Directory.CreateDirectory(reserve);
                        string target = Path.Combine(reserve, name);
                        if (Directory.Exists(target)) Directory.Delete(target, true);
                        Directory.Move(dir, target);
                        Log("ВЕТКА 2.7: папка " + name + " → _vetka27_rezerv");
                    }
                    catch (Exception ex)
                    {
                        Log("ВЕТКА 2.7: не перенёс " + name + ": " + ex.Message);
                    }
                }
                foreach (var file in new[] { "LivelyProperties.json" })
                {
                    try
                    {
                        string src = Path.Combine(CONTENT, file);
                        if (File.Exists(src))
                        {
                            Directory.CreateDirectory(reserve);
                            File.Delete(Path.Combine(reserve, file));
                            File.Move(src, Path.Combine(reserve, file));
                        }
                    }
                    catch { }
                }
                // Deleting the content stamp is done only when CONTENT exists, after its folders
                // have been moved.
                try { File.Delete(ContentStampPath); } catch { }
            }

            if (!Selftest)
            {
                try { RemoveOurTrustCerts("ветка 2.7"); }
                catch (Exception ex) { Log("ВЕТКА 2.7: сертификаты: " + ex.Message); }
                // The installer path skips re-creating the autostart task and uninstall entry; all
                // other callers recreate them.
                if (where != "установщик")
                {
                    try
                    {
                        CreateAutostartTask();
                        RegisterUninstallEntry();
                    }
                    catch (Exception ex) { Log("ВЕТКА 2.7: задача: " + ex.Message); }
                }
            }
            // Runs on every migration, after the other steps, and only reports leftovers via
            // forkNote.
            DetectForkLeftovers();
        }
        catch (Exception ex)
        {
            Log("MigrateFromForkIfNeeded: " + ex);
        }
    }

    static void FinishForkWallpaper()
    {
        try
        {
            var cfg = ReadConfig();
            string forkWallpaper = CfgStr(cfg, "forkWallpaper", "");
            if (string.IsNullOrEmpty(forkWallpaper)) return;
            // Maps each source pack to the id of the first theme that names it; later themes with
            // the same pack are ignored.
            var byPack = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var theme in LoadThemes())
            {
                if (!string.IsNullOrEmpty(theme.SourcePack) && !byPack.ContainsKey(theme.SourcePack))
                    byPack[theme.SourcePack] = theme.Id;
            }
            string? mapped = ForkBranch.MapWallpaper(forkWallpaper, byPack);
            // The pending fork wallpaper is removed whether or not a mapping is found, so this
            // runs only once. When nothing matches, it falls back to "velvero-neon".
            cfg.Remove("forkWallpaper");
            if (mapped != null)
            {
                cfg["wallpaper"] = mapped;
                Log("ВЕТКА 2.7: обои «" + forkWallpaper + "» → наша тема " + mapped);
            }
            else
            {
                cfg["wallpaper"] = "velvero-neon";
                Log("ВЕТКА 2.7: обои «" + forkWallpaper + "» у нас не найдены — ставлю фирменную");
            }
            WriteConfig(cfg);
        }
        catch (Exception ex)
        {
            Log("FinishForkWallpaper: " + ex.Message);
        }
    }

    static void DetectForkLeftovers()
    {
        try
        {
            string query = RunCapture("sc", new[] { "query", "NetFixSvc" }) ?? "";
            // The service counts as present when the sc query output mentions either SERVICE_NAME
            // or STATE, case-insensitively.
            bool service = query.Contains("SERVICE_NAME", StringComparison.OrdinalIgnoreCase) || query.Contains("STATE", StringComparison.OrdinalIgnoreCase);
            bool folder = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NetFix"));
            // Nothing is removed; the service and folder are left in place and only the note text
            // for the settings window is set.
            if (service || folder)
            {
                forkNote = "От версии 2.7 на компьютере остался отдельный компонент NetFix" + (service ? " (служба NetFixSvc)" : "")
                    + ". Живые обои его не используют и не обновляют. Удалить его можно в «Параметры Windows → Приложения» или обратиться в BRITEREX.";
                Log("ВЕТКА 2.7: найден NetFix (служба=" + service + ", папка=" + folder + ") — не трогаю, сообщаю в окне настроек");
            }
        }
        catch { }
    }

    static string? InstalledExeVersion()
    {
        try
        {
            // Returns null when the installed exe is missing or its version info cannot be read;
            // FileVersion itself may also be null.
            return File.Exists(InstalledExe) ? FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion : null;
        }
        catch
        {
            return null;
        }
    }

    internal static List<TaskbarStyle.Preset> GetCustomPresets() => LoadCustomPresets(ReadConfig());

    internal static (double, double) RgbToHueSaturation(int r, int g, int b)
    {
        // Channels are scaled to 0..1; the result is hue in degrees 0..360 and HSV saturation
        // delta/max.
        double rf = r / 255d, gf = g / 255d, bf = b / 255d;
        double max = Math.Max(rf, Math.Max(gf, bf));
        double min = Math.Min(rf, Math.Min(gf, bf));
        double delta = max - min;
        double hue = 0d;
        if (delta > 0d)
        {
            // The remainder keeps the sign, so a negative value here is corrected below; for (255,
            // 0, 128): (0 - 0.502) % 6 = -0.502, times 60 is -30.1, plus 360 gives 329.9,
            // saturation 1.
            if (max == rf) hue = (gf - bf) / delta % 6d;
            else if (max == gf) hue = (bf - rf) / delta + 2d;
            else hue = (rf - gf) / delta + 4d;
            hue *= 60d;
            if (hue < 0d) hue += 360d;
        }
        // Black (max 0) returns saturation 0 instead of dividing by zero; greys return hue 0.
        return (hue, max > 0d ? delta / max : 0d);
    }

    /// <summary>
    /// Read-modify-write of the whole config; the UI is pushed fresh config and state only once
    /// startup has set ready.
    /// </summary>
    internal static void UpdateConfig(Action<JsonObject> change)
    {
        var cfg = ReadConfig();
        change(cfg);
        WriteConfig(cfg);
        if (ready)
        {
            PushConfig();
            PushState();
        }
    }

    /// <summary>
    /// A panel's Tag stores its accumulated content height; a panel without an int tag counts as
    /// 80.
    /// </summary>
    internal static int GetPanelHeight(Panel pg) => pg.Tag is int h ? h : 80;

    /// <summary>
    /// Adding 40 to an untagged panel stores 120.
    /// </summary>
    internal static void AddPanelHeight(Panel pg, int h) => pg.Tag = GetPanelHeight(pg) + h;

    // Снимок классического окна в самопроверке.
    static void SaveControlBitmap(string name, Form form)
    {
        // The bitmap covers the whole form size and is disposed after saving into the self-test
        // folder.
        using var bmp = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
        bmp.Save(Path.Combine(selftestDir, name));
    }

    private sealed partial class RealUninstallOps : IUninstallOps
    {
        /// <summary>
        /// Each operation of the uninstall interface is forwarded to a Program helper or a system
        /// command.
        /// </summary>
        public void Log(string message) => Program.Log(message);

        public void StopScheduledTask(string taskName) => Program.Run("schtasks", new[] { "/end", "/tn", taskName });

        public void DeleteScheduledTask(string taskName) => Program.Run("schtasks", new[] { "/delete", "/tn", taskName, "/f" });

        public void DeleteFirewallRule(string ruleName) => Program.Run("netsh", new[] { "advfirewall", "firewall", "delete", "rule", "name=" + ruleName });

        /// <summary>
        /// Applying a preset with Off set is how the taskbar style is returned to its default.
        /// </summary>
        public void ResetTaskbarStyle() => TaskbarStyle.Apply(new TaskbarStyle.Preset { Off = true });

        public void KillOtherEngineProcesses()
        {
            var self = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(SHOP_NAME))
            {
                // The current process is skipped so the uninstaller does not kill itself.
                if (p.Id == self.Id) continue;
                try
                {
                    p.Kill();
                    // Each kill waits up to 3 seconds; a failure is logged and the loop moves on
                    // to the next process.
                    p.WaitForExit(3000);
                }
                catch (Exception ex)
                {
                    Program.Log("uninstall kill pid=" + p.Id + ": " + ex.Message);
                }
            }
        }

        public void RemoveUninstallRegistryEntry() => Program.RemoveUninstallEntry();
    }
}
