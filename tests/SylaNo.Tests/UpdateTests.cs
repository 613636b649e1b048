/*
 * Covers the decisions that guard updates and news. These are auto-update back-off, version
 * comparison, manifest hash presence, SHA-256 comparison, zip entry paths, detached signatures
 * checked against pinned certificates, news filtering, fork detection with update-state reset, and
 * re-extraction stamps. Each helper is static and receives the clock, certificates or config as
 * arguments. So the tests pin the time to Now and use a self-signed certificate with a signature
 * made over the News bytes.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using SylaNo.Core;
using Xunit;

namespace SylaNo.Tests;

// Обновления и новости: бэк-офф, применённая версия, хеши, пути архива, подписи, ветка форка, штамп контента.
public class UpdateTests
{
    /// <summary>
    /// Fixed UTC instant that every back-off case is measured from.
    /// </summary>
    static readonly DateTimeOffset Now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A skip requires the same version, with a suffix such as -beta ignored, a failed result, and
    /// an attempt within the 24-hour window. Attempts 2 h and 23 h ago skip, but 25 h ago does not.
    /// An ok result or another version never skips. An attempt 5 h in the future still skips.
    /// </summary>
    [Theory]
    [InlineData("1.6.1", "failed", -2, true)]
    [InlineData("1.6.1-beta", "failed", -23, true)]
    [InlineData("1.6.1", "failed", -25, false)]
    [InlineData("1.6.1", "ok", -2, false)]
    [InlineData("1.6.0", "failed", -2, false)]
    [InlineData("1.6.1", "failed", 5, true)]
    public void AutoUpdateBacksOffAfterFailureOfSameVersion(string lastVersion, string result, int hoursAgo, bool skip)
    {
        var s = UpdatePolicy.ShouldSkipAutoUpdate("1.6.1", lastVersion, result, Now.AddHours(hoursAgo), Now, TimeSpan.FromHours(24), out var why);
        Assert.Equal(skip, s);
        // why is non-empty exactly when the update is skipped.
        Assert.Equal(skip, why != "");
    }

    [Fact]
    public void AppliedVersion()
    {
        Assert.True(UpdatePolicy.VersionApplied("1.6.1", "1.6.1.0"));
        Assert.False(UpdatePolicy.VersionApplied("1.6.1", "1.6.0"));
        Assert.True(UpdatePolicy.IsNewer("1.10.0", "1.9.9"));
        Assert.Equal(new Version(1, 13, 3), UpdatePolicy.ParseVersion("1.13.3-alpha"));
    }

    [Fact]
    public void ManifestMustCarryHashForEveryUrl()
    {
        // An empty URL needs no hash. A URL with a 64-character hex hash passes and leaves why
        // untouched. A three-character hash fails and why names the missing hash key.
        var h = new string('a', 64);
        string? why = null;
        Assert.True(UpdateIntegrity.ManifestHasHash(new JsonObject { ["exeUrl"] = "" }, "exeUrl", "exeSha256", ref why));
        Assert.True(UpdateIntegrity.ManifestHasHash(new JsonObject { ["exeUrl"] = "https://x/a.exe", ["exeSha256"] = h }, "exeUrl", "exeSha256", ref why));
        Assert.Null(why);
        Assert.False(UpdateIntegrity.ManifestHasHash(new JsonObject { ["exeUrl"] = "https://x/a.exe", ["exeSha256"] = "abc" }, "exeUrl", "exeSha256", ref why));
        Assert.Contains("exeSha256", why);
    }

    [Fact]
    public void DownloadedBytesAreComparedWithManifestHash()
    {
        var data = Encoding.ASCII.GetBytes("abc");
        // Expected digest of the ASCII bytes "abc"; the byte-array and stream overloads must both
        // produce it.
        const string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        Assert.Equal(sha, UpdateIntegrity.Sha256Hex(data));
        Assert.Equal(sha, UpdateIntegrity.Sha256Hex(new MemoryStream(data)));
        // Matches ignores case, yet two empty strings never match. A one-byte change in the input
        // gives a different digest.
        Assert.True(UpdateIntegrity.Matches(sha.ToUpperInvariant(), sha));
        Assert.False(UpdateIntegrity.Matches("", ""));
        Assert.False(UpdateIntegrity.Matches(sha, UpdateIntegrity.Sha256Hex(Encoding.ASCII.GetBytes("abd"))));
    }

    /// <summary>
    /// Relative entries, including a bare folder with a trailing slash, pass. Climbing with ".."
    /// under either separator, rooted paths, drive-letter paths and the empty name are refused.
    /// </summary>
    [Theory]
    [InlineData("velvero-neon/index.html", true)]
    [InlineData("_ui/", true)]
    [InlineData("../evil.exe", false)]
    [InlineData("a/../../b", false)]
    [InlineData("a\\..\\..\\b", false)]
    [InlineData("/etc/x", false)]
    [InlineData("C:/Windows/x", false)]
    [InlineData("", false)]
    public void UnsafeZipEntriesAreRefused(string entry, bool ok) => Assert.Equal(ok, UpdateIntegrity.IsSafeZipEntry(entry));

    // Самоподписанный сертификат (не BRITEREX) и подпись им news.json.
    static readonly X509Certificate2 TestCert = new X509Certificate2(Convert.FromBase64String(
        "MIICCjCCAXOgAwIBAgIUVyYuIRfUl1BfbflGSo3clKS7bjswDQYJKoZIhvcNAQELBQAwFjEUMBIGA1UEAwwLU3lsYU5vIHRlc3QwIBcNMjYxMjE0MDk0MDE5WhgPMjEyNjExMjAwOTQwMTlaMBYxFDASBgNVBAMMC1N5bGFObyB0ZXN0MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQC4MjcTJEAR9R6zN4MLl9fc3U81ia+g99jiFvQWxn9u5oC2YTXaIBRn5RZXR/WxtL8XpFzViTFDfGeKRyP6qyoKT6Gu4B0CA0gEf6ldbMa6KPfW95oUCAkp06+Nz7ljp3xbxijqQWWs3aFEr8ZFnEXGhj6uK1VV17Q5KT79iyIHMQIDAQABo1MwUTAdBgNVHQ4EFgQUDWGI8AtyUyJSmOoMj3j+T8bTjkQwHwYDVR0jBBgwFoAUDWGI8AtyUyJSmOoMj3j+T8bTjkQwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQAjRdizhj+KKrJBK9Ydl4mT4JZmlXTMIu9vd78yFbNXNo/ixnUPMucYwOegzUvVX9iT/yhaAwPTg6Nsjy9Qvl+D/jfblTruSncrzNxePX4im+4bNkIGES/tMMonwyBGWRvvJ0O6Zk93PHYloogxJwIoJtbrhjgqid2Zc1RRwOfGYg=="));
    /// <summary>
    /// NewsSig is a signature over exactly these bytes, so any change to them invalidates it.
    /// </summary>
    static readonly byte[] News = Encoding.UTF8.GetBytes("{\"items\":[{\"id\":\"n1\",\"title\":\"Акция\",\"url\":\"https://wallnews.example/a\"}]}");
    static readonly byte[] NewsSig = Convert.FromBase64String(
        "AtjujECtHeILTLzsF1eooqGAkvGUynrCQK1IgZtzn6Z1aJax49p81Le9W3TtCwqDdWuKyV3j88LV9alV+VjUzPbrN0Ef5xtaumNpTX2O5g52G1z0b526TRWM0wmwfibLotenvxzxiRCJZLgnPg1BJ61FEmEHAsNvHbIGVe+PLcM=");

    [Fact]
    public void CodeSignPinRefusesWithoutPinnedCertificates()
    {
        // VerifyDetached refuses without pinned certificates. With only the first certificate
        // supplied, why reports a foreign certificate. An empty signature fails even with both
        // supplied.
        Assert.False(CodeSignPin.VerifyDetached(News, NewsSig, null, null, out var why));
        Assert.False(CodeSignPin.VerifyDetached(News, NewsSig, TestCert, null, out why));
        Assert.Contains("чужим сертификатом", why);
        Assert.False(CodeSignPin.VerifyDetached(News, new byte[0], TestCert, TestCert, out why));
        // SameThumbprint accepts hex split into spaced groups when comparing against the pinned
        // root.
        Assert.True(CodeSignPin.SameThumbprint("fc07 b5f8 b44f 5df3 97ef e756 641d 0e7f 5bb9 1919", CodeSignPin.RootThumbprint));
    }

    [Fact]
    public void SignedNewsNeedPinnedThumbprintAndIntactBytes()
    {
        // Verification passes when the pinned thumbprint belongs to the signing certificate, even
        // lower-cased. It fails against the production leaf pin.
        Assert.True(SignedNews.Verify(News, NewsSig, TestCert, TestCert.Thumbprint.ToLowerInvariant()));
        Assert.False(SignedNews.Verify(News, NewsSig, TestCert, CodeSignPin.LeafThumbprint));
        var tampered = (byte[])News.Clone();
        // Flipping one bit near the end of the JSON is enough to fail verification.
        tampered[tampered.Length - 3] ^= 1;
        Assert.False(SignedNews.Verify(tampered, NewsSig, TestCert, TestCert.Thumbprint));
    }

    [Fact]
    public void NewsItemsKeepOnlyAllowedLinksAndUnexpired()
    {
        var json = Encoding.UTF8.GetBytes(@"{""items"":[
            {""id"":""a"",""title"":""A"",""url"":""https://shop.wallnews.example/x""},
            {""id"":""b"",""title"":""B"",""url"":""http://wallnews.example/x""},
            {""id"":""c"",""title"":""C"",""url"":""https://evil.wallnews.example/x""},
            {""id"":""d"",""title"":""D"",""expires"":""2025-02-28""},
            {""id"":""e"",""title"":""E"",""expires"":""2025-03-01""},
            {""id"":"""",""title"":""F""}]}");
        // Items keeps e, which expires on this same day even at 23:00. It drops d, which expired
        // the day before, and the item with an empty id.
        var items = SignedNews.Items(json, new DateTime(2025, 3, 1, 23, 0, 0));
        Assert.Equal(new[] { "a", "b", "c", "e" }, items.Select(i => (string)i!["id"]!));
        // Only the first link survives. The plain-http link and the other subdomain are blanked
        // while their items stay, and items without a url get an empty one.
        Assert.Equal(new[] { "https://shop.wallnews.example/x", "", "", "" }, items.Select(i => (string)i!["url"]!));
    }

    [Fact]
    public void ForkIsDetectedAndItsUpdateStateReset()
    {
        // The config already records 2.7.1 applied, a version above the running 1.6.0, and that
        // alone marks a fork.
        var cfg = JsonNode.Parse(@"{""update"":{""last_applied_version"":""2.7.1"",""pending"":{""target"":""2.7.2""},
            ""last_attempt"":{""version"":""1.6.0"",""result"":""failed""}}}")!.AsObject();
        Assert.True(ForkBranch.Detect("1.6.0", cfg, new string[0]));
        // A _core file named photogl.js also marks a fork, whereas an ordinary theme file does
        // not.
        Assert.True(ForkBranch.Detect("1.6.0", new JsonObject(), new[] { "_core\\photogl.js" }));
        Assert.False(ForkBranch.Detect("1.6.0", new JsonObject(), new[] { "velvero-neon/index.html" }));
        // The reset removes last_applied_version and pending but keeps last_attempt. Calling it
        // again finds nothing to remove and returns false.
        Assert.True(ForkBranch.ResetUpdateState(cfg));
        Assert.Equal("{\"last_attempt\":{\"version\":\"1.6.0\",\"result\":\"failed\"}}", cfg["update"]!.ToJsonString());
        Assert.False(ForkBranch.ResetUpdateState(cfg));
        // The map is keyed by neon yet still resolves the id velvero-neon.
        Assert.Equal("t2", ForkBranch.MapWallpaper("velvero-neon", new Dictionary<string, string> { ["neon"] = "t2" }));
    }

    /// <summary>
    /// Without an index, content is always re-extracted. A stored stamp differing only by case and
    /// a trailing newline counts as equal. A different or missing stamp forces a refresh. An empty
    /// embedded stamp never does.
    /// </summary>
    [Theory]
    [InlineData(false, "AB12", "AB12", true)]
    [InlineData(true, "ab12\n", "AB12", false)]
    [InlineData(true, "AB11", "AB12", true)]
    [InlineData(true, null, "AB12", true)]
    [InlineData(true, "AB11", "", false)]
    public void ContentIsReextractedWhenStampChanges(bool index, string? stored, string embedded, bool refresh)
        => Assert.Equal(refresh, ContentStamp.NeedsRefresh(index, stored, embedded));
}
