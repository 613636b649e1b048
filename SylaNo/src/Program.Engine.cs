using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using SylaNo.Core;
using static Native;

// Движок обоев: константы, общее состояние, журнал, запуск процессов и порядок старта.
internal sealed partial class Program
{
    // ---- магазин и пути ------------------------------------------------------
    const string SHOP_NAME = "BRITEREX";
    const string TASK_NAME = "BRITEREX Wallpaper";
    // Метка нового формата задачи автозапуска (пишется в XML задачи).
    const string TASK_MARKER = "BRITEREX-TASK-V2";
    const string SHOP_SITE = "https://briterex.ru";
    const string SHOP_PHONE = "+7 (900) 000-00-00";
    const string SHOP_ADDR = "Город, ул. Примерная, 1 · ежедн. 11:00–20:00";
    const string CODESIGN_ROOT_THUMBPRINT = CodeSignPin.RootThumbprint;
    const string RUNTIME_URL = "https://briterex.ru/wallpaper/webview2-runtime.tgz";
    // Сервер обновлений и новостей можно сменить ключами updateUrl/newsUrl в config.json.
    static string UPDATE_URL => CfgStr(ReadConfig(), "updateUrl", "https://briterex.ru/wallpaper/update.json");
    static string NEWS_URL => CfgStr(ReadConfig(), "newsUrl", "https://briterex.ru/wallpaper/news.json");

