/*
 * Exercises the pure decision helpers behind the system features. The features covered are a
 * cleaning reminder whose state lives in a JsonObject config, health traffic-light thresholds, GPU
 * load built from per-engine counters, adapter short names and discrete detection, choice of the
 * active adapter, performance-mode migration, fullscreen detection, scheduled-task XML and battery
 * policy. Every input is built in memory, so the config objects show which keys each helper reads
 * and writes.
 */
using System.Text.Json.Nodes;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests;

// Система: напоминание о чистке, самочувствие ПК, видеокарты, удаление, умолчания, экраны, автозапуск.
public class SystemTests
{
    [Fact]
    public void ServiceReminderComesDueAndRepeatsWeekly()
    {
        // Even with serviceMonths at 0, the expected due date is one month after the start.
        // Starting on 2024-08-31 gives 2024-09-30, so the day falls back to the last day of
        // September.
        var c = new JsonObject { ["serviceMonths"] = 0 };
        // EnsureStarted returns true only on the first call, which records the start. The second
        // call five days later returns false and must keep the original start, because DueDate
        // still counts from 2024-08-31.
        Assert.True(ServiceReminder.EnsureStarted(c, new DateTime(2024, 8, 31)));
        Assert.False(ServiceReminder.EnsureStarted(c, new DateTime(2024, 9, 5)));
        Assert.Equal(new DateTime(2024, 9, 30), ServiceReminder.DueDate(c));
        // At 23:00 the evening before the due date there is no notice yet. At midnight on the due
        // date there is one, so the due date counts from the start of that day.
        Assert.False(ServiceReminder.ShouldNotify(c, new DateTime(2024, 9, 29, 23, 0, 0)));
        Assert.True(ServiceReminder.ShouldNotify(c, new DateTime(2024, 9, 30)));
        // serviceShown holds the last shown date as yyyy-MM-dd, and a repeat needs a full week
        // after it. 2024-10-06 23:00 is still inside that week, while 2024-10-07 is exactly seven
        // days on.
        c["serviceShown"] = "2024-09-30";
        Assert.False(ServiceReminder.ShouldNotify(c, new DateTime(2024, 10, 6, 23, 0, 0)));
        Assert.True(ServiceReminder.ShouldNotify(c, new DateTime(2024, 10, 7)));
        // serviceRemind set to false suppresses the notice even on a day when the weekly repeat
        // would fire.
        c["serviceRemind"] = false;
        Assert.False(ServiceReminder.ShouldNotify(c, new DateTime(2024, 10, 7)));
    }

    [Fact]
    public void HealthThresholds()
    {
        // CPU temperature bounds are inclusive: 79 is Ok, 80 turns Warn and 90 turns Bad. A
        // missing reading is Unknown rather than Ok.
        Assert.Equal(new[] { Light.Ok, Light.Warn, Light.Bad, Light.Unknown },
            new double?[] { 79, 80, 90, null }.Select(t => HealthAdvice.CpuTemp(t).Level).ToArray());
        // The GPU warning starts at 83, so 82 is still Ok; the empty name argument is accepted.
        Assert.Equal(new[] { Light.Ok, Light.Warn }, new double?[] { 82, 83 }.Select(t => HealthAdvice.GpuTemp(t, "").Level).ToArray());
        Assert.Equal(Light.Bad, HealthAdvice.Drive("D:", 50, 4).Level);
        Assert.Equal(Light.Warn, HealthAdvice.Drive("C:", 90, 100).Level);
        // The percentage 85 agrees with 13.6 of 16 used, and at that level RAM reports Warn.
        Assert.Equal(Light.Warn, HealthAdvice.Ram(85, 13.6, 16).Level);
        // Overall takes the worst level. CPU load 95 and RAM 95 make the result Bad, and an
        // Unknown temperature does not soften it.
        Assert.Equal(Light.Bad, HealthAdvice.Overall(new[] { HealthAdvice.CpuLoad(95), HealthAdvice.Ram(95, 15, 16), HealthAdvice.CpuTemp(null) }));
        // An empty item list yields a level whose headline is the "not enough data yet" text.
        Assert.Equal("Данных пока мало", HealthAdvice.Headline(HealthAdvice.Overall(new HealthItem[0])));
    }

