using System.Text.RegularExpressions;

namespace SylaNo.Core;
// Видеокарты как есть — а не «первая, что нашлась». Два типа данных о GPU приходят из разных мест,
// и между ними нет общего ключа: Windows отдаёт имя и объём памяти (WMI/DXGI), LHM — температуру и
// нагрузку. Сцепить их можно только поиском соответствий, иначе на гибриде шла любая из двух.

public sealed class GpuReading
{
    /// <summary>
    /// Derived from Discrete on every read, so set Discrete and never Kind.
    /// </summary>
    public string Kind => Discrete ? "discrete" : "integrated";
    public string Luid = "";
    public uint VendorId;
    public string Name = "";
    public bool Discrete;
    public double Load;
    public double? VramUsedGB, VramTotalGB, Temp;
}

public static class GpuNames
{
    public const uint VendorNvidia = 0x10DE, VendorAmd = 0x1002, VendorIntel = 0x8086, VendorMicrosoft = 0x1414;

    // Как назвать в плашке: торговые знаки и префиксы производителя — в сторону.
    // «NVIDIA GeForce RTX 4050 Laptop GPU» → «RTX 4050 Laptop».
    public static string Short(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = Regex.Replace(name, @"\((R|TM|tm|r)\)|®|™", "");
        s = Regex.Replace(s, @"\bNVIDIA\s+GeForce\s+", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"^\s*NVIDIA\s+", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"^\s*AMD\s+", "", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"\bGPU\b", "", RegexOptions.IgnoreCase);
        if (Regex.IsMatch(s, @"^\s*Intel\b", RegexOptions.IgnoreCase))
        {
            s = Regex.Replace(s, @"\bCorporation\b", "", RegexOptions.IgnoreCase);
            // «Graphics» у Intel убираем, только если в имени есть номер модели.
            if (Regex.IsMatch(s, @"\d")) s = Regex.Replace(s, @"\bGraphics\b", "", RegexOptions.IgnoreCase);
        }
        s = Regex.Replace(s, @"\s+", " ").Trim();
        // Cut to 28 characters to fit the panel; TrimEnd drops a trailing space left by the cut.
        return s.Length > 28 ? s[..28].TrimEnd() : s;
    }

    // Дискретный ли. NVIDIA — по вендору; остальных узнаём по имени: известная дискретная
    // модель — да, имена встроенных (Vega, Radeon Graphics, UHD/Iris/HD Graphics, Arc Graphics) — нет.
    // Иначе решает собственная память.
    public static bool IsDiscrete(string name, uint vendorId, ulong dedicatedBytes)
    {
        // NVIDIA is always treated as discrete, even if its name matches one of the integrated
        // patterns below.
        if (vendorId == VendorNvidia) return true;
        if (GpuClassifier.IsDiscreteName(name)) return true;         // имя дискретной модели
        foreach (var p in new[]
        {
            @"\bVega\s*\d", @"\b\d{3}M\b", @"Radeon\(TM\)\s+Graphics", @"\bRadeon\s+Graphics\b",
            @"\b(UHD|Iris|HD Graphics)\b", @"\bArc(\(TM\))?\s+(Graphics|1\d\dV)",
        })
            if (Regex.IsMatch(name ?? "", p, RegexOptions.IgnoreCase)) return false;
        // От 2 ГБ собственной памяти — дискретная: имя могло не распознаться.
        return dedicatedBytes >= 2UL * 1024 * 1024 * 1024;
    }

