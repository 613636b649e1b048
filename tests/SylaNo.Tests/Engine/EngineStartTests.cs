/*
 * Drives the engine's static Program members through EngineBase reflection to check content
 * extraction, config.json creation and parsing, moving a fork's content aside, and the handling of
 * messages from the wallpaper page and the settings page. Each test reads paths such as CONTENT,
 * ConfigPath and BASE from Program, prepares files on disk, calls the method under test, then
 * reads the config back through ReadConfig. Tests that swap Program statics (selftestDir,
 * forkNote, newsItems, uiForm, uiWeb, uiReady) put them back afterwards, because every test in the
 * "engine" collection shares that static state.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace SylaNo.Tests.Engine;

/// <summary>
/// Старт движка (контент и config.json) и сообщения страниц: обоев (tileMetric) и окна настроек (set).
/// </summary>
[Collection("engine")]
public sealed class EngineStartTests
{
    /// <summary>
    /// Reading DataHome runs EngineBase's static constructor first, so XDG_DATA_HOME points at the
    /// temporary folder before any test reaches Program.
    /// </summary>
    static EngineStartTests() { _ = EngineBase.DataHome; }

    /// <summary>
    /// The cast throws if the Program member is null or is not a string.
    /// </summary>
    static string S(string name) => (string)EngineBase.Get(name)!;
    static JsonObject Cfg() => (JsonObject)EngineBase.Call("ReadConfig")!;

    [Fact]
    public void FirstStartCreatesConfigAndExtractsContent()
    {
        string content = S("CONTENT");
        // Starts with no config file and no extracted content, so both Ensure calls take their
        // first-start path.
        File.Delete(S("ConfigPath"));
        if (Directory.Exists(content)) Directory.Delete(content, true);

        EngineBase.Call("EnsureContent");
        EngineBase.Call("EnsureConfig");

        Assert.True(File.Exists(Path.Combine(content, "index.html")));
        Assert.True(File.Exists(Path.Combine(content, "_ui", "index.html")));
        var cfg = Cfg();
        // These are the defaults expected on first start: perfDefaults 155, click-through off and
        // GPU tile metric 0.
        Assert.Equal(155, (int)cfg["perfDefaults"]!);
        Assert.False((bool)cfg["clickThrough"]!);
        Assert.Equal(0, (int)cfg["tileMetricGpu"]!);

        // Другой штамп — архив распаковывается заново поверх испорченного файла.
        string index = Path.Combine(content, "index.html");
        string original = File.ReadAllText(index);
        File.WriteAllText(index, "испорчен");
        // Corrupts index.html and replaces the stamp file; the assert expects EnsureContent to
        // extract again and restore the text saved above.
        File.WriteAllText(Path.Combine(content, ".content-stamp"), "0000000000000000");
        EngineBase.Call("EnsureContent");
        Assert.Equal(original, File.ReadAllText(index));
    }

    [Fact]
    public void ForkContentIsMovedAsideBeforeOurContentIsLaidOut()
    {
        string content = S("CONTENT"), cwd = Environment.CurrentDirectory;
        string programFiles = Path.Combine(EngineBase.DataHome, "pf");       // ProgramFiles в Mono — "", путь от текущей папки
        Directory.CreateDirectory(Path.Combine(programFiles, "NetFix"));
        EngineBase.Call("EnsureContent");
        // This file exists only in the fork's settings UI. Finding it under _vetka27_rezerv
        // afterwards shows that the old content was moved aside, not deleted.
        File.WriteAllText(Path.Combine(content, "_ui", "detail.html"), "ветка 2.7");
        EngineBase.Set("selftestDir", programFiles);                         // без задачи автозапуска и реестра
        try
        {
            Environment.CurrentDirectory = programFiles;
            EngineBase.Call("PrepareContentAndConfig");
        }
        finally
        {
            // Restoring the working directory and selftestDir here keeps later tests from running
            // against the fork folder.
            Environment.CurrentDirectory = cwd;
            EngineBase.Set("selftestDir", null);
        }
        Assert.True(File.Exists(Path.Combine(content, "_ui", "index.html")));
        Assert.True(File.Exists(Path.Combine(content, "_vetka27_rezerv", "_ui", "detail.html")));
        // forkNote must name the detected fork folder; it is cleared afterwards so other tests
        // start without a note.
        Assert.Contains("NetFix", S("forkNote"));
        EngineBase.Set("forkNote", null);
    }

    [Fact]
    public void TileMetricFromWallpaperPageIsSaved()
    {
        Directory.CreateDirectory(S("BASE"));
        EngineBase.Call("EnsureConfig");
        // Calls the wallpaper page's message handler directly, with a null sender and a synthetic
        // message.
        void Send(string json) => EngineBase.Call("OnWebMessage", null, new CoreWebView2WebMessageReceivedEventArgs(json));

        Send("{\"k\":\"tileMetric\",\"id\":\"gpu\",\"v\":2}");
        Assert.Equal(2, (int)Cfg()["tileMetricGpu"]!);
        // Neither this out-of-range value nor the unknown tile below may change the config: gpu
        // stays 2 and no tileMetricRam key appears.
        Send("{\"k\":\"tileMetric\",\"id\":\"gpu\",\"v\":7}");      // вне 0..2 — не сохраняется
        Send("{\"k\":\"tileMetric\",\"id\":\"ram\",\"v\":1}");      // неизвестная плитка
        Assert.Equal(2, (int)Cfg()["tileMetricGpu"]!);
        Assert.Null(Cfg()["tileMetricRam"]);

        // Не прочитанный (здесь — испорченный) config.json не перезаписывается пустым объектом.
        string path = S("ConfigPath"), broken = "{ \"showTemp\": false, \"taskbarCustomPresets\": [";
        File.WriteAllText(path, broken);
        // After the cpu message the file text must still equal broken. The finally block deletes
        // it and recreates a default config, so later tests read valid JSON.
        try { Send("{\"k\":\"tileMetric\",\"id\":\"cpu\",\"v\":1}"); Assert.Equal(broken, File.ReadAllText(path)); }
        finally { File.Delete(path); EngineBase.Call("EnsureConfig"); }
    }

    [Fact]
    public void UrlInConfigSurvivesCommentStripping()
    {
        Directory.CreateDirectory(S("BASE"));
        File.WriteAllText(S("ConfigPath"), "{\n  \"updateUrl\": \"http://127.0.0.1:8000/update.json\",  // свой сервер\n"
            + "  \"note\": \"a \\\" // b\",\n  \"showTemp\": false // плитка\n}\n");

        Assert.Equal("http://127.0.0.1:8000/update.json", S("UPDATE_URL"));
        var cfg = Cfg();
        // The escaped quote must not end the string, so the // b after it stays part of the value.
        Assert.Equal("a \" // b", (string)cfg["note"]!);
        Assert.False((bool)cfg["showTemp"]!);
    }

    [Fact]
    public void NewsSeenFromSettingsPageIsSaved()
    {
        Directory.CreateDirectory(S("BASE"));
        EngineBase.Call("EnsureConfig");
        // Two news items, n1 and n2, with neither listed in newsSeen, so NewsUnseen starts at 2.
        EngineBase.Set("newsItems", new JsonArray(new JsonObject { ["id"] = "n1" }, new JsonObject { ["id"] = "n2" }));
        try
        {
            Assert.Equal(2, (int)EngineBase.Call("NewsUnseen")!);
            // The settings page's newsSeen action stores the id of each current item, after which
            // NewsUnseen reports 0.
            EngineBase.Call("OnUiMessage", null, new CoreWebView2WebMessageReceivedEventArgs("{\"k\":\"act\",\"name\":\"newsSeen\"}"));
            Assert.Equal(new[] { "n1", "n2" }, ((JsonArray)Cfg()["newsSeen"]!).Select(x => (string)x!));
            Assert.Equal(0, (int)EngineBase.Call("NewsUnseen")!);
        }
        finally { EngineBase.Set("newsItems", new JsonArray()); }
    }

    [Fact]
    public async Task SettingsPatchPassesUiKeysAndAsksForRestart()
    {
        Directory.CreateDirectory(S("BASE"));
        EngineBase.Call("EnsureConfig");
        var f = new Form();
        _ = f.Handle;
        var w = new WebView2();
        // The output of each message's reply is checked through standard error, which Send
        // redirects to a separate writer for each message.
        await w.EnsureCoreWebView2Async(null);
        var err = Console.Error;
        var first = new StringWriter();
        var second = new StringWriter();
        try
        {
            // Makes the engine treat the settings window as open and loaded, so OnUiMessage can
            // answer through uiWeb.
            EngineBase.Set("uiForm", f);
            EngineBase.Set("uiWeb", w);
            EngineBase.Set("uiReady", true);
            void Send(string json, StringWriter to)
            {
                Console.SetError(to);
                EngineBase.Call("OnUiMessage", null, new CoreWebView2WebMessageReceivedEventArgs(json));
                // Pumps the message loop for about 200 ms (20 × 10 ms), so work the engine queues
                // on the UI thread runs while stderr still goes to this message's writer.
                for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); }
                Console.SetError(err);
            }
            // clickThrough is expected to need a restart. update is not one of the UiKeys and must
            // be dropped.
            Send("{\"k\":\"set\",\"patch\":{\"clickThrough\":true,\"showTemp\":false,\"update\":\"x\"}}", first);
            Send("{\"k\":\"set\",\"patch\":{\"showTemp\":true}}", second);
        }
        finally
        {
            // Restores stderr and clears the UI statics even if a message handler throws.
            Console.SetError(err);
            EngineBase.Set("uiReady", false);
            EngineBase.Set("uiForm", null);
            EngineBase.Set("uiWeb", null);
            w.Dispose();
            f.Dispose();
        }
        var cfg = Cfg();
        Assert.True((bool)cfg["clickThrough"]!);
        Assert.True((bool)cfg["showTemp"]!);
        Assert.Null(cfg["update"]);                                 // ключ не из UiKeys — отклонён
        Assert.Contains("btcui.needRestart()", first.ToString());   // клик по обоям — после перезапуска
        Assert.DoesNotContain("btcui.needRestart()", second.ToString());
    }
}