    [Fact]
    public void GpuCountersAddUpPerEngineAndTakeBusiestEnginePerAdapter()
    {
        // a and b differ only in process id and in the hex case of the LUID, so they count as one
        // engine of one adapter and add up. 70 + 60 = 130 is reported as 100. The VideoDecode
        // engine at 40 loses to that busier 3D engine. "junk" matches no counter pattern and is
        // dropped, which leaves two adapters.
        const string a = "pid_1_luid_0x00000000_0x0000abcd_phys_0_eng_0_engtype_3D", b = "pid_2_luid_0x00000000_0x0000ABCD_phys_0_eng_0_engtype_3D";
        var load = GpuCounters.LoadPerAdapter(new Dictionary<string, double>
        {
            [a] = 70, [b] = 60, ["pid_1_luid_0x00000000_0x0000abcd_phys_0_eng_3_engtype_VideoDecode"] = 40,
            ["pid_1_luid_0x00000000_0x00001111_phys_0_eng_0_engtype_3D"] = 30, ["junk"] = 99,
        });
        // Adapter keys come out with upper-case hex whatever the case of the counter names.
        Assert.Equal(100, load["0x00000000_0x0000ABCD"]);
        Assert.Equal(30, load["0x00000000_0x00001111"]);
        Assert.Equal(2, load.Count);
        // LuidKey builds the same key format from the two LUID halves. The adapter seen first
        // stays first in the result.
        Assert.Equal(GpuCounters.LuidKey(0, 0xabcd), load.Keys.First());
    }

    /// <summary>
    /// Short strips the vendor prefix, the (TM) and (R) marks and a trailing "GPU", while keeping
    /// series words such as Laptop.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 4050 Laptop GPU", "RTX 4050 Laptop")]
    [InlineData("AMD Radeon(TM) RX 7600", "Radeon RX 7600")]
    [InlineData("Intel(R) Iris(R) Xe Graphics", "Intel Iris Xe Graphics")]
    public void GpuShortNames(string full, string shortName) => Assert.Equal(shortName, GpuNames.Short(full));

    /// <summary>
    /// Per these rows, parts such as RX 7600M, Vega 56 and Arc A770 count as discrete. 780M
    /// Graphics, Vega 8 Graphics, Arc 140V and UHD do not, even when they report 4 GiB (4294967296)
    /// or 128 MiB (134217728) of memory. An unrecognised name with vendor 0 and 4 GiB counts as
    /// discrete, and vendor 0x10DE makes even a UHD name discrete.
    /// </summary>
    [Theory]
    [InlineData("AMD Radeon RX 7600M XT", 0x1002u, 0ul, true)]
    [InlineData("AMD Radeon RX Vega 56", 0x1002u, 0ul, true)]
    [InlineData("Intel(R) Arc(TM) A770 Graphics", 0x8086u, 0ul, true)]
    [InlineData("AMD Radeon 780M Graphics", 0x1002u, 0ul, false)]
    [InlineData("AMD Radeon(TM) Vega 8 Graphics", 0x1002u, 4294967296ul, false)]
    [InlineData("Intel(R) Arc(TM) 140V GPU", 0x8086u, 0ul, false)]
    [InlineData("Intel(R) UHD Graphics 770", 0x8086u, 134217728ul, false)]
    [InlineData("Unknown Adapter", 0u, 4294967296ul, true)]
    [InlineData("Intel(R) UHD Graphics", 0x10DEu, 0ul, true)]
    public void DiscreteGpuByVendorNameOrMemory(string name, uint vendor, ulong bytes, bool discrete)
        => Assert.Equal(discrete, GpuNames.IsDiscrete(name, vendor, bytes));

    /// <summary>
    /// Builds a reading from a load, a discrete flag, and an optional vendor and name that default
    /// to 0 and empty.
    /// </summary>
    static GpuReading G(double load, bool discrete, uint vendor = 0, string name = "") => new GpuReading { Load = load, Discrete = discrete, VendorId = vendor, Name = name };

    [Fact]
    public void ActiveGpuChoiceFollowsLoadWithHysteresis()
    {
        // The second PickActive argument is the previously chosen index, with -1 meaning none. At
        // 30 versus 2 the integrated adapter wins, but when both idle (1 versus 2) the discrete
        // one is chosen.
        var list = new[] { G(30, false), G(2, true) };
        Assert.Equal(0, GpuSelector.PickActive(list, -1));
        Assert.Equal(1, GpuSelector.PickActive(new[] { G(1, false), G(2, true) }, -1));
        // With index 0 already active, a second integrated adapter at 35 does not take over from
        // one at 30. A discrete adapter at only 6 does take over.
        Assert.Equal(0, GpuSelector.PickActive(new[] { G(30, false), G(35, false) }, 0));
        Assert.Equal(1, GpuSelector.PickActive(new[] { G(30, false), G(6, true) }, 0));
        // MatchSensors returns, for each reading, an index into the sensor list. The A2000 reading
        // gets entry 2 by its full name, "RTX 4050" gets entry 0 from part of the name, and the
        // 0x8086 reading named "x" gets the GpuIntel entry 1.
        var lhm = new[] { ("GpuNvidia", "NVIDIA GeForce RTX 4050 Laptop GPU"), ("GpuIntel", "Intel UHD Graphics"), ("GpuNvidia", "NVIDIA RTX A2000") };
        Assert.Equal(new[] { 2, 0, 1 }, GpuNames.MatchSensors(new[] { G(0, true, 0x10DE, "NVIDIA RTX A2000"), G(0, true, 0x10DE, "RTX 4050"), G(0, false, 0x8086, "x") }, lhm));
    }

