/*
 * Unit tests of the SylaNo.Core quality logic, without any Program state: UiKeys validation,
 * QualityPolicy's mode choice and migration, the hardware-based Auto decision, and
 * QualityGovernor's drop, recovery and sticky behaviour. The governor tests pass explicit
 * timestamps built from T0, so time moves only through the values given to Sample. In these calls
 * Sample takes a time, the requested level, a GPU load percentage first, another load value and an
 * animating flag.
 */
using System.Text.Json.Nodes;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests;

// Качество графики: ключи окна настроек, режим, аппаратное решение «Авто», governor.
public class QualityTests
{
    /// <summary>
    /// A value passes only for a known key with a simple value in range. fps 1001 and a
    /// 33-character clockFont fail, quality accepts only its known strings, and wallpaper and
    /// object values are rejected.
    /// </summary>
    [Theory]
    [InlineData("showTemp", "true", true)]
    [InlineData("density", "0.85", true)]
    [InlineData("fps", "1001", false)]
    [InlineData("clockFont", "\"123456789012345678901234567890123\"", false)]
    [InlineData("quality", "\"light\"", true)]
    [InlineData("quality", "\"turbo\"", false)]
    [InlineData("quality", "1", false)]
    [InlineData("wallpaper", "\"x\"", false)]
    [InlineData("mainScreen", "{}", false)]
    public void UiKeysAcceptOnlyKnownSimpleValues(string key, string json, bool ok)
        => Assert.Equal(ok, UiKeys.IsValid(key, JsonNode.Parse(json)!));

    [Fact]
    public void QualityModeComesFromQualityKeyThenUserPerfMode()
    {
        // An explicit quality key wins over perfMode. Without it, a user-set perfMode 2 gives max,
        // and perfMode 0 without perfModeUser gives auto.
        Assert.Equal("off", QualityPolicy.Mode(new JsonObject { ["quality"] = "off", ["perfModeUser"] = true, ["perfMode"] = 2 }));
        Assert.Equal("max", QualityPolicy.Mode(new JsonObject { ["perfModeUser"] = true, ["perfMode"] = 2 }));
        Assert.Equal("auto", QualityPolicy.Mode(new JsonObject { ["perfMode"] = 0 }));
        // Migrate replaces the unknown quality value using the user perfMode (0 gives off) and
        // returns true. A second run finds nothing to change and returns false.
        var c = new JsonObject { ["quality"] = "bad", ["perfModeUser"] = true, ["perfMode"] = 0 };
        Assert.True(QualityPolicy.Migrate(c));
        Assert.Equal("off", (string)c["quality"]!);
        Assert.False(QualityPolicy.Migrate(c));
    }

    /// <summary>
    /// A discrete GPU with the given VRAM, alongside an integrated one, 8 cores and 16 GB of RAM.
    /// </summary>
    static QualityHardware Hw(string gpu, double vram, bool onBattery = false) => new QualityHardware
    {
        Gpus = { new QualityHardware.Gpu { Name = gpu, Discrete = true, VramGB = vram },
                 new QualityHardware.Gpu { Name = "Intel(R) UHD Graphics 770" } },
        Cores = 8, RamGB = 16, OnBattery = onBattery,
    };

    [Fact]
    public void HardwareDecision()
    {
        // The model and VRAM decide between Max and Light. On battery, Auto gives Off, but the
        // same case with the extra argument 2 gives Light.
        Assert.Equal(QualityLevel.Max, QualityPolicy.DecideHardware(Hw("NVIDIA GeForce RTX 4070", 12)).Level);
        Assert.Equal(QualityLevel.Light, QualityPolicy.DecideHardware(Hw("NVIDIA GeForce GTX 1050", 4)).Level);
        Assert.Equal(QualityLevel.Light, QualityPolicy.DecideHardware(Hw("NVIDIA GeForce RTX 3050", 2)).Level);
        Assert.Equal(QualityLevel.Off, QualityPolicy.DecideHardware(Hw("NVIDIA GeForce RTX 4070", 12, true)).Level);
        Assert.Equal(QualityLevel.Light, QualityPolicy.DecideHardware(Hw("NVIDIA GeForce RTX 4070", 12, true), 2).Level);
        var igpu = QualityPolicy.DecideHardware(new QualityHardware { Gpus = { new QualityHardware.Gpu { Name = "Intel(R) UHD Graphics 770" } } });
        // With only the integrated GPU, the level is Light and the reason names the card.
        Assert.Equal((QualityLevel.Light, "встроенная Intel UHD 770"), (igpu.Level, igpu.Reason));
    }

