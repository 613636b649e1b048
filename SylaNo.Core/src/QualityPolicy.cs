/*
 * Turns the configured quality mode and the detected hardware into a QualityLevel, then lets a
 * per-sample governor cap that level while animation runs. Mode reads the "quality" key and falls
 * back to the legacy perfMode keys. Fixed maps a non-auto mode to a level, and DecideHardware
 * picks the level for "auto" from power state, GPU, cores and RAM. QualityGovernor keeps counters
 * and timestamps across Sample calls and lowers or raises Cap one step at a time. Min(baseLevel,
 * Cap) gives the level in force. QualityHardware and QualityDecision only carry data into and out
 * of DecideHardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SylaNo.Core;

public static class QualityPolicy
{
    public const string Key = "quality";

    public const string Auto = "auto";

    public const string Max = "max";

    public const string Light = "light";

    public const string Off = "off";

    /// <summary>Допустимые значения ключа quality.</summary>
    public static readonly string[] Modes = { Auto, Max, Light, Off };

    /// <summary>
    /// Max and Light have their own labels; Off and any other enum value fall to the default
    /// "Выключено".
    /// </summary>
    public static string Label(QualityLevel l)
    {
        switch (l)
        {
            case QualityLevel.Max: return "Максимум";
            case QualityLevel.Light: return "Лёгкий";
            default: return "Выключено";
        }
    }

    public static string ModeLabel(string m)
    {
        if (m == Max) return "Максимум";
        if (m == Light) return "Лёгкий";
        if (m == Off) return "Выключено";
        return "Авто";
    }

    /// <summary>
    /// Maps a level back to its config string; any level other than Max or Light becomes "off".
    /// </summary>
    public static string LevelId(QualityLevel l)
    {
        if (l == QualityLevel.Max) return Max;
        if (l == QualityLevel.Light) return Light;
        return Off;
    }

    public static int PerfMode(QualityLevel l) => (int)l;

    /// <summary>
    /// Array.IndexOf uses exact, case-sensitive string equality, so "Auto" or "MAX" is not a valid
    /// mode.
    /// </summary>
    public static bool IsValidMode(string? m) => m != null && Array.IndexOf(Modes, m) >= 0;

    /// <summary>
    /// Режим из конфига: допустимый quality; иначе, если пользователь задавал perfMode,
    /// режим из него; иначе авто.
    /// </summary>
    public static string Mode(JsonObject? c)
    {
        // An invalid value such as "MAX" is treated like a missing one. Example: quality absent,
        // perfModeUser true, perfMode absent → GetInt falls back to 1 → FromPerf gives "light".
        var q = JsonConfig.GetString(c, Key, "");
        if (IsValidMode(q)) return q!;
        if (JsonConfig.GetBool(c, "perfModeUser", false))
            return FromPerf(JsonConfig.GetInt(c, "perfMode", 1));
        return Auto;
    }

    /// <summary>Legacy perfMode → режим quality: ≤0 — off, 1 — light, ≥2 — max.</summary>
    public static string FromPerf(int perfMode) => perfMode <= 0 ? Off : (perfMode >= 2 ? Max : Light);

    /// <summary>
    /// Записывает режим quality, если его ещё нет или он недопустим; true, если конфиг изменён.
    /// </summary>
    public static bool Migrate(JsonObject? c)
    {
        if (c == null) return false;
        // A valid stored mode is never overwritten, so a second call after a successful migration
        // returns false.
        if (IsValidMode(JsonConfig.GetString(c, Key, ""))) return false;
        c[Key] = Mode(c);
        return true;
    }

    /// <summary>
    /// "auto" and unknown strings fall through to Light, so "auto" should go through DecideHardware
    /// instead.
    /// </summary>
    public static QualityLevel Fixed(string mode)
    {
        if (mode == Max) return QualityLevel.Max;
        if (mode == Off) return QualityLevel.Off;
        return QualityLevel.Light;
    }

    /// <summary>Дискретные видеокарты начального класса по имени модели.</summary>
    private static readonly Regex WeakDiscrete = new Regex(
        @"\bGT\s*\d{3,4}\b" +
        @"|\bMX\s*\d{3}\b" +
        @"|\bGTX\s*(6\d\d|7\d\d|9\d\d|1050)\b" +
        @"|\bQuadro\s+(K|P)\d{3,4}\b" +
        @"|\bQuadro\s+NVS\b" +
        @"|\bNVS\b" +
        @"|\bR[57]\s*\d{3}\b" +
        @"|\bRX\s*(4[0-9]0|5[0-5]0|560)\b" +
        @"|\bRX\s*(6[45]00)\b" +
        @"|\bHD\s*\d{4}\b" +
        @"|\bArc(\(TM\))?\s*A3\d{2}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Examples: "GTX 1050 Ti" matches the GTX alternative and counts as weak. "GTX 1060" and "RX
    /// 580" match no alternative and are not weak.
    /// </summary>
    public static bool IsWeakDiscrete(string? name) => !string.IsNullOrEmpty(name) && WeakDiscrete.IsMatch(name);

    /// <summary>Аппаратное решение для режима «Авто».</summary>
    public static QualityDecision DecideHardware(QualityHardware? hw, int batteryMode = PowerPolicy.Eco)
    {
        if (hw == null) hw = new QualityHardware();
        var gpus = hw.Gpus ?? new List<QualityHardware.Gpu>();
        // Among discrete GPUs, non-weak models rank first and VRAM breaks ties. So an 8 GB RX 580
        // wins over a 2 GB GT 1030.
        var best = gpus.Where(g => g.Discrete)
                       .OrderByDescending(g => IsWeakDiscrete(g.Name) ? 0 : 1)
                       .ThenByDescending(g => g.VramGB)
                       .FirstOrDefault();
        var integrated = gpus.FirstOrDefault(g => !g.Discrete);
        var gpuName = best != null ? GpuNames.Short(best.Name)
                    : integrated != null ? GpuNames.Short(integrated.Name) : "";

        // Power state is checked before any hardware check. On battery the result is Light only
        // when batteryMode is AsMains, and Off otherwise.
        if (hw.OnBattery)
        {
            if (batteryMode == PowerPolicy.AsMains)
                return new QualityDecision
                {
                    Level = QualityLevel.Light,
                    Reason = "ноутбук на батарее",
                    Detail = "От батареи — лёгкий режим, чтобы не сажать заряд. Подключите " +
                             "зарядку — вернётся полный."
                };
            return new QualityDecision
            {
                Level = QualityLevel.Off,
                Reason = "ноутбук на батарее",
                Detail = "От батареи обои стоят картинкой (настройка «На батарее»). " +
                         "Подключите зарядку — оживут."
            };
        }
        // Checked only on mains power, so the saver gives Light even on a strong discrete GPU.
        if (hw.BatterySaver)
            return new QualityDecision
            {
                Level = QualityLevel.Light,
                Reason = "включено энергосбережение",
                Detail = "В Windows включена экономия энергии — обои работают в лёгком режиме."
            };
        // With no discrete GPU the result is Light, however capable the integrated one is.
        if (best == null)
            return new QualityDecision
            {
                Level = QualityLevel.Light,
                Reason = string.IsNullOrEmpty(gpuName) ? "встроенное видео"
                       : "встроенная " + gpuName,
                Detail = "Дискретной видеокарты нет — лёгкий режим почти не нагружает " +
                         "встроенное видео."
            };
        // The 0.1 lower bound keeps an unreported VRAM of 0 from counting as small. A non-weak
        // card with 2 GB gets Light, while 0 or 4 GB moves on to the CPU check.
        if (IsWeakDiscrete(best.Name) || (best.VramGB > 0.1 && best.VramGB < 3.5))
            return new QualityDecision
            {
                Level = QualityLevel.Light,
                Reason = gpuName + " (начальный класс)",
                Detail = "Видеокарта начального класса — для обоев выбран лёгкий режим."
            };
        // A Cores value of 0 is treated as unknown and skips this check.
        if (hw.Cores > 0 && hw.Cores < 4)
            return new QualityDecision
            {
                Level = QualityLevel.Light,
                Reason = hw.Cores + " ядра процессора",
                Detail = "Процессор слабоват для полной анимации."
            };
        // A RamGB of 0 means unknown. The reason text is rounded, so 5.8 GB shows as "6 ГБ".
        if (hw.RamGB > 0 && hw.RamGB < 7)
            return new QualityDecision
            {
                Level = QualityLevel.Light,
                Reason = (int)Math.Round(hw.RamGB) + " ГБ памяти",
                Detail = "Памяти мало — обоям хватит лёгкого режима."
            };
        // VRAM appears in the detail only from 1 GB up, rounded; for example 7.9 gives ", 8 ГБ".
        var vram = best.VramGB >= 1 ? ", " + (int)Math.Round(best.VramGB) + " ГБ" : "";
        return new QualityDecision
        {
            Level = QualityLevel.Max,
            Reason = gpuName,
            Detail = "Мощная видеокарта (" + gpuName + vram + ") — полная анимация, " +
                     "если не мешает работе."
        };
    }
}

/// <summary>
/// Governor качества: понижение max→light→off при нагрузке во время анимации и медленное
/// восстановление после спокойствия. Потоковая безопасность возлагается на вызывающего.
/// </summary>
public sealed class QualityGovernor
{
    /// <summary>
    /// Counts of consecutive samples above each threshold; any sample below a threshold resets its
    /// counter to zero.
    /// </summary>
    private int _gpuHigh;
    private int _cpuHigh;
    private int _gpuSevere;
    /// <summary>
    /// DateTime.MinValue here means no calm streak is running.
    /// </summary>
    private DateTime _calmSince = DateTime.MinValue;
    private DateTime _cappedAt = DateTime.MinValue;
    /// <summary>
    /// Times of recent downgrades, used to detect flapping within FlapWindow.
    /// </summary>
    private readonly List<DateTime> _downs = new List<DateTime>();

    /// <summary>Пороги понижения.</summary>
    public const double GpuHighPct = 85;
    public const double CpuHighPct = 90;
    public const double GpuSeverePct = 95;

    /// <summary>Спокойствие для возврата выше cap (оба сразу).</summary>
    public const double GpuCalmPct = 50;
    public const double CpuCalmPct = 60;

    /// <summary>Непрерывное спокойствие до подъёма cap на ступень.</summary>
    public static readonly TimeSpan CalmNeeded = TimeSpan.FromMinutes(5);

    /// <summary>Окно детектора флаппинга.</summary>
    public static readonly TimeSpan FlapWindow = TimeSpan.FromMinutes(30);

    /// <summary>После трёх понижений в окне флаппинга cap больше не поднимается до Reset().</summary>
    public bool Sticky { get; private set; }

    /// <summary>Текущее ограничение уровня сверху.</summary>
    public QualityLevel Cap { get; private set; } = QualityLevel.Max;

    public string CapReason { get; private set; } = "";

    /// <summary>Сброс ограничения и всех счётчиков.</summary>
    public void Reset()
    {
        Cap = QualityLevel.Max;
        CapReason = "";
        Sticky = false;
        _gpuHigh = _cpuHigh = _gpuSevere = 0;
        _calmSince = DateTime.MinValue;
        _downs.Clear();
    }

    /// <summary>
    /// Обработка одной выборки. <paramref name="slowFps"/> — измеренные фактические кадры (null — нет измерения).
    /// animating=false сбрасывает счётчики — понижение срабатывает только во время анимации.
    /// Возвращает true, если cap изменился.
    /// </summary>
    public bool Sample(DateTime now, QualityLevel baseLevel, double gpuLoad, double cpuLoad,
                       bool animating, double? slowFps = null)
    {
        // Pausing animation clears the load streaks but keeps Cap, Sticky and the calm start time.
        if (!animating)
        {
            _gpuHigh = _cpuHigh = _gpuSevere = 0;
            return false;
        }
        // Min takes the smaller underlying enum value, so the lower of the configured level and
        // the cap wins.
        var effective = Min(baseLevel, Cap);
        _gpuHigh = gpuLoad >= GpuHighPct ? _gpuHigh + 1 : 0;
        _cpuHigh = cpuLoad >= CpuHighPct ? _cpuHigh + 1 : 0;
        _gpuSevere = gpuLoad >= GpuSeverePct ? _gpuSevere + 1 : 0;
        string? reason = null;
        // At Max, any slowFps value downgrades at once. Otherwise GPU ≥85% for 4 consecutive
        // samples or CPU ≥90% for 6 does it. At Light, only GPU ≥95% for 12 consecutive samples
        // does. At Off, nothing lowers further.
        if (effective == QualityLevel.Max)
        {
            if (slowFps.HasValue)
                reason = "кадры не успевают (" + Math.Round(slowFps.Value) + " к/с)";
            else if (_gpuHigh >= 4)
                reason = "видеокарта занята (" + Math.Round(gpuLoad) + " %)";
            else if (_cpuHigh >= 6)
                reason = "процессор занят (" + Math.Round(cpuLoad) + " %)";
        }
        else if (effective == QualityLevel.Light && _gpuSevere >= 12)
            reason = "видеокарта перегружена (" + Math.Round(gpuLoad) + " %)";
        if (reason != null)
        {
            // Steps down from the effective level, not from Cap. Base Light with Cap Max gives
            // effective Light, so Cap becomes Off.
            Cap = effective == QualityLevel.Max ? QualityLevel.Light : QualityLevel.Off;
            CapReason = reason;
            _cappedAt = now;
            _calmSince = DateTime.MinValue;
            _gpuHigh = _cpuHigh = _gpuSevere = 0;
            // Entries older than 30 minutes are pruned before adding the new one. Downs at 0, 10
            // and 25 minutes make three and set Sticky. Downs at 0, 10 and 45 leave two, because 0
            // is pruned.
            _downs.RemoveAll(d => now - d > FlapWindow);
            _downs.Add(now);
            if (_downs.Count >= 3) Sticky = true;
            return true;
        }
        // Recovery runs only while the cap is below the configured level and no flapping has been
        // seen.
        if (Cap < baseLevel && !Sticky)
        {
            if (gpuLoad < GpuCalmPct && cpuLoad < CpuCalmPct)
            {
                // The first calm sample only starts the clock. A sample that is not calm clears
                // it, so five minutes of unbroken calm are needed.
                if (_calmSince == DateTime.MinValue) _calmSince = now;
                else if (now - _calmSince >= CalmNeeded)
                {
                    // Goes up one step per calm period. Off to Max takes two periods, since
                    // _calmSince restarts after each step.
                    Cap = Cap == QualityLevel.Off ? QualityLevel.Light : QualityLevel.Max;
                    // The reason is kept while the cap still limits the base level and cleared
                    // once it no longer does.
                    CapReason = Cap >= baseLevel ? "" : CapReason;
                    _calmSince = DateTime.MinValue;
                    return true;
                }
            }
            else _calmSince = DateTime.MinValue;
        }
        return false;
    }

    public static QualityLevel Min(QualityLevel a, QualityLevel b) => (QualityLevel)Math.Min((int)a, (int)b);
}

/// <summary>
/// DecideHardware treats zero Cores, RamGB and VramGB as unknown rather than as weak.
/// </summary>
public sealed class QualityHardware
{
    public sealed class Gpu
    {
        public string Name = "";
        public bool Discrete;
        public double VramGB;
        public uint VendorId;
    }

    public List<Gpu> Gpus = new List<Gpu>();
    public int Cores;
    public double RamGB;
    public bool HasBattery;
    public bool OnBattery;
    public bool BatterySaver;
}

public sealed class QualityDecision
{
    public QualityLevel Level;
    public string Reason = "";
    public string Detail = "";

    /// <summary>
    /// Example: Level Light with Reason "встроенное видео" renders as "Лёгкий — встроенное видео".
    /// </summary>
    public override string ToString() => QualityPolicy.Label(Level) + " — " + Reason;
}
