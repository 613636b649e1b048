namespace SylaNo.Core;

/// <summary>
/// Темы, убранные из каталога, папки которых могут остаться у пользователя после обновления. Распознаются по префиксу имени папки.
/// </summary>
public static class RetiredThemes
{
    /// <summary>Да, если папка темы относится к убранным (имя начинается с «foto-»).</summary>
    public static bool IsRetired(string folderName) =>
        !string.IsNullOrEmpty(folderName) && folderName.StartsWith(FotoPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Ordinal comparison: the prefix must match exactly in lower case; "Foto-" is not retired.
    /// </summary>
    private const string FotoPrefix = "foto-";
}