    [Fact]
    public void PerfModeMigrationKeepsHumanChoice()
    {
        // An untouched perfMode 2 is migrated to 1 and stamped with perfDefaults 155, and the call
        // returns true. A second call finds the stamp and returns false.
        var old = new JsonObject { ["perfMode"] = 2 };
        Assert.True(EngineDefaults.MigratePerfDefault(old));
        Assert.Equal((1, 155), ((int)old["perfMode"]!, (int)old["perfDefaults"]!));
        Assert.False(EngineDefaults.MigratePerfDefault(old));
        var chosen = new JsonObject { ["perfMode"] = 2, ["perfModeUser"] = true };
        // When perfModeUser is set, the value 2 survives, yet the call still reports a change.
        Assert.True(EngineDefaults.MigratePerfDefault(chosen));
        Assert.Equal(2, (int)chosen["perfMode"]!);
        // DefaultPerfMode returns 1 for an empty adapter list and 0 when only the basic display
        // adapter is present. Adding a real adapter makes it 1 again.
        Assert.True(EngineDefaults.PerfModeMissing(new JsonObject()));
        Assert.Equal(1, EngineDefaults.DefaultPerfMode(new List<string>()));
        Assert.Equal(0, EngineDefaults.DefaultPerfMode(new[] { "Microsoft Basic Display Adapter" }));
        Assert.Equal(1, EngineDefaults.DefaultPerfMode(new[] { "Microsoft Basic Display Adapter", "Intel(R) UHD Graphics" }));
        // An out-of-range tileMetricCpu of 7 falls back to 0, while a tileMetricGpu of 2 is kept.
        Assert.Equal((0, 2), (EngineDefaults.TileMetric(new JsonObject { ["tileMetricCpu"] = 7 }, "tileMetricCpu"), EngineDefaults.TileMetric(new JsonObject { ["tileMetricGpu"] = 2 }, "tileMetricGpu")));
    }

    [Fact]
    public void ScreenCoverage_FullscreenWithinToleranceButNeverDesktopHost()
    {
        // A window offset by 6 at the left with its far edge 5 short still counts as covering the
        // screen, but an offset of 10 does not. A zero-size screen is never covered.
        var vs = new ScreenCoverage.Rect(0, 0, 1920, 1080);
        Assert.True(ScreenCoverage.CoversWholeScreen(new ScreenCoverage.Rect(6, 0, 1915, 1080), vs));
        Assert.False(ScreenCoverage.CoversWholeScreen(new ScreenCoverage.Rect(10, 0, 1920, 1080), vs));
        Assert.False(ScreenCoverage.CoversWholeScreen(new ScreenCoverage.Rect(0, 0, 0, 0), new ScreenCoverage.Rect(0, 0, 0, 0)));
        // WorkerW windows are excluded from fullscreen detection by class name, while a game class
        // such as UnrealWindow is not.
        Assert.True(ScreenCoverage.IsNeverCoveringClass("WorkerW"));
        Assert.False(ScreenCoverage.IsNeverCoveringClass("UnrealWindow"));
    }

    /// <summary>
    /// Only Settings/Enabled decides: an Enabled false inside a trigger is ignored, and a task with
    /// no Enabled element counts as enabled. The input carries a BOM, a UTF-16 declaration and the
    /// task namespace, as schtasks output does.
    /// </summary>
    [Theory]
    [InlineData("<Settings><Enabled>false</Enabled></Settings>", false)]
    [InlineData("<Triggers><LogonTrigger><Enabled>false</Enabled></LogonTrigger></Triggers><Settings><Enabled>true</Enabled></Settings>", true)]
    [InlineData("<Settings><Hidden>true</Hidden></Settings>", true)]
    public void AutostartTaskEnabledFromSchtasksXml(string body, bool enabled)
        => Assert.Equal(enabled, TaskXml.IsTaskEnabled("\uFEFF<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">" + body + "</Task>"));

    [Fact]
    public void BatteryModeAndDataInterval()
    {
        // batteryMode values 0 to 2 are kept and 5 falls back to 0. On battery the data polling
        // interval is longer.
        Assert.Equal(new[] { 0, 1, 2, 0 }, new[] { 0, 1, 2, 5 }.Select(v => PowerPolicy.Mode(new JsonObject { ["batteryMode"] = v })));
        Assert.True(PowerPolicy.DataIntervalMs(true) > PowerPolicy.DataIntervalMs(false));
    }
}
