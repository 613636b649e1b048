/*
 * Gathers desktop and hardware data and passes it to the wallpaper page: monitor layout, power and
 * pause state, processor and video card names, drive fill, network speed and temperatures. The
 * same data also picks the animation quality level. CheckPowerSource sets onBattery, ecoMode and
 * batteryPauseAll. QualityDecide and QualityTick then read those flags. QualityRecompute stores
 * the ungoverned level in qualityBase, which the governor samples from the background data tick
 * and from page "slow" reports. Methods that touch the form or WebView first move themselves onto
 * the UI thread through DeferToUiThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;
using SylaNo.Core;
using LibreHardwareMonitor.Hardware;

// Датчики, мониторы, питание и качество анимации.
internal sealed partial class Program
{
    static PerformanceCounter cpuPc = null;
    static Computer hardwareMonitor = null;
    static string cpuName = null;
    static string gpuName = null;
    static int drivesSkip = 0;
    static int netSkip = 0;
    /// <summary>
    /// Download and upload speed in MB/s. ReadNet overwrites both on each successful call.
    /// </summary>
    static double lastDn = 0d;
    static double lastUp = 0d;
    /// <summary>
    /// CheckPowerSource changes its interval whenever the eco flag flips, so data arrives less
    /// often on battery economy.
    /// </summary>
    static System.Windows.Forms.Timer dataTimer = null;
    // Уровень до ограничения governor'ом (режим + железо + питание); считается в QualityRecompute.
    static QualityLevel qualityBase = QualityLevel.Light;
    /// <summary>
    /// Each flag lets its kind of error be logged only once per run, so a repeating tick does not
    /// flood the log. ReadDrives and ReadNet share collectErrLogged.
    /// </summary>
    static bool collectErrLogged = false;
    static bool powerErrLogged = false;

    // Вызов не из UI-потока переносится в него; true — перенесён, вызывающему делать нечего.
    static bool DeferToUiThread(Action a)
    {
        var f = form;
        // Returns false when there is no usable form, or when the caller is already on the UI
        // thread; either way the caller carries on where it is. If BeginInvoke throws, it still
        // returns true, and the call does not run.
        if (f == null || f.IsDisposed || !f.IsHandleCreated || !f.InvokeRequired) return false;
        try { f.BeginInvoke(a); } catch { }
        return true;
    }

    // ---- мониторы ----------------------------------------------------------

    // Мониторы в координатах экрана (левее/выше основного — отрицательные).
    static void RefreshMonitors()
    {
        try
        {
            // If enumeration throws, the previous monitors list stays as it was.
            monitors = Screen.AllScreens.Select(s => new MonitorRect(s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary)).ToList();
        }
        catch (Exception ex) { Log("RefreshMonitors: " + ex.Message); }
    }

    // Монитор главного блока: выбранный в настройках (mainScreen), иначе основной монитор Windows.
    static int MainMonitorIndex()
    {
        // "auto", a non-number or an index outside the list fails this test. For example, "1" with
        // two monitors gives 1, while "3" falls through to the primary monitor.
        if (int.TryParse(CfgStr(ReadConfig(), "mainScreen", "auto"), out int i) && i >= 0 && i < monitors.Count) return i;
        // FindIndex gives -1 when no monitor is flagged primary, and Math.Max turns that into 0.
        // An empty list also yields 0.
        return Math.Max(0, monitors.FindIndex(m => m.Primary));
    }

    // Мониторы — странице, в координатах окна обоев (оно во весь виртуальный экран).
    static void PushScreens()
    {
        // Without a ready WebView, nothing is sent and nothing is deferred.
        if (web == null || web.CoreWebView2 == null) return;
        if (DeferToUiThread(PushScreens)) return;
        try
        {
            // The wallpaper window's origin is the virtual screen's top-left corner. If a
            // 1920-wide monitor sits left of the primary, vs.X is -1920, so the primary monitor
            // gets x = 1920.
            var vs = SystemInformation.VirtualScreen;
            var arr = new JsonArray();
            foreach (var m in monitors)
                arr.Add(new JsonObject { ["x"] = m.X - vs.X, ["y"] = m.Y - vs.Y, ["w"] = m.W, ["h"] = m.H, ["primary"] = m.Primary });
            var o = new JsonObject { ["monitors"] = arr, ["main"] = MainMonitorIndex() };
            // The script checks that the page defines the handler, so a page without one ignores
            // the call.
            web.CoreWebView2.ExecuteScriptAsync("window.velveroScreens && velveroScreens(" + o.ToJsonString() + ")");
        }
        catch (Exception ex)
        {
            // pushErrLogged is shared with PushState, so only the first failure of either push is
            // logged.
            if (!pushErrLogged) { pushErrLogged = true; Log("PushScreens EX: " + ex.Message); }
        }
    }

    // Пауза мониторов, скрытие, экономия, батарея, блокировка — странице.
    static void PushState()
    {
        if (web == null || web.CoreWebView2 == null) return;
        if (DeferToUiThread(PushState)) return;
        try
        {
            var o = new JsonObject
            {
                ["paused"] = new JsonArray(pausedMonitors.ToArray().Select(i => (JsonNode)i).ToArray()),
                ["hidden"] = wallpaperHidden,
                ["eco"] = ecoMode,
                ["battery"] = onBattery,
                ["pauseAll"] = batteryPauseAll,
                ["locked"] = sessionLocked,
            };
            web.CoreWebView2.ExecuteScriptAsync("window.velveroState && velveroState(" + o.ToJsonString() + ")");
        }
        catch (Exception ex)
        {
            if (!pushErrLogged) { pushErrLogged = true; Log("PushState EX: " + ex.Message); }
        }
    }

    // ---- питание -----------------------------------------------------------

    // Источник питания и настройка «На батарее»: экономно (без анимации, данные реже) / пауза / как от сети.
    static void CheckPowerSource()
    {
        // Runs on the UI thread because it writes the dataTimer interval and ends with PushState.
        if (DeferToUiThread(CheckPowerSource)) return;
        bool bat = false;
        // If the power status cannot be read, bat stays false and the machine is treated as
        // running on mains.
        try { bat = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
        catch (Exception ex)
        {
            if (!powerErrLogged) { powerErrLogged = true; Log("питание: источник не определён — " + ex.Message); }
        }
        int mode = PowerPolicy.Mode(ReadConfig());
        // The Eco and Pause settings take effect only on battery; on mains both flags are false
        // whatever the setting.
        bool eco = bat && mode == PowerPolicy.Eco;
        bool pause = bat && mode == PowerPolicy.Pause;
        // Returns early when nothing changed, so the repeated check neither logs nor recomputes
        // quality.
        if (bat == onBattery && eco == ecoMode && pause == batteryPauseAll) return;
        onBattery = bat; ecoMode = eco; batteryPauseAll = pause;
        if (dataTimer != null) dataTimer.Interval = PowerPolicy.DataIntervalMs(ecoMode);
        Log("питание: " + (bat ? "от батареи" : "от сети")
            + (eco ? " — экономно: без анимации" : pause ? " — пауза: обои застывают" : "")
            + ", данные раз в " + PowerPolicy.DataIntervalMs(ecoMode) + " мс");
        // Quality is recomputed before PushState because QualityDecide reads the ecoMode just set
        // and forces the level to Off.
        QualityRecompute("питание");
        PushState();
    }

    // ---- железо ------------------------------------------------------------

    static string ReadCpuName()
    {
        try
        {
            // The registry is tried first, then WMI, then /proc/cpuinfo. An empty string means all
            // three failed. An exception in the first two is logged, and the method then falls
            // through to the file.
            using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            {
                var n = (k?.GetValue("ProcessorNameString") as string)?.Trim();
                if (!string.IsNullOrEmpty(n)) return n;
            }
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                foreach (ManagementBaseObject o in s.Get())
                    if (o["Name"] is string n && n.Trim().Length > 0) return n.Trim();
        }
        catch (Exception ex) { Log("имя процессора: " + ex.Message); }
        // Не Windows: /proc/cpuinfo.
        try { return File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim(); } catch { }
        return "";
    }

    // Видеоконтроллеры из WMI (Win32_VideoController), как их называет Windows.
    static List<string> ReadGpuNames()
    {
        var list = new List<string>();
        try
        {
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                foreach (ManagementBaseObject o in s.Get())
                    if (o["Name"] is string n && n.Trim().Length > 0) list.Add(n.Trim());
        }
        catch (Exception ex) { Log("видеоконтроллеры (WMI): " + ex.Message); }
        return list;
    }

    // Одна видеокарта для плашки: дискретная, если есть, иначе первая.
    static string ReadGpuName()
    {
        var names = ReadGpuNames();
        // Prefers the first name that GpuNames.IsDiscrete accepts, then the first name of any
        // kind, then an empty string.
        return names.FirstOrDefault(n => GpuNames.IsDiscrete(n, 0, 0)) ?? names.FirstOrDefault() ?? "";
    }

    // Диски с заполненностью; сетевые могут отвечать секундами — их данные живут в кэше 5 минут.
    static List<object> ReadDrives()
    {
        var list = new List<object>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                var name = d.Name.TrimEnd('\\');
                bool net = d.DriveType == DriveType.Network;
                // Only fixed and network drives are listed; removable, optical and other drive
                // types are skipped.
                if (!net && d.DriveType != DriveType.Fixed) continue;
                object o = null;
                // A cache entry younger than five minutes is reused without touching the drive.
                // The entry may hold null, in which case the drive is left out of the list.
                if (net && netDriveCache.TryGetValue(name, out var c) && DateTime.Now - c.Item1 < TimeSpan.FromMinutes(5)) o = c.Item2;
                else
                {
                    try
                    {
                        if (d.IsReady && d.TotalSize > 0)
                        {
                            // Sizes are divided by 2^30 to give GiB. For example, 500 total with
                            // 125 free gives pct 75, used 375 and total 500.
                            double total = d.TotalSize / 1073741824d, free = d.AvailableFreeSpace / 1073741824d;
                            o = new { name, pct = Math.Round((total - free) * 100 / total), used = Math.Round(total - free, 1), total = Math.Round(total, 1) };
                        }
                    }
                    catch { }
                    // Even a null result is cached, so an unreachable network drive is not queried
                    // again for five minutes.
                    if (net) netDriveCache[name] = (DateTime.Now, o);
                }
                if (o != null) list.Add(o);
            }
        }
        catch (Exception ex)
        {
            if (!collectErrLogged) { collectErrLogged = true; Log("диски: " + ex.Message); }
        }
        return list;
    }

    // Скорость сети (МБ/с) по счётчикам байт всех работающих адаптеров между двумя вызовами.
    static void ReadNet()
    {
        try
        {
            long rx = 0, tx = 0;
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up and are neither loopback nor tunnel are counted.
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                var s = n.GetIPv4Statistics();
                rx += s.BytesReceived; tx += s.BytesSent;
            }
            var now = DateTime.Now;
            // Speed is the change in summed byte counters since the previous call, over the time
            // elapsed. NetRate.MBps turns the two counter values and the seconds into MB/s.
            double sec = (now - netPrevAt).TotalSeconds;
            lastDn = NetRate.MBps(netPrevRx, rx, sec);
            lastUp = NetRate.MBps(netPrevTx, tx, sec);
            // Saved for the next call, which measures against these values.
            netPrevRx = rx; netPrevTx = tx; netPrevAt = now;
        }
        catch (Exception ex)
        {
            if (!collectErrLogged) { collectErrLogged = true; Log("сеть: " + ex.Message); }
        }
    }

    /// <summary>
    /// Name fragments handed to TempSensorPicker.PickBestTemperature to choose the processor
    /// reading; GpuTempKeys does the same for each video card.
    /// </summary>
    static readonly string[] CpuTempKeys = { "package", "tctl", "tdie", "core max", "core average" };
    static readonly string[] GpuTempKeys = { "gpu core", "edge" };

    // Температуры с датчиков LHM: процессор; видеокарты (имя, тип, °C) — для GpuMonitor.Sample;
    // температура видеокарты — первой с датчиком (на случай, если адаптеров Windows не отдала).
    static (double? cpuTemp, double? gpuTemp, List<(string Name, string Type, double? Temp)> gpus) ReadTemps()
    {
        var gpus = new List<(string Name, string Type, double? Temp)>();
        var h = hardwareMonitor;
        if (h == null) return (null, null, gpus);
        try
        {
            // lhmVisitor is run over the computer first, and the values read below are those
            // present after that pass.
            h.Accept(lhmVisitor);
            var cpuT = new List<(string name, double celsius)>();
            foreach (var hw in h.Hardware)
            {
                // Null, zero and negative readings are dropped before a sensor is picked.
                var t = hw.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value.HasValue && s.Value > 0)
                                  .Select(s => (s.Name, (double)s.Value.Value)).ToList();
                // Temperatures from all Cpu hardware are pooled into one pick. Each Nvidia, AMD or
                // Intel GPU gets its own entry, even when no reading could be picked for it.
                if (hw.HardwareType == HardwareType.Cpu) cpuT.AddRange(t);
                else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel)
                    gpus.Add((hw.Name, hw.HardwareType.ToString(), TempSensorPicker.PickBestTemperature(t, GpuTempKeys)));
            }
            var cpu = TempSensorPicker.PickBestTemperature(cpuT, CpuTempKeys);
            // The video card temperature comes from the first card in the list that has a value.
            var gpu = gpus.Select(g => g.Temp).FirstOrDefault(x => x.HasValue);
            // The summary is logged once per run. lhmTempLogged is shared with the error path, so
            // after the first error the summary is never logged.
            if (!lhmTempLogged)
            {
                lhmTempLogged = true;
                Log("датчики: процессор " + (cpu.HasValue ? cpu + " °C" : "нет") + "; видеокарты: "
                    + (gpus.Count == 0 ? "нет" : string.Join("; ", gpus.Select(g => g.Name + " " + (g.Temp.HasValue ? g.Temp + " °C" : "—")))));
            }
            return (cpu, gpu, gpus);
        }
        catch (Exception ex)
        {
            if (!lhmTempLogged) { lhmTempLogged = true; Log("датчики LHM: " + ex.Message); }
            // Cards added before the exception are still returned, but both summary temperatures
            // are null.
            return (null, null, gpus);
        }
    }

    static bool IsHvciEnabled()
    {
        try
        {
            // Only a DWORD Enabled equal to 1 counts. A missing key, a missing value or another
            // type gives false.
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity"))
                return k?.GetValue("Enabled") is int v && v == 1;
        }
        catch (Exception ex) { Log("HVCI: " + ex.Message); return false; }
    }

    static bool IsAdministrator()
    {
        try
        {
            using (var id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) { Log("права администратора: " + ex.Message); return false; }
    }

    // ---- качество ----------------------------------------------------------

    // Железо для режима «Авто»: видеокарты (DXGI), ядра, память, питание.
    static QualityHardware QualityHardwareNow()
    {
        var hw = new QualityHardware { Cores = Environment.ProcessorCount, OnBattery = onBattery };
        // Adapters are enumerated only when the list is empty; otherwise the earlier list is
        // reused.
        if (GpuMonitor.Adapters.Count == 0) GpuMonitor.RefreshAdapters();
        for (int i = 0; i < GpuMonitor.Adapters.Count; i++)
        {
            var a = GpuMonitor.Adapters[i];
            hw.Gpus.Add(new QualityHardware.Gpu { Name = a.Name, Discrete = a.Discrete, VramGB = GpuMonitor.DedicatedGB(i), VendorId = a.VendorId });
        }
        try
        {
            // GlobalMemoryStatusEx requires dwLength to be set to the structure size before the
            // call. If the call fails, RamGB keeps its default.
            var mem = new Native.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<Native.MEMORYSTATUSEX>() };
            if (Native.GlobalMemoryStatusEx(ref mem)) hw.RamGB = mem.ullTotalPhys / 1073741824d;
        }
        catch { }
        // When the battery state cannot be read, HasBattery keeps its default.
        try { hw.HasBattery = SystemInformation.PowerStatus.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery; } catch { }
        return hw;
    }

    // Уровень без ограничения governor'ом: «Авто» — по железу и батарее, иначе выбранный;
    // экономия на батарее — без анимации при любом режиме.
    static QualityDecision QualityDecide(JsonObject cfg, QualityHardware hw)
    {
        var mode = QualityPolicy.Mode(cfg);
        // In Auto mode the level comes from the hardware and the power setting; any other mode
        // maps straight to a fixed level.
        var d = mode == QualityPolicy.Auto
            ? QualityPolicy.DecideHardware(hw, PowerPolicy.Mode(cfg))
            : new QualityDecision { Level = QualityPolicy.Fixed(mode), Reason = "выбрано в настройках", Detail = "Уровень выбран вручную." };
        // Battery economy overrides both branches, so even a manually chosen level becomes Off.
        if (ecoMode && d.Level != QualityLevel.Off)
            d = new QualityDecision
            {
                Level = QualityLevel.Off,
                Reason = "ноутбук на батарее",
                Detail = "От батареи обои стоят картинкой (настройка «На батарее»). Подключите зарядку — оживут."
            };
        return d;
    }

    /// <summary>
    /// The final level is the lower of the decision and the governor's cap. A null cfg is read
    /// fresh from the config.
    /// </summary>
    static QualityLevel EffectiveQuality(JsonObject? cfg) =>
        QualityGovernor.Min(QualityDecide(cfg ?? ReadConfig(), QualityHardwareNow()).Level, qualityGovernor.Cap);

    // Сводка для окна настроек: режим, итоговый уровень и почему, железо.
    static JsonObject QualityInfo(JsonObject? cfg)
    {
        cfg ??= ReadConfig();
        var mode = QualityPolicy.Mode(cfg);
        var hw = QualityHardwareNow();
        var d = QualityDecide(cfg, hw);
        var eff = QualityGovernor.Min(d.Level, qualityGovernor.Cap);
        // True only when the governor's cap lowered the decided level; the reason and detail then
        // describe the cap instead of the decision.
        bool capped = eff != d.Level;
        return new JsonObject
        {
            ["mode"] = mode,
            ["modeLabel"] = QualityPolicy.ModeLabel(mode),
            ["level"] = QualityPolicy.LevelId(eff),
            ["label"] = QualityPolicy.Label(eff),
            ["reason"] = capped ? qualityGovernor.CapReason : d.Reason,
            ["detail"] = capped
                ? "Обои мешали работе — качество снижено. " + (qualityGovernor.Sticky ? "Вернётся после перезапуска." : "Вернётся, когда станет спокойно.")
                : d.Detail,
            ["capped"] = capped,
            ["battery"] = onBattery,
            ["gpus"] = new JsonArray(hw.Gpus.Select(g => SettingsActions.Instance.BuildGpuJson(g)).ToArray()),
            ["cores"] = hw.Cores,
            ["ram"] = Math.Round(hw.RamGB),
        };
    }

    // В конфиг для страницы: итоговый уровень (quality, perfMode) и параметры темы для него.
    static void ApplyQualityToConfig(JsonObject cfg)
    {
        var l = EffectiveQuality(cfg);
        cfg["quality"] = QualityPolicy.LevelId(l);
        cfg["perfMode"] = QualityPolicy.PerfMode(l);
        var id = CurrentThemeId();
        // qualityParams is set only when the current theme is found. Otherwise any value already
        // in cfg stays.
        var th = LoadThemes().FirstOrDefault(t => t.Id == id);
        // A JsonNode can belong to only one parent, so the theme's node is cloned before it is
        // attached to cfg.
        if (th != null) cfg["qualityParams"] = th.Quality.ParamsFor(l).DeepClone();
    }

    // Пересчёт уровня; странице — только если итог изменился.
    static void QualityRecompute(string why)
    {
        // The lambda keeps the reason string when the call is moved to the UI thread.
        if (DeferToUiThread(() => QualityRecompute(why))) return;
        try
        {
            var cfg = ReadConfig();
            var mode = QualityPolicy.Mode(cfg);
            var d = QualityDecide(cfg, QualityHardwareNow());
            // qualityBase is updated before the unchanged-key check, so QualityTick always samples
            // the latest decided level even when nothing is pushed.
            qualityBase = d.Level;
            var eff = QualityGovernor.Min(d.Level, qualityGovernor.Cap);
            // The key includes the mode, so switching mode while the level stays the same still
            // logs and pushes.
            var key = mode + "|" + QualityPolicy.LevelId(eff);
            if (key == lastQualityKey) return;
            lastQualityKey = key;
            Log("качество (" + why + "): " + QualityPolicy.ModeLabel(mode) + " → " + QualityPolicy.Label(eff) + " — "
                + (eff != d.Level ? qualityGovernor.CapReason : d.Reason));
            // Before the page is ready, only the key and log are updated; the config is not
            // pushed.
            if (ready) PushConfig();
        }
        catch (Exception ex) { Log("QualityRecompute: " + ex.Message); }
    }

    // Выборка нагрузки для governor'а (тяжёлый тик сбора данных, фоновый поток).
    static void QualityTick(double cpu)
    {
        // Counts as animating only when the page is ready, shown, unlocked, not paused for
        // battery, and above Off, with at least one unpaused monitor. For example, two monitors
        // with both paused gives false. With no monitors, Math.Max makes the limit 1, so zero
        // paused counts as animating.
        bool animating = ready && !wallpaperHidden && !sessionLocked && !batteryPauseAll
            && qualityBase != QualityLevel.Off && pausedMonitors.Count < Math.Max(1, monitors.Count);
        bool changed;
        // The governor is locked because this runs on the background tick while QualitySlowReport
        // samples it from the page message path.
        lock (qualityGovernor) changed = qualityGovernor.Sample(DateTime.Now, qualityBase, lastGpu, cpu, animating);
        // QualityRecompute moves itself to the UI thread, so calling it from here is allowed.
        if (changed) QualityRecompute("нагрузка");
    }

    // Страница сообщила, что кадры не успевают ({k:"slow", fps}).
    static void QualitySlowReport(JsonObject msg)
    {
        double cpu = 0;
        // Uses the most recent per-minute CPU sample, or 0 if none has been recorded yet.
        lock (cpuMinute) if (cpuMinute.Count > 0) cpu = cpuMinute.Last();
        bool changed;
        // A slow report always counts as animating. A missing fps field is passed as 0.
        lock (qualityGovernor) changed = qualityGovernor.Sample(DateTime.Now, qualityBase, lastGpu, cpu, true, JsonConfig.GetInt(msg, "fps", 0));
        if (changed) QualityRecompute("кадры не успевают");
    }
}
