/*
 * Tests the update chain against an in-memory HttpMessageHandler: parsing the manifest, the
 * version check, the verified download and the PowerShell command the installer builds. A default
 * Manifest describes package exactly, with its length and SHA-256, so each test changes only the
 * field it means to break.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IxriVia.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// (byte)i wraps, so the 4096 bytes run 0 to 255 sixteen times.
    /// </summary>
    static readonly byte[] package = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Lowercase hex without dashes, 64 characters, as the manifest carries it.
    /// </summary>
    static readonly string sha = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant();

    static string Manifest(string version = "1.1.0", string url = "/downloads/IxriVia-Setup.exe", string platform = "windows-x64", string? hash = null, long bytes = 4096) =>
        $$"""{"version":"{{version}}","url":"{{url}}","platform":"{{platform}}","sha256":"{{hash ?? sha}}","bytes":{{bytes}},"signed":false}""";

    // Answers every request with the body that the test gives.
    sealed class Server(Func<HttpRequestMessage, byte[]> body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request's cancellation and always answers 200.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body(request)) });
    }

    sealed class Percentages : List<int>, IProgress<int> { public void Report(int value) => Add(value); }

    /// <summary>
    /// Compared before and after a test to show that failed downloads leave no update folder
    /// behind.
    /// </summary>
    static string[] UpdateFolders() => Directory.GetDirectories(Path.GetTempPath(), "IxriVia-Update-*");

    [Fact]
    public void ParseTakesAGoodManifestAndRejectsEachKindOfBadOne()
    {
        Assert.Equal(new DesktopRelease(new Version(1, 1, 0), sha, 4096, false), DesktopRelease.Parse(Manifest()));
        // Each bad manifest varies one field: a two- or four-part version, another host, another
        // platform, a short hash, a non-hex hash, or a byte count of 1023 or 95,000,001.
        foreach (var bad in new[] { Manifest(version: "1.1"), Manifest(version: "1.1.0.0"), Manifest(url: "https://elsewhere.example/x.exe"),
            Manifest(platform: "linux-x64"), Manifest(hash: "12ab"), Manifest(hash: new string('g', 64)), Manifest(bytes: 1023), Manifest(bytes: 95_000_001) })
            Assert.Throws<InvalidDataException>(() => DesktopRelease.Parse(bad));
    }

    [Fact]
    public async Task CheckReturnsOnlyANewerReleaseAndRefusesAnOversizedManifest()
    {
        string? asked = null;
        using var client = new DesktopUpdateClient(new Server(request => { asked = request.RequestUri!.AbsoluteUri; return Encoding.UTF8.GetBytes(Manifest()); }));
        Assert.Equal(new Version(1, 1, 0), (await client.CheckAsync(new Version(1, 0, 0, 0), CancellationToken.None))!.Version);
        Assert.StartsWith(DesktopUpdateClient.ManifestUrl + "?check=", asked);
        Assert.Null(await client.CheckAsync(new Version(1, 1, 0, 0), CancellationToken.None));
        // A manifest body of 16,385 bytes is refused with InvalidDataException.
        using var oversized = new DesktopUpdateClient(new Server(_ => new byte[16_385]));
        await Assert.ThrowsAsync<InvalidDataException>(() => oversized.CheckAsync(new Version(1, 0, 0), CancellationToken.None));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAVerifiedPackage()
    {
        var before = UpdateFolders();
        using var client = new DesktopUpdateClient(new Server(_ => package));
        var progress = new Percentages();
        var path = await client.DownloadAsync(DesktopRelease.Parse(Manifest()), progress, CancellationToken.None);
        Assert.Equal(package, File.ReadAllBytes(path));
        Assert.Equal(100, progress.Last());
        // The test removes the folder the successful download made, so the before and after lists
        // can match.
        Directory.Delete(Path.GetDirectoryName(path)!, true);
        // Half the bytes fail the size check; reversed bytes have the right length and fail only
        // the hash check. Each gives its own Turkish message.
        using var shorter = new DesktopUpdateClient(new Server(_ => package.Take(2048).ToArray()));
        var size = await Assert.ThrowsAsync<InvalidDataException>(() => shorter.DownloadAsync(DesktopRelease.Parse(Manifest()), null, CancellationToken.None));
        Assert.Equal("Paket boyutu eşleşmiyor.", size.Message);
        using var altered = new DesktopUpdateClient(new Server(_ => package.Reverse().ToArray()));
        var hash = await Assert.ThrowsAsync<InvalidDataException>(() => altered.DownloadAsync(DesktopRelease.Parse(Manifest()), null, CancellationToken.None));
        Assert.Equal("İndirilen paket doğrulanamadı. Mevcut sürümünüz korunuyor.", hash.Message);
        Assert.Equal(before, UpdateFolders());
    }

    [Fact]
    public void InstallerCommandCarriesPathsProcessAndPackageChecks()
    {
        // The paths are checked as Base64 of their UTF-8 bytes.
        string Encoded(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        var release = new DesktopRelease(new Version(1, 1, 0), sha, 4096, true);
        var script = UpdateInstaller.BuildCommand(@"C:\Temp\Update 1\IxriVia-Setup.exe", @"C:\Program Files\IxriVia\IxriVia.exe", 4242, release);
        Assert.Contains(Encoded(@"C:\Temp\Update 1\IxriVia-Setup.exe"), script);
        Assert.Contains(Encoded(@"C:\Program Files\IxriVia\IxriVia.exe"), script);
        Assert.Contains("Get-Process -Id 4242 ", script);
        Assert.Contains("$file.Length -ne 4096 ", script);
        Assert.Contains("-ne '" + sha + "'", script);
        // A signed release makes the signature check's condition start with $true.
        Assert.Contains("if ($true -and (Get-AuthenticodeSignature", script);
    }
}
