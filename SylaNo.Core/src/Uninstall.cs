/*
 * Describes and runs the removal of the installed program and builds its entry for the registry's
 * Uninstall list. UninstallPlan carries the inputs; Uninstaller.Run passes them to an
 * IUninstallOps in a fixed order, each call wrapped by Step so a failure is logged and skipped;
 * UninstallRegistryInfo builds the name/value pairs whose uninstall command runs the exe with
 * --uninstall.
 */
namespace SylaNo.Core;

/// <summary>
/// План чистого удаления: имя задачи планировщика, имена правил брандмауэра, папка установки и показ уведомления.
/// </summary>
public sealed class UninstallPlan
{
    public string TaskName { get; }
    public IReadOnlyList<string> FirewallRuleNames { get; }
    public string InstallBaseDir { get; }
    public bool ShowNotice { get; }

    public UninstallPlan(string taskName, IReadOnlyList<string> firewallRuleNames, string installBaseDir, bool showNotice = true)
    {
        // Only the task name is required; null rule names become an empty list and a null folder
        // an empty string, so Run needs no null checks on these properties.
        if (string.IsNullOrWhiteSpace(taskName)) throw new ArgumentException("taskName is required", nameof(taskName));
        TaskName = taskName;
        FirewallRuleNames = firewallRuleNames ?? Array.Empty<string>();
        InstallBaseDir = installBaseDir ?? string.Empty;
        ShowNotice = showNotice;
    }
}

/// <summary>
/// Раннер чистого удаления: шаги выполняются по порядку, ошибка одного не отменяет остальные.
/// </summary>
public static class Uninstaller
{
    public const string StepStopTask = "stop-task";
    public const string StepDeleteTask = "delete-task";
    public const string StepFirewallPrefix = "firewall:";
    public const string StepResetTaskbar = "reset-taskbar";
    public const string StepKillProcesses = "kill-processes";
    public const string StepRemoveRegistry = "remove-registry";
    public const string StepNotice = "notice";
    public const string StepScheduleDelete = "schedule-dir-delete";

    /// <summary>Запустит все шаги по порядку; вернёт id успешно выполненных шагов.</summary>
    public static IReadOnlyList<string> Run(IUninstallOps ops, UninstallPlan plan)
    {
        if (ops == null) throw new ArgumentNullException(nameof(ops));
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        var done = new List<string>();

        // The task is stopped before it is deleted; each call goes through Step, which records the
        // id only when the call returns without throwing.
        Step(ops, done, StepStopTask, () => ops.StopScheduledTask(plan.TaskName));
        Step(ops, done, StepDeleteTask, () => ops.DeleteScheduledTask(plan.TaskName));
        foreach (var rule in plan.FirewallRuleNames)
        {
            // Each rule gets its own step id, e.g. rule X gives "firewall:X", so the returned list
            // shows which rules were removed.
            Step(ops, done, StepFirewallPrefix + rule, () => ops.DeleteFirewallRule(rule));
        }

        Step(ops, done, StepResetTaskbar, () => ops.ResetTaskbarStyle());
        Step(ops, done, StepKillProcesses, () => ops.KillOtherEngineProcesses());
        Step(ops, done, StepRemoveRegistry, () => ops.RemoveUninstallRegistryEntry());

        // With ShowNotice false the step is not run at all, so "notice" is absent without any
        // failure logged.
        if (plan.ShowNotice) Step(ops, done, StepNotice, () => ops.ShowRemovedNotice());

        // Последним: удаление папки установки.
        Step(ops, done, StepScheduleDelete, () => ops.ScheduleInstallDirDelete(plan.InstallBaseDir));

        // Failed steps are missing from this list, so comparing it with the step ids shows what
        // did not complete.
        return done;
    }

    /// <summary>
    /// Catches every exception from the action, and a failure of Log itself is swallowed too, so no
    /// step can stop the ones after it.
    /// </summary>
    private static void Step(IUninstallOps ops, List<string> done, string id, Action action)
    {
        try
        {
            action();
            done.Add(id);
        }
        catch (Exception ex)
        {
            // Ошибка шага записывается в лог, остальные шаги продолжаются.
            try { ops.Log("uninstall step '" + id + "' FAILED (продолжаю): " + ex.Message); } catch { /* best-effort */ }
        }
    }
}

/// <summary>Значения записи программы в разделе Uninstall реестра (список «Установка и удаление программ»).</summary>
public static class UninstallRegistryInfo
{
    public const string SubKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BRITEREX";
    public const string DisplayName = "BRITEREX Живые обои";

    public static IReadOnlyDictionary<string, object> BuildValues(
        string exePath, string installDir, string version, string publisher, string siteUrl, long estimatedSizeKb)
    {
        if (string.IsNullOrWhiteSpace(exePath)) throw new ArgumentException("exePath is required", nameof(exePath));
        // The path is wrapped in quotes so spaces in it survive, e.g. C:\App Dir\app.exe becomes
        // "C:\App Dir\app.exe" --uninstall; the same command serves the quiet variant.
        var uninstallCmd = "\"" + exePath + "\" --uninstall";
        // Size is clamped to 0..Int32.MaxValue before the int cast, e.g. -5 gives 0 and 5000000000
        // gives 2147483647.
        var size = estimatedSizeKb < 0 ? 0 : estimatedSizeKb;
        if (size > Int32.MaxValue) size = Int32.MaxValue;
        return new Dictionary<string, object>
        {
            ["DisplayName"] = DisplayName,
            ["DisplayIcon"] = exePath,
            ["DisplayVersion"] = string.IsNullOrEmpty(version) ? "0.0.0" : version,
            ["Publisher"] = string.IsNullOrEmpty(publisher) ? "BRITEREX" : publisher,
            ["InstallLocation"] = installDir ?? string.Empty,
            ["UninstallString"] = uninstallCmd,
            ["QuietUninstallString"] = uninstallCmd,
            ["URLInfoAbout"] = siteUrl ?? string.Empty,
            ["EstimatedSize"] = (int)size,
            ["NoModify"] = 1,
            ["NoRepair"] = 1
        };
    }
}
