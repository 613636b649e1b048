namespace SylaNo.Core;

/// <summary>
/// Side-effect surface of UninstallerForm.DoUninstall. Each method is one
/// previously-inlined call; the production adapter forwards through and
/// the sequence test records the order so a regression like "call the
/// notice after registry removal" (silent: System.MessageBox.Show does
/// not throw when there is no message loop) cannot come back.
/// </summary>
public interface IUninstallOps
{
    /// <summary>Appends one line to the uninstall log (never fails).</summary>
    void Log(string message);
    /// <summary>Ends a running scheduled task (best effort).</summary>
    void StopScheduledTask(string taskName);
    /// <summary>Removes a scheduled task (best effort).</summary>
    void DeleteScheduledTask(string taskName);
    /// <summary>Removes a firewall rule (best effort).</summary>
    void DeleteFirewallRule(string ruleName);
    /// <summary>Best-effort taskbar repair: also runs on uninstall.</summary>
    void ResetTaskbarStyle();
    /// <summary>Kills host/shim/tray running outside the marker file.</summary>
    void KillOtherEngineProcesses();
    /// <summary>Removes the Add/Remove Programs entry (last step that
    /// matters on an already-broken install).</summary>
    void RemoveUninstallRegistryEntry();
    /// <summary>Shows the one-line confirmation. Must run AFTER
    /// RemoveUninstallRegistryEntry: a failure there means "Already
    /// removed"/"cancelled", never "Removed" on an install that can no
    /// longer be uninstalled from the shell.</summary>
    void ShowRemovedNotice();
    /// <summary>Schedules a worker-less delete of the install base dir.</summary>
    void ScheduleInstallDirDelete(string installBaseDir);
}