    // Версия сборки в виде «1.6.0».
    static readonly string AppVersion = typeof(Program).Assembly.GetName().Version.ToString(3);
    static readonly string BASE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SHOP_NAME);
    static readonly string CONTENT = Path.Combine(BASE, "content");
    static readonly string ConfigPath = Path.Combine(BASE, "config.json");
    // Есть, пока страница обоев ни разу не загрузилась.
    static readonly string CRASHFLAG = Path.Combine(BASE, "crash.flag");
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", SHOP_NAME);
    static readonly string InstalledExe = Path.Combine(InstallDir, SHOP_NAME + ".exe");
    static readonly string SelfExe = typeof(Program).Assembly.Location;
    static string LogPath => Path.Combine(BASE, "engine.log");

    // ---- состояние -------------------------------------------------------------
    static WallForm form;
    static WebView2 web;
    static CoreWebView2Environment webEnv;
    static NotifyIcon tray;
    static Icon appIcon;
    static Form settingsForm, taskbarForm, catalogForm, licensesForm, uiForm;
    static WebView2 uiWeb;
    static bool uiReady = false;
    static string uiPendingSection = null;
    static volatile bool healthWanted = false;
    static bool healthErrLogged = false;
    static volatile string lastHealthJson = null;
    static bool balloonOpensHealth = false;
    static string forkNote = null;
    static Action catalogBack;
    static Action<string> catalogOpenDetail;
    static Action paletteRefresh;
    static System.Windows.Forms.Timer serviceTimer;
    // Делегат хука держим в поле, иначе сборщик мусора заберёт его из-под Windows.
    static HookProc hookRef;

    static Mutex instanceMutex;
    const int HOTKEY_QUIT = 1;
    static System.Windows.Forms.Timer watchdogTimer, coverageTimer;
    static readonly object logLock = new object();

    // ---- журнал ----------------------------------------------------------------
    // engine.log в BASE; больше 2 МБ — уходит в engine.old.log (проверка раз в 100 строк).
    static void Log(string msg)
    {
        try
        {
            lock (logLock)
            {
                Directory.CreateDirectory(BASE);
                if (logRotateCheckCounter++ % 100 == 0 && File.Exists(LogPath) && new FileInfo(LogPath).Length > 2 * 1024 * 1024)
                {
                    string old = Path.Combine(BASE, "engine.old.log");
                    File.Delete(old);
                    File.Move(LogPath, old);
                }
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
            }
        }
        catch { }
    }

    // ---- внешние процессы --------------------------------------------------------
    static string JoinArgs(string[] args) =>
        string.Join(" ", args.Select(a => a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\""));

    // Скрытый процесс; код выхода, -1 — не запустился.
    static int Run(string exe, params string[] args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, JoinArgs(args)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            p.WaitForExit();
            if (p.ExitCode != 0) Log("run " + exe + " " + JoinArgs(args) + ": rc=" + p.ExitCode);
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            Log("run " + exe + ": " + ex.Message);
            return -1;
        }
    }

    // Скрытый процесс; его stdout, null — не запустился.
    static string RunCapture(string exe, params string[] args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, JoinArgs(args)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
        catch (Exception ex)
        {
            Log("run " + exe + ": " + ex.Message);
            return null;
        }
    }

    // Открыть файл, папку или адрес тем, что назначено в системе.
    static void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log("Open " + target + ": " + ex.Message); }
    }

    // ---- выход -----------------------------------------------------------------
    static void Cleanup()
    {
        stallWatchStop = true;
        watchdogSuspended = true;
        try
        {
            watchdogTimer?.Stop();
            coverageTimer?.Stop();
            dataTimer?.Stop();
            serviceTimer?.Stop();
        }
        catch { }
        try { if (hookId != IntPtr.Zero) { UnhookWindowsHookEx(hookId); hookId = IntPtr.Zero; } }
        catch (Exception ex) { Log("Cleanup: хук мыши: " + ex.Message); }
        try { if (form != null && form.IsHandleCreated) UnregisterHotKey(form.Handle, HOTKEY_QUIT); }
        catch { }
        if (systemEventsHooked)
        {
            try
            {
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
                SystemEvents.PowerModeChanged -= OnPowerModeChanged;
                SystemEvents.SessionSwitch -= OnSessionSwitch;
            }
            catch { }
            systemEventsHooked = false;
        }
        // Панель задач возвращается к виду Windows, если стиль был включён.
        try { if (CfgStr(ReadConfig(), "taskbarPresetName", "Выключено") != "Выключено") TaskbarStyle.Stop(); }
        catch { }
        try { if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; } }
        catch { }
        try
        {
            if (instanceMutex != null)
            {
                instanceMutex.ReleaseMutex();
                instanceMutex.Dispose();
                instanceMutex = null;
                Log("single-instance мьютекс отпущен");
            }
        }
        catch (Exception ex) { Log("Cleanup: мьютекс: " + ex.Message); }
    }

    static void Quit()
    {
        Log("выход по команде");
        intentionalExit = true;
        Cleanup();
        try { if (File.Exists(CRASHFLAG)) File.Delete(CRASHFLAG); } catch { }
        Application.Exit();
    }

    internal static void OnHotkey(int id)
    {
        if (id == HOTKEY_QUIT) { Log("Ctrl+Alt+Q — выход"); Quit(); }
    }

    // ---- движок ----------------------------------------------------------------
    static void RunEngine()
    {
        bool first = true;
        try { instanceMutex = new Mutex(true, @"Local\" + SHOP_NAME + "-Wallpaper", out first); }
        catch (Exception ex) { Log("мьютекс: " + ex.Message); }
        if (!first)
        {
            Log("движок уже запущен — вторая копия выходит");
            instanceMutex.Dispose();
            instanceMutex = null;
            return;
        }
        Log("==== старт " + SHOP_NAME + " " + AppVersion + " (" + SelfExe + ")" + (Selftest ? " — самопроверка" : ""));
        try
        {
            Directory.CreateDirectory(BASE);
            if (File.Exists(CRASHFLAG)) Log("прошлый запуск не дождался загрузки обоев (остался crash.flag)");
            File.WriteAllText(CRASHFLAG, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch (Exception ex) { Log("crash.flag: " + ex.Message); }

        PrepareContentAndConfig();
        RemoveOurTrustCerts("старт");
        VerifyPendingUpdateOnStartup();
        RepairAutostartTaskIfNeeded();

        appIcon = LoadAppIcon();
        var vs = SystemInformation.VirtualScreen;
        form = new WallForm
        {
            Text = SHOP_NAME + " · Живые обои",
            FormBorderStyle = FormBorderStyle.None,
            BackColor = Color.Black,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual,
            Bounds = vs,
            Icon = appIcon,
        };
        web = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(web);
        form.Shown += OnFormShown;
        form.FormClosing += (_, e) => { if (!intentionalExit) Log("окно обоев закрывается не по команде: " + e.CloseReason); };

        var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = CARD,
            ForeColor = TEXT,
            ShowImageMargin = false,
        };
        menu.Items.Add("Настройки…", null, (_, _) => ShowSettings());
        menu.Items.Add("Каталог обоев…", null, (_, _) => ShowCatalog());
        menu.Items.Add("Оформление панели задач…", null, (_, _) => ShowTaskbarSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Проверить обновления", null, async (_, _) => await CheckUpdate(true));
        menu.Items.Add("О программе", null, (_, _) => ShowAbout());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Перезапустить обои", null, (_, _) => RestartEngine());
        menu.Items.Add("Удалить программу…", null, (_, _) => ConfirmAndUninstall());
        menu.Items.Add("Выход", null, (_, _) => Quit());
        try
        {
            tray = new NotifyIcon
            {
                Icon = appIcon ?? SystemIcons.Application,
                Text = SHOP_NAME + " · Живые обои " + AppVersion,
                ContextMenuStrip = menu,
                Visible = true,
            };
        }
        catch (Exception ex) { Log("трей: " + ex.Message); }

        Application.Run(form);
        if (!intentionalExit) Log("цикл сообщений окончен без команды выхода");
        Cleanup();
        Log("==== движок остановлен");
    }

    // Данные движка до окна: переход с ветки 2.7, контент, лицензии, config и обои ветки 2.7.
    static void PrepareContentAndConfig()
    {
        // Ветка 2.7 уносит свои папки (_ui, _core) и штамп — наш контент раскладывается после неё.
        MigrateFromForkIfNeeded(InstalledExeVersion(), "старт");
        try { EnsureContent(); }
        catch (Exception ex) { Log("EnsureContent: " + ex.Message); }
        EnsureThirdPartyNotices();
        EnsureCredits();
        try { EnsureConfig(); }
        catch (Exception ex) { Log("EnsureConfig: " + ex.Message); }
        EnsureConfigV15();
        var cfg = ReadConfig();
        if (QualityPolicy.Migrate(cfg))
        {
            WriteConfig(cfg);
            Log("config: режим качества " + cfg[QualityPolicy.Key]);
        }
        FinishForkWallpaper();
    }

    static void OnFormShown(object sender, EventArgs e)
    {
        try { AttachToDesktop(); }
        catch (Exception ex) { Log("AttachToDesktop: " + ex.Message); }
        try
        {
            if (!RegisterHotKey(form.Handle, HOTKEY_QUIT, MOD_CONTROL | MOD_ALT, (uint)Keys.Q))
                Log("Ctrl+Alt+Q не зарегистрирован, Win32 error=" + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        }
        catch (Exception ex) { Log("RegisterHotKey: " + ex.Message); }
        try { if (EngineDefaults.ClickThrough(ReadConfig())) InstallMouseHook(); }
        catch (Exception ex) { Log("InstallMouseHook: " + ex.Message); }
        _ = InitWeb();
        try { InitTaskbarFromConfig(); }
        catch (Exception ex) { Log("InitTaskbarFromConfig: " + ex.Message); }
        StartServiceReminder();
        HookSystemEvents();

        watchdogSuspended = false;
        watchdogTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        watchdogTimer.Tick += (_, _) => WatchdogTick();
        watchdogTimer.Start();
        coverageTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        coverageTimer.Tick += (_, _) => CheckFullscreenCoverage();
        coverageTimer.Start();
        StartStallWatch();
    }

    // ---- события системы ---------------------------------------------------------
    static void HookSystemEvents()
    {
        if (systemEventsHooked) return;
        try
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;
            systemEventsHooked = true;
        }
        catch (Exception ex) { Log("SystemEvents: " + ex.Message); }
    }

    // Сменились мониторы: окно снова во весь виртуальный экран, странице — новая раскладка.
    static void OnDisplaySettingsChanged(object sender, EventArgs e)
    {
        if (DeferToUiThread(() => OnDisplaySettingsChanged(sender, e))) return;
        RefreshMonitors();
        Log("мониторы изменились: " + monitors.Count);
        try
        {
            var vs = SystemInformation.VirtualScreen;
            if (form != null && form.IsHandleCreated) MoveWindow(form.Handle, 0, 0, vs.Width, vs.Height, true);
        }
        catch (Exception ex) { Log("мониторы: окно: " + ex.Message); }
        PushScreens();
    }

    static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e) => CheckPowerSource();

    // Экран заблокирован — обои не рисуются совсем.
    static void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (DeferToUiThread(() => OnSessionSwitch(sender, e))) return;
        if (e.Reason != SessionSwitchReason.SessionLock && e.Reason != SessionSwitchReason.SessionUnlock) return;
        sessionLocked = e.Reason == SessionSwitchReason.SessionLock;
        wallpaperHidden = allMonitorsCovered || sessionLocked;
        Log(sessionLocked ? "сеанс заблокирован — обои на паузе" : "сеанс разблокирован");
        PushState();
    }

    // ---- сторож: Explorer перезапустился — прикрепляемся заново ---------------------
    static void WatchdogTick()
    {
        if (watchdogSuspended || form == null || form.IsDisposed || !form.IsHandleCreated) return;
        try
        {
            var p = lastAttachedParent;
            var root = GetAncestor(form.Handle, GA_PARENT);
            if (root == IntPtr.Zero || root == GetDesktopWindow()) root = GetParent(form.Handle);
            if (p != IntPtr.Zero && root == p && IsWindow(p)) { watchdogLostStreak = 0; return; }
            // Два промаха подряд: Explorer успевает поднять рабочий стол.
            if (++watchdogLostStreak < 2) return;
            watchdogLostStreak = 0;
            Log("сторож: окно обоев потеряло рабочий стол (parent=" + p + ") — прикрепляю заново");
            watchdogSuspended = true;
            try
            {
                AttachToDesktop();
                RefreshMonitors();
                PushScreens();
            }
            finally { watchdogSuspended = false; }
        }
        catch (Exception ex)
        {
            watchdogTimer.Stop();
            Log("сторож рабочего стола выключен: " + ex.Message);
        }
    }

    // ---- полноэкранные окна: пауза накрытых мониторов --------------------------------
    static void CheckFullscreenCoverage()
    {
        try
        {
            var paused = new List<int>();
            var fg = GetForegroundWindow();
            if (fg != IntPtr.Zero && fg != form.Handle && !ScreenCoverage.IsNeverCoveringClass(ClassNameOf(fg)) && GetWindowRect(fg, out RECT r))
            {
                var w = new ScreenCoverage.Rect(r.Left, r.Top, r.Right, r.Bottom);
                for (int i = 0; i < monitors.Count; i++)
                {
                    var m = monitors[i];
                    if (ScreenCoverage.CoversWholeScreen(w, new ScreenCoverage.Rect(m.X, m.Y, m.X + m.W, m.Y + m.H))) paused.Add(i);
                }
            }
            bool all = monitors.Count > 0 && paused.Count == monitors.Count;
            if (all == allMonitorsCovered && paused.SequenceEqual(pausedMonitors)) return;
            pausedMonitors = paused;
            allMonitorsCovered = all;
            wallpaperHidden = allMonitorsCovered || sessionLocked;
            Log(paused.Count == 0 ? "полноэкранных окон нет — анимация идёт"
                : "во весь экран: " + ClassNameOf(fg) + " — пауза мониторов " + string.Join(",", paused.Select(i => i + 1)) + (all ? " (закрыты все)" : ""));
            PushState();
        }
        catch (Exception ex)
        {
            coverageTimer.Stop();
            Log("слежение за полноэкранными окнами выключено: " + ex.Message);
        }
    }

    // ---- зависания UI-потока -----------------------------------------------------
    // Фоновый поток раз в секунду ставит пустую задачу в UI-поток и меряет, когда её выполнят.
    static void StartStallWatch()
    {
        stallWatchStop = false;
        var t = new Thread(() =>
        {
            while (!stallWatchStop)
            {
                Thread.Sleep(1000);
                var f = form;
                if (f == null || f.IsDisposed || !f.IsHandleCreated) continue;
                var done = new ManualResetEventSlim();
                var sw = Stopwatch.StartNew();
                try { f.BeginInvoke(new Action(done.Set)); }
                catch { continue; }
                while (!done.Wait(1000) && !stallWatchStop) { }
                double ms = sw.Elapsed.TotalMilliseconds;
                if (StallPolicy.ShouldLog(ms, DateTime.Now, lastStallLog))
                {
                    lastStallLog = DateTime.Now;
                    Log("UI-поток не отвечал " + ms.ToString("0") + " мс");
                }
            }
        })
        { IsBackground = true, Name = "stall-watch" };
        t.Start();
    }
}

// Распаковка zip с перезаписью (в .NET Framework у ExtractToDirectory её нет).
internal static class ZipOverwriteExtensions
{
    public static void ExtractToDirectory(this ZipArchive zip, string dir, bool overwriteFiles)
    {
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries)
        {
            string path = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("путь вне папки распаковки: " + entry.FullName);
            if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            entry.ExtractToFile(path, overwriteFiles);
        }
    }
}