    static readonly Regex Tok = new("[a-z0-9]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Brand words appear in both sources, so they are dropped and only model tokens are scored:
    /// "RTX 4050 Laptop GPU" vs "NVIDIA GeForce RTX 4050" gives 2 ("rtx", "4050").
    /// </summary>
    static readonly HashSet<string> Noise = new() { "nvidia", "amd", "intel", "geforce", "radeon", "graphics", "gpu", "tm", "r", "laptop", "corporation" };
    public static int MatchScore(string a, string b)
    {
        var ta = new HashSet<string>(Tok.Matches((a ?? "").ToLowerInvariant()).Cast<Match>().Select(m => m.Value).Where(t => !Noise.Contains(t)));
        var tb = new HashSet<string>(Tok.Matches((b ?? "").ToLowerInvariant()).Cast<Match>().Select(m => m.Value).Where(t => !Noise.Contains(t)));
        return ta.Count(tb.Contains);
    }

    public static uint VendorOfLhmType(string hardwareType) => hardwareType switch
    {
        "GpuNvidia" => VendorNvidia,
        "GpuAmd" => VendorAmd,
        "GpuIntel" => VendorIntel,
        _ => 0,
    };

    // Адаптер → индекс датчика LHM (или −1). Перебор по вендору: где у производителя один
    // адаптер и один датчик — сцепляем напрямую; где несколько — по совпадению имён, каждый
    // датчик достаётся одному адаптеру. Чужой вендор не годится никогда.
    public static int[] MatchSensors(IReadOnlyList<GpuReading> adapters, IReadOnlyList<(string HardwareType, string Name)> lhm)
    {
        var result = Enumerable.Repeat(-1, adapters?.Count ?? 0).ToArray();
        if (adapters == null || lhm == null) return result;
        var used = new HashSet<int>();
        foreach (var vendor in adapters.Select(a => a.VendorId).Distinct())
        {
            var ai = Enumerable.Range(0, adapters.Count).Where(i => adapters[i].VendorId == vendor).ToList();
            var si = Enumerable.Range(0, lhm.Count).Where(j => VendorOfLhmType(lhm[j].HardwareType) == vendor).ToList();
            // One adapter and one sensor of a vendor are linked even when the names share no
            // token.
            if (ai.Count == 1 && si.Count == 1) { result[ai[0]] = si[0]; used.Add(si[0]); continue; }
            foreach (var i in ai)
            {
                int best = -1, bestScore = 0;
                foreach (var j in si)
                {
                    // A sensor already given to an adapter is skipped, so adapters earlier in the
                    // list take the best matches first.
                    if (used.Contains(j)) continue;
                    var sc = MatchScore(adapters[i].Name, lhm[j].Name);
                    // Only a score above 0 counts, so an adapter with no shared token stays at −1
                    // and no sensor is linked by chance.
                    if (sc > bestScore) { bestScore = sc; best = j; }
                }
                if (best >= 0) { result[i] = best; used.Add(best); }
            }
        }
        return result;
    }
}

public static class GpuSelector
{
    // Что считать GPU ПК целиком — одно на всех. Берём по нагрузке, а не по порядку в списке:
    // дискретный, если он под нагрузкой (от 5 %), иначе самый нагруженный, а в простое — дискретный.
    public static int PickActive(IReadOnlyList<GpuReading> list, int previous)
    {
        if (list == null || list.Count == 0) return -1;
        // A single adapter is returned even if it is idle.
        if (list.Count == 1) return 0;
        int top = 0;                                         // самый нагруженный (хоть при 0 %)
        for (int i = 1; i < list.Count; i++) if (list[i].Load > list[top].Load) top = i;
        int bestD = -1;                                      // самый нагруженный дискретный
        for (int i = 0; i < list.Count; i++) if (list[i].Discrete && (bestD < 0 || list[i].Load > list[bestD].Load)) bestD = i;
        // Order of choice: a discrete adapter at 5 % or more, then any adapter at 5 % or more, and
        // when idle the discrete one, else index 0.
        int desired = bestD >= 0 && list[bestD].Load >= 5 ? bestD : list[top].Load >= 5 ? top : (bestD >= 0 ? bestD : top);
        // Гистерезис: прежний выбор держим, пока новый обгоняет его не больше чем на 10 пунктов, —
        // кроме перехода со встроенного на нагруженный дискретный.
        if (previous >= 0 && previous < list.Count && previous != desired
            && list[desired].Load - list[previous].Load <= 10
            && !(list[desired].Discrete && !list[previous].Discrete && list[desired].Load >= 5))
            return previous;
        return desired;
    }
}
