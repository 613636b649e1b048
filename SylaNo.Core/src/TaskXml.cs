using System.Linq;
using System.Xml.Linq;

namespace SylaNo.Core;

/// <summary>
/// Разбор XML задачи планировщика (schtasks /query /xml).
/// </summary>
public static class TaskXml
{
    /// <summary>
    /// Включена ли задача: Settings/Enabled; нет элемента — включена (так пишет Windows).
    /// Enabled у триггеров не в счёт. Неразборчивый XML — исключение.
    /// </summary>
    public static bool IsTaskEnabled(string xml)
    {
        var doc = XDocument.Parse(xml.Trim('\uFEFF', ' ', '\r', '\n', '\t'));
        var settings = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Settings");
        var enabled = settings?.Elements().FirstOrDefault(e => e.Name.LocalName == "Enabled");
        return enabled == null || !string.Equals(enabled.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
    }
}
