using System.Text.RegularExpressions;

namespace SylaNo.Core;
// Перф-счётчики Windows — нагрузка каждой GPU по движкам и по адаптерам.
// Тут только разбор имён экземпляров и свёртка по адаптерам.
public static class GpuCounters
{
    /// <summary>
    /// The engine type group is greedy to the end of the name, so it keeps everything after
    /// "engtype_", including any suffix.
    /// </summary>
    static readonly Regex EngineRe = new(
        @"luid_(0x[0-9A-Fa-f]{8})_(0x[0-9A-Fa-f]{8})_phys_(\d+)_eng_(\d+)_engtype_(.*)$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// The adapter pattern is not anchored, so a name with extra text after the phys index still
    /// matches.
    /// </summary>
    static readonly Regex AdapterRe = new(
        @"luid_(0x[0-9A-Fa-f]{8})_(0x[0-9A-Fa-f]{8})_phys_(\d+)",
        RegexOptions.CultureInvariant);

    // LUID как человек его пишет: 0x<высшее 32 бита>_0x<низшее>.
    public static string LuidKey(int high, uint low) => $"0x{(uint)high:X8}_0x{low:X8}";

    /// <summary>
    /// Drops the "0x" prefix and uppercases the hex, so "0x0000abcd" and "0x0000ABCD" give one key,
    /// in the same form LuidKey produces.
    /// </summary>
    static string NormalizeLuid(string high, string low) => $"0x{high[2..].ToUpperInvariant()}_0x{low[2..].ToUpperInvariant()}";

    public static bool TryParseEngine(string instance, out string luid, out string engine, out string engType)
    {
        luid = engine = engType = null;
        if (string.IsNullOrEmpty(instance)) return false;
        var m = EngineRe.Match(instance);
        if (!m.Success) return false;
        luid = NormalizeLuid(m.Groups[1].Value, m.Groups[2].Value);
        // The key keeps the phys and eng numbers, so samples for the same engine add up while
        // samples for different engines stay apart.
        engine = $"{luid}_p{m.Groups[3].Value}_e{m.Groups[4].Value}"; // адаптер_phys_движок
        engType = m.Groups[5].Value;
        return true;
    }

    public static bool TryParseAdapter(string instance, out string luid)
    {
        luid = null;
        if (string.IsNullOrEmpty(instance)) return false;
        var m = AdapterRe.Match(instance);
        if (!m.Success) return false;
        luid = NormalizeLuid(m.Groups[1].Value, m.Groups[2].Value);
        return true;
    }

    // Нагрузка одного движка суммируется по всем его экземплярам; на адаптер берём самый
    // загруженный движок, выше 100 не показываем.
    public static Dictionary<string, double> LoadPerAdapter(IEnumerable<KeyValuePair<string, double>> samples)
    {
        var best = new Dictionary<string, double>(StringComparer.Ordinal);
        var luidOf = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in samples ?? Enumerable.Empty<KeyValuePair<string, double>>())
        {
            // Zero, negative and NaN samples are skipped, so an engine with no load never gets an
            // entry.
            if (double.IsNaN(s.Value) || s.Value <= 0) continue;
            if (!TryParseEngine(s.Key, out var luid, out var engine, out _)) continue;
            best.TryGetValue(engine, out var v);
            // Example: instances at 30 and 50 on the same engine give 80, and at 70 and 60 give
            // 130, which the cap below limits to 100.
            best[engine] = v + s.Value;
            luidOf[engine] = luid;
        }
        var r = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var kv in best)
        {
            var luid = luidOf[kv.Key];
            var v = Math.Min(100, kv.Value);
            // The adapter shows its single busiest engine, not a sum over engines, so a video
            // engine at 90 beats a 3D engine at 40.
            if (!r.TryGetValue(luid, out var cur) || v > cur) r[luid] = v;
        }
        return r;
    }

    /// <summary>
    /// Unlike LoadPerAdapter this keeps zeros and has no cap, because it sums raw values such as
    /// memory bytes per adapter.
    /// </summary>
    public static Dictionary<string, double> PerAdapter(IEnumerable<KeyValuePair<string, double>> samples)
    {
        var r = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var s in samples ?? Enumerable.Empty<KeyValuePair<string, double>>())
            if (!double.IsNaN(s.Value) && s.Value >= 0 && TryParseAdapter(s.Key, out var luid))
            {
                r.TryGetValue(luid, out var v);
                r[luid] = v + s.Value;
            }
        return r;
    }
}
