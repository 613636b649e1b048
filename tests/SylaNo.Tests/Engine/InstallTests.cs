/*
 * Exercises installation, uninstall planning and the --selftest mode through Program statics and
 * the SylaNo.Core uninstall types. The install test calls DoInstall with a step logger, checks the
 * copied files and the registry uninstall entry, then kills the installed copy it started and
 * removes the entry. The uninstall test runs the plan from BuildUninstallPlan against a recording
 * IUninstallOps to check call order and that a throwing step does not stop the rest. The selftest
 * test starts the built executable as a child process with its own data folder and checks the
 * report and images it writes.
 */
using System.Diagnostics;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests.Engine;

/// <summary>Установка, удаление (`--uninstall`) и самопроверка (`--selftest`).</summary>
[Collection("engine")]
public sealed class InstallTests
{
    static InstallTests() { _ = EngineBase.DataHome; }

    static string S(string name) => (string)EngineBase.Get(name)!;

    // Процессы, запущенные из папки dir (установщик стартует установленную копию с --run).
    static void KillStartedFrom(string dir)
    {
        // Matches processes by their /proc command line; the empty catch skips any process that
        // exits or cannot be read while the loop runs.
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(dir)) { p.Kill(); p.WaitForExit(5000); }
            }
            catch { }
        }
    }

    [Fact]
    public void InstallCopiesProgramAndRegistersUninstallEntry()
    {
        // рантайм WebView2 «есть» — без скачивания
        Directory.CreateDirectory(Path.Combine(S("BASE"), "runtime"));
        File.WriteAllText(Path.Combine(S("BASE"), "runtime", "msedgewebview2.exe"), "");
        var steps = new List<string>();
        try
        {
            // Each step message goes to steps.Add; the test only checks that at least one was
            // reported.
            EngineBase.Call("DoInstall", (Action<string>)steps.Add);
            Assert.True(File.Exists(S("InstalledExe")));
            Assert.True(File.Exists(Path.Combine(S("InstallDir"), "SylaNo.Core.dll")));
            Assert.True(File.Exists(Path.Combine(S("CONTENT"), "index.html")));
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRegistryInfo.SubKeyPath);
            // The uninstall command is the installed exe path in quotes, followed by --uninstall.
            Assert.Equal("\"" + S("InstalledExe") + "\" --uninstall", k?.GetValue("UninstallString"));
            Assert.NotEmpty(steps);
        }
        finally
        {
            // Waits one second so the copy started with --run exists before it is killed and the
            // registry entry removed.
            Thread.Sleep(1000);
            KillStartedFrom(S("InstallDir"));
            EngineBase.Call("RemoveUninstallEntry");
        }
    }

    /// <summary>
    /// Records each operation as a tagged string. ResetTaskbarStyle records its call and then
    /// throws, so the test can check that Run carries on past a failing step.
    /// </summary>
    sealed class Ops : IUninstallOps
    {
        public readonly List<string> Calls = new();
        public void Log(string message) { }
        public void StopScheduledTask(string taskName) => Calls.Add("stop:" + taskName);
        public void DeleteScheduledTask(string taskName) => Calls.Add("delete:" + taskName);
        public void DeleteFirewallRule(string ruleName) => Calls.Add("fw:" + ruleName);
        public void ResetTaskbarStyle() { Calls.Add("taskbar"); throw new DllNotFoundException("user32.dll"); }
        public void KillOtherEngineProcesses() => Calls.Add("kill");
        public void RemoveUninstallRegistryEntry() => Calls.Add("registry");
        public void ShowRemovedNotice() => Calls.Add("notice");
        public void ScheduleInstallDirDelete(string installBaseDir) => Calls.Add("rmdir:" + installBaseDir);
    }

    [Fact]
    public void UninstallPlanRunsEveryStepInOrderPastAFailure()
    {
        var plan = (UninstallPlan)EngineBase.Call("BuildUninstallPlan")!;
        var ops = new Ops();
        var done = Uninstaller.Run(ops, plan);
        string task = S("TASK_NAME");
        // The scheduled task's name must also be among the firewall rule names.
        Assert.Contains(task, plan.FirewallRuleNames);
        var want = new List<string> { "stop:" + task, "delete:" + task };
        want.AddRange(plan.FirewallRuleNames.Select(n => "fw:" + n));
        // Expected order: stop and delete the task, remove each firewall rule, reset the taskbar,
        // kill other engine processes, remove the registry entry, show the notice, then schedule
        // deletion of InstallDir.
        want.AddRange(new[] { "taskbar", "kill", "registry", "notice", "rmdir:" + S("InstallDir") });
        Assert.Equal(want, ops.Calls);
        // Run returns the completed steps. The failed taskbar step is missing from them, yet the
        // final scheduled-delete step is still reached.
        Assert.DoesNotContain(Uninstaller.StepResetTaskbar, done);
        Assert.Equal(Uninstaller.StepScheduleDelete, done.Last());
    }

    [Fact]
    public void SelftestWritesReportAndQuits()
    {
        string data = Path.Combine(EngineBase.DataHome, "selftest-run");
        string dir = Path.Combine(data, "out");
        // Runs BRITEREX.exe from the test output folder under mono, with --selftest and the output
        // folder. stderr is collected so a missing report fails with the child's messages.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRITEREX.exe") + "\" --selftest \"" + dir + "\"")
        { UseShellExecute = false, RedirectStandardError = true };
        // A separate XDG_DATA_HOME gives the child process its own BASE, apart from this test
        // process.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        using var p = Process.Start(psi)!;
        string err = "";
        p.ErrorDataReceived += (_, e) => err += e.Data + "\n";
        p.BeginErrorReadLine();
        // Waits up to 180 s; a run that hangs is killed, so the test fails instead of leaving the
        // process running.
        bool exited = p.WaitForExit(180000);
        if (!exited) p.Kill();
        Assert.True(exited, "самопроверка не завершилась сама");
        Assert.True(File.Exists(Path.Combine(dir, "selftest.txt")), err);
        string report = File.ReadAllText(Path.Combine(dir, "selftest.txt"));
        Assert.Contains("самопроверка окончена", report);
        Assert.True(File.Exists(Path.Combine(dir, "wall.png")));
        Assert.True(File.Exists(Path.Combine(dir, "classic_catalog.png")));
    }
}
