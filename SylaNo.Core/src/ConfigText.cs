using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SylaNo.Core;

public static class ConfigText
{
    /// <summary>Удаляет //-комментарии ПОСТРОЧНО: всё от первого // вне JSON-строки до конца строки
    /// (https:// внутри "…" остаётся).</summary>
    public static string StripComments(string? s)
    {
        // Null input gives an empty string, so callers can pass it to the JSON parser without a
        // null check.
        if (s == null) return string.Empty;
        var sb = new StringBuilder();
        // Every line, including the last, gets a trailing '\n'. For example, "a // x" becomes
        // "a \n". Any '\r' before the split stays in the text.
        foreach (var line in s.Split('\n'))
        {
            // The cut is made at the first "//" outside a string; inside one, '\' skips the next
            // character, so an escaped quote does not end it.
            int i = -1;
            bool inString = false;
            for (int j = 0; j < line.Length && i < 0; j++)
            {
                if (inString) { if (line[j] == '\\') j++; else if (line[j] == '"') inString = false; }
                else if (line[j] == '"') inString = true;
                else if (line[j] == '/' && j + 1 < line.Length && line[j + 1] == '/') i = j;
            }
            sb.Append(i >= 0 ? line.Substring(0, i) : line).Append('\n');
        }
        return sb.ToString();
    }
}

public static class JsonConfig
{
    /// <summary>
    /// A missing key, a JSON null, the wrong node type or a failed conversion all return the
    /// fallback. These getters never throw.
    /// </summary>
    public static int GetInt(JsonObject? c, string key, int fallback)
    {
        try { return c != null && c[key] is not null ? (int)c[key]! : fallback; } catch { return fallback; }
    }

    public static bool GetBool(JsonObject? c, string key, bool fallback)
    {
        try { return c != null && c[key] is not null ? (bool)c[key]! : fallback; } catch { return fallback; }
    }

    public static string GetString(JsonObject? c, string key, string fallback)
    {
        try { return c != null && c[key] is not null ? (string)c[key]! : fallback; } catch { return fallback; }
    }
}

public static class GpuMode
{
    public static readonly string[] Values = { "auto", "on", "off" };

    /// <summary>Unknown / absent value → "auto" (0).</summary>
    public static int IndexOf(string? value)
    {
        // Matching is case-insensitive because the value is lowercased first. For example, "ON"
        // gives 1, while null, "" and "gpu" give 0.
        var i = Array.IndexOf(Values, (value ?? "auto").ToLowerInvariant());
        return i < 0 ? 0 : i;
    }
}

public static class CommandLineFlags
{
    /// <summary>Case-insensitive flag scan — one definition so args
    /// parse the same everywhere.</summary>
    public static bool HasFlag(string[]? args, string flag)
    {
        if (args == null) return false;
        // Null entries in args are skipped rather than throwing.
        foreach (var a in args)
            if (a != null && a.Equals(flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

public static class Credits
{
    /// <summary>Рубрика собственных работ в тексте окна благодарностей — одно место, чтобы окно не дрейфовало от контента.</summary>
    public const string OwnWorkHeading = "Собственные наработки BRITEREX";

    /// <summary>Атрибуция техники «подложки» через WorkerW, популяризированной опенсорс-проектом Lively Wallpaper (MIT).</summary>
    public const string WorkerWInspiration =
        "Техника «подложки» под иконки рабочего стола через системное окно WorkerW — общеизвестный " +
        "в сообществе приём (широко популяризирован опенсорс-проектом Lively Wallpaper, лицензия MIT). " +
        "Мы использовали его как идею/референс: код Lively Wallpaper в движок НЕ встраивается и НЕ линкуется" +
        " — привязка окна к WorkerW, watchdog переприкрепления после перезапуска" +
        " explorer.exe и всё оформление реализованы нами самостоятельно.";

    public static string Render(IReadOnlyList<ThirdPartyComponent> components, string version)
    {
        var sb = new StringBuilder();
        sb.AppendLine("BRITEREX · Живые обои — Благодарности");
        // A null or empty version prints a dash in its place.
        sb.AppendLine($"Версия {(string.IsNullOrEmpty(version) ? "—" : version)}");
        sb.AppendLine(new string('=', 58));
        sb.AppendLine();
        sb.AppendLine("Для полноты и качества работы движка живых обоев мы использовали открытые");
        sb.AppendLine("технологии и сторонние компоненты. Спасибо их авторам и сообществам:");
        sb.AppendLine();

        ThirdPartyComponent? own = null;
        // The first component whose name contains "BRITEREX" is taken out of the list and shown
        // under the own-work heading. A later match replaces an earlier one.
        foreach (var c in components)
        {
            if (c.Name.Contains("BRITEREX")) { own = c; continue; }
            sb.Append("• ").AppendLine(c.Name);
            sb.Append("    ").Append(c.Publisher).Append("  ·  ").AppendLine(c.License);
            sb.Append("    ").AppendLine(c.Note);
            sb.AppendLine();
        }

        sb.AppendLine(new string('-', 58));
        sb.AppendLine("Техники и вдохновение");
        sb.AppendLine(new string('-', 58));
        sb.AppendLine(WorkerWInspiration);
        sb.AppendLine();

        sb.AppendLine(new string('-', 58));
        sb.AppendLine(OwnWorkHeading);
        sb.AppendLine(new string('-', 58));
        // If no such component exists, a fixed own-work paragraph is printed instead.
        if (own != null)
        {
            sb.Append(own.Publisher).Append("  ·  ").AppendLine(own.License);
            sb.AppendLine(own.Note);
        }
        else
        {
            sb.AppendLine("Движок живых обоев, темы оформления (HTML/CSS/JS), интеграция датчиков, оформление");
            sb.AppendLine("панели задач, установщик/деинсталлятор и автообновление — собственная разработка.");
        }
        sb.AppendLine();

        sb.AppendLine(new string('=', 58));
        sb.AppendLine("Полные юридические тексты лицензий (MIT, MPL-2.0 и др.) — в файле");
        sb.AppendLine("THIRD-PARTY-NOTICES.txt рядом с установленной программой.");
        sb.AppendLine("© BRITEREX · https://briterex.example");
        return sb.ToString();
    }
}