    static readonly DateTime T0 = new DateTime(2025, 1, 1, 12, 0, 0);

    // Четыре выборки подряд с видеокартой ≥85 % во время анимации.
    static bool Busy(QualityGovernor g, DateTime at)
    {
        var changed = false;
        // Samples 5 s apart at 90 % GPU while animating. Returns whether any of them changed the
        // cap.
        for (int i = 0; i < 4; i++) changed |= g.Sample(at.AddSeconds(i * 5), QualityLevel.Max, 90, 10, true);
        return changed;
    }

    [Fact]
    public void GovernorDropsOnlyAfterConsecutiveBusySamplesWhileAnimating()
    {
        var g = new QualityGovernor();
        // Three busy samples, then one while not animating, then one more busy: the run is broken,
        // so the cap stays Max.
        for (int i = 0; i < 3; i++) g.Sample(T0, QualityLevel.Max, 90, 10, true);
        g.Sample(T0, QualityLevel.Max, 90, 10, false);
        g.Sample(T0, QualityLevel.Max, 90, 10, true);
        Assert.Equal(QualityLevel.Max, g.Cap);
        // Four consecutive busy samples drop the cap to Light.
        Assert.True(Busy(g, T0));
        Assert.Equal(QualityLevel.Light, g.Cap);
        Assert.Contains("видеокарта занята", g.CapReason);
        // A 20 fps slow report while already capped changes nothing.
        Assert.False(g.Sample(T0, QualityLevel.Max, 10, 10, true, slowFps: 20));
    }

    [Fact]
    public void GovernorRecoversAfterFiveCalmMinutes()
    {
        var g = new QualityGovernor();
        Busy(g, T0);
        var t = T0.AddMinutes(1);
        Assert.False(g.Sample(t, QualityLevel.Max, 10, 10, true));
        Assert.False(g.Sample(t.AddMinutes(4), QualityLevel.Max, 10, 10, true));
        // The 60 % sample restarts the calm count, so recovery needs five calm minutes from the
        // 9-minute sample, which is reached at 14.
        Assert.False(g.Sample(t.AddMinutes(4.5), QualityLevel.Max, 60, 10, true));
        Assert.False(g.Sample(t.AddMinutes(9), QualityLevel.Max, 10, 10, true));
        Assert.True(g.Sample(t.AddMinutes(14), QualityLevel.Max, 10, 10, true));
        Assert.Equal((QualityLevel.Max, ""), (g.Cap, g.CapReason));
    }

    [Fact]
    public void GovernorStaysDownAfterFlapping()
    {
        var g = new QualityGovernor();
        var t = T0;
        // Each cycle drops the cap, then recovers at 6.5 minutes, which is 5.5 calm minutes after
        // the 1-minute sample. After three drops the governor turns sticky.
        for (int drop = 0; drop < 3; drop++)
        {
            Busy(g, t);
            g.Sample(t.AddMinutes(1), QualityLevel.Max, 10, 10, true);
            g.Sample(t.AddMinutes(6.5), QualityLevel.Max, 10, 10, true);
            t = t.AddMinutes(7);
        }
        Assert.True(g.Sticky);
        Assert.Equal(QualityLevel.Light, g.Cap);
        g.Sample(t.AddMinutes(1), QualityLevel.Max, 10, 10, true);
        // Once sticky, even 19 calm minutes do not lift the cap; only Reset clears it.
        Assert.False(g.Sample(t.AddMinutes(20), QualityLevel.Max, 10, 10, true));
        g.Reset();
        Assert.Equal((QualityLevel.Max, false), (g.Cap, g.Sticky));
    }
}
