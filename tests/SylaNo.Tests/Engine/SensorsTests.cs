/*
 * Checks the values the engine sends to the wallpaper page: the effective quality level, and the
 * screens and state objects. The quality test writes config through ReadConfig and WriteConfig,
 * then combines it with the ecoMode flag and the shared qualityGovernor, resetting both in
 * finally. The page test swaps the web, form and monitor statics and captures standard error while
 * PushScreens and PushState run. It then parses the JSON argument of each script call from the
 * captured lines.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests.Engine;

/// <summary>
/// Мониторы и состояние, которые уходят странице обоев, и итоговый уровень качества
/// (экономия на батарее, отчёт страницы о медленных кадрах).
/// </summary>
[Collection("engine")]
public sealed class SensorsTests
{
    static SensorsTests() { _ = EngineBase.DataHome; }

    /// <summary>
    /// Creates the config folder first so WriteConfig can save. The callback edits the config as
    /// read from disk.
    /// </summary>
    static void SetCfg(Action<JsonObject> m)
    {
        Directory.CreateDirectory(Path.GetDirectoryName((string)EngineBase.Get("ConfigPath")!)!);
        var c = (JsonObject)EngineBase.Call("ReadConfig")!; m(c); EngineBase.Call("WriteConfig", c);
    }

    /// <summary>
    /// Wrapping null in an array makes Call pass a single null argument to EffectiveQuality,
    /// instead of a null args array.
    /// </summary>
    static QualityLevel Effective() => (QualityLevel)EngineBase.Call("EffectiveQuality", new object?[] { null })!;

    [Fact]
    public void EcoOnBatteryAndSlowFramesLowerEffectiveQuality()
    {
        // The config asks for max quality with the Eco battery policy, so the result depends only
        // on ecoMode and the governor.
        SetCfg(c => { c["quality"] = "max"; c["batteryMode"] = PowerPolicy.Eco; });
        var gov = (QualityGovernor)EngineBase.Get("qualityGovernor")!;
        // The governor is shared static state; Reset clears any cap left by earlier samples.
        gov.Reset();
        try
        {
            Assert.Equal(QualityLevel.Max, Effective());
            // With ecoMode set under the Eco policy, the effective level becomes Off.
            EngineBase.Set("ecoMode", true);
            Assert.Equal(QualityLevel.Off, Effective());
            EngineBase.Set("ecoMode", false);

            EngineBase.Call("QualityRecompute", "тест");
            // A slow-frames report of 12 fps lowers the Max request to Light.
            EngineBase.Call("QualitySlowReport", new JsonObject { ["k"] = "slow", ["fps"] = 12 });
            Assert.Equal(QualityLevel.Light, Effective());
            // Странице уходит итоговый уровень, а не режим из конфига.
            var page = new JsonObject { ["quality"] = "max" };
            // Rewrites the page's copy of the config: quality becomes light and perfMode becomes
            // 1.
            EngineBase.Call("ApplyQualityToConfig", page);
            Assert.Equal("light", (string?)page["quality"]);
            Assert.Equal(1, (int)page["perfMode"]!);
        }
        finally { EngineBase.Set("ecoMode", false); gov.Reset(); EngineBase.Set("lastQualityKey", ""); }
    }

    /// <summary>
    /// Takes the single line that contains call, for example velveroScreens(, and parses the text
    /// up to the last ) as JSON. Single throws if the call is missing or appears twice.
    /// </summary>
    static JsonObject Arg(string[] lines, string call)
    {
        var l = lines.Single(x => x.Contains(call));
        int s = l.IndexOf(call) + call.Length;
        return (JsonObject)JsonNode.Parse(l.Substring(s, l.LastIndexOf(')') - s))!;
    }

    [Fact]
    public async Task ScreensAndStateReachPage()
    {
        // With mainScreen set to auto, the page is told to use the Windows primary monitor as
        // main.
        SetCfg(c => c["mainScreen"] = "auto");
        var web = new WebView2();
        await web.EnsureCoreWebView2Async(null);
        // Saves the current statics so finally can put them back.
        var oldWeb = EngineBase.Get("web");
        var oldForm = EngineBase.Get("form");
        var oldMonitors = EngineBase.Get("monitors");
        var err = Console.Error;
        var sw = new StringWriter();
        try
        {
            EngineBase.Set("form", null);
            EngineBase.Set("web", web);
            // Monitor 0 is a 1280×1024 secondary at x 1920, and monitor 1 is the 1920×1080 primary
            // at 0. Monitor 1 is paused and the session is locked.
            EngineBase.Set("monitors", new List<MonitorRect> { new(1920, 0, 1280, 1024, false), new(0, 0, 1920, 1080, true) });
            EngineBase.Set("pausedMonitors", new List<int> { 1 });
            EngineBase.Set("sessionLocked", true);
            Console.SetError(sw);
            EngineBase.Call("PushScreens");
            EngineBase.Call("PushState");
        }
        finally
        {
            Console.SetError(err);
            EngineBase.Set("web", oldWeb);
            EngineBase.Set("form", oldForm);
            EngineBase.Set("monitors", oldMonitors);
            EngineBase.Set("pausedMonitors", new List<int>());
            EngineBase.Set("sessionLocked", false);
            web.Dispose();
        }
        var lines = sw.ToString().Split('\n');

        var screens = Arg(lines, "velveroScreens(");
        var vs = SystemInformation.VirtualScreen;
        // main is 1 because the primary monitor is second in the list.
        Assert.Equal(1, (int)screens["main"]!);                  // «авто» — основной монитор Windows
        var m = screens["monitors"]!.AsArray();
        Assert.Equal(2, m.Count);
        // x is sent relative to the virtual screen's left edge; if vs.X is 0, it stays 1920.
        Assert.Equal(1920 - vs.X, (int)m[0]!["x"]!);
        Assert.Equal(1280, (int)m[0]!["w"]!);
        Assert.False((bool)m[0]!["primary"]!);
        Assert.True((bool)m[1]!["primary"]!);

        var state = Arg(lines, "velveroState(");
        Assert.Equal("[1]", state["paused"]!.ToJsonString());
        Assert.True((bool)state["locked"]!);
        // pauseAll stays false even though one monitor is paused and the session is locked.
        Assert.False((bool)state["pauseAll"]!);
    }
}
