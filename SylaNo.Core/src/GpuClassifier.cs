using System.Text.RegularExpressions;

namespace SylaNo.Core;

/// <summary>
/// Дискретная видеокарта по имени модели: GeForce RTX/GTX/GT/MX, Quadro, TITAN, Radeon RX/Pro/R5–R9,
/// FirePro, Intel Arc серий A/B. Встроенные (Radeon 780M, Arc 140V, UHD/Iris) сюда не подходят.
/// </summary>
public static class GpuClassifier
{
    private static readonly Regex Discrete = new Regex(
        @"\b(RTX|GTX)\s*A?\d{3,4}" +
        @"|\b(GT|MX)\s*\d{3,4}\b" +
        @"|\b(Quadro|TITAN|FirePro)\b" +
        @"|\bRX\s*(\d{3,4}|Vega)" +
        @"|\bRadeon(\(TM\))?\s+Pro\b" +
        @"|\bR[579]\s*\d{3}X?\b" +
        @"|\bArc(\(TM\))?\s+[AB]\d{3}\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool IsDiscreteName(string? name) => !string.IsNullOrEmpty(name) && Discrete.IsMatch(name);
}
