/*
 * Holds a fixed list of third-party components as records and turns any such list into a
 * plain-text notice. Render writes a title, a rule line and a blank line, then one block per
 * component in list order, and closes with two lines pointing to the full license file;
 * ThirdPartyComponents.All, being an array, can be passed straight in.
 */
using System.Text;

namespace SylaNo.Core;

/// <summary>
/// Один сторонний компонент, который движок включает или использует: название, издатель, лицензия и пояснение.
/// </summary>
public sealed record ThirdPartyComponent(string Name, string Publisher, string License, string Note);

/// <summary>
/// Список сторонних компонентов, включаемых в сборку или используемых движком. Чистые данные, без логики.
/// </summary>
public static class ThirdPartyComponents
{
    /// <summary>
    /// The order here is the order Render prints; readonly fixes only the array reference, not its
    /// elements.
    /// </summary>
    public static readonly ThirdPartyComponent[] All =
    {
        new(
            Name: ".NET Runtime / Windows Forms",
            Publisher: "Microsoft Corporation",
            License: "MIT",
            Note: "Среда исполнения и графический тулкит движка (self-contained, встроен в единый exe)."),

        new(
            Name: "Microsoft.Web.WebView2 (.NET-обвязка)",
            Publisher: "Microsoft Corporation",
            License: "BSD-style (см. LICENSE.txt пакета)",
            Note: "NuGet-пакет — управляемая обёртка API вокруг WebView2 Runtime, используется для рендера HTML-обоев."),

        new(
            Name: "Microsoft Edge WebView2 Runtime",
            Publisher: "Microsoft Corporation",
            License: "Проприетарный, распространяемый компонент Microsoft (WebView2 Runtime License)",
            Note: "Сам браузерный движок (msedgewebview2.exe) — системный evergreen-рантайм или скачиваемый фикс-пакет с серверов Microsoft/магазина; не является частью нашего исходного кода, устанавливается/используется по условиям лицензии Microsoft на WebView2 Runtime."),

        new(
            Name: "LibreHardwareMonitorLib",
            Publisher: "LibreHardwareMonitor contributors",
            License: "Mozilla Public License 2.0 (MPL-2.0)",
            Note: "Чтение показаний датчиков (температуры CPU/GPU). Библиотека используется как есть, без изменения исходного кода — файловые изменения отсутствуют."),

        new(
            Name: "System.Diagnostics.PerformanceCounter / System.Management",
            Publisher: "Microsoft Corporation (.NET Foundation)",
            License: "MIT",
            Note: "Счётчики производительности CPU/GPU и данные WMI (модель видеокарты)."),

        new(
            Name: "Windhawk (внешний, отдельно устанавливаемый инструмент)",
            Publisher: "Ramen Software",
            License: "GNU General Public License v3.0 (GPL-3.0)",
            Note: "НЕ включается в сборку и НЕ линкуется движком: исходный код/бинарники Windhawk в наш exe не встраиваются. Если пользователь уже установил Windhawk отдельно (с официального сайта windhawk.net), движок может предложить его использовать/запустить как независимую внешнюю программу для более глубокой кастомизации панели задач. Поскольку это отдельный процесс, а не связанный (linked) с нашим кодом компонент, требования GPL-3.0 к нашему коду не применяются."),

        new(
            Name: "BRITEREX Engine (собственная разработка)",
            Publisher: "BRITEREX",
            License: "Все права защищены © BRITEREX",
            Note: "Движок живых обоев, темы оформления (HTML/CSS/JS), интеграция датчиков, оформление панели задач, установщик/автообновление — наш код, не третья сторона."),
    };
}

/// <summary>
/// Текст «Сторонние компоненты» для окна просмотра: краткая выжимка по каждому компоненту со ссылкой на файл
/// THIRD-PARTY-NOTICES.txt с полными текстами лицензий.
/// </summary>
public static class ThirdPartyNotices
{
    /// <summary>
    /// Each component becomes four lines plus a blank line; an empty list gives only the title,
    /// rule and two closing lines, and a null list throws once foreach starts.
    /// </summary>
    public static string Render(IReadOnlyList<ThirdPartyComponent> components)
    {
        // AppendLine ends every line with Environment.NewLine, so the text uses the platform's
        // line break.
        var sb = new StringBuilder();
        sb.AppendLine("BRITEREX · Живые обои — сторонние компоненты и лицензии");
        // The rule is a fixed sixty '=' characters, not matched to the title length.
        sb.AppendLine(new string('=', 60));
        sb.AppendLine();
        // Fields are written as given, with no wrapping, trimming or escaping, so a long Note
        // stays on one line.
        foreach (var c in components)
        {
            // Only the name line carries the bullet; the lines under it start with two spaces so
            // they read as its details.
            sb.Append("• ").AppendLine(c.Name);
            sb.Append("  Издатель: ").AppendLine(c.Publisher);
            sb.Append("  Лицензия: ").AppendLine(c.License);
            sb.Append("  ").AppendLine(c.Note);
            sb.AppendLine();
        }
        // The closing lines only refer to the separate file; no license text is included in this
        // output.
        sb.AppendLine("Полные тексты лицензий (MIT, MPL-2.0 и др.) — в файле THIRD-PARTY-NOTICES.txt");
        sb.AppendLine("рядом с установленной программой.");
        return sb.ToString();
    }
}
