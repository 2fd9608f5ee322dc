/*
 * Tests DesktopRelease's manifest checks, feed fetching and installer download against a local
 * HttpListener bound to DesktopRelease.Origin. Manifest builds a five-line text (header, version,
 * size, digest, base64 signature) whose signature is random bytes. Serving answers a single
 * request while the call under test runs. The download test builds releases through the non-public
 * (Version, long, string) constructor, found by reflection.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class DesktopReleaseTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a hex SHA-256 digest, so the manifest has the
    /// expected shape.
    /// </summary>
    private static readonly string Digest = new string('0', 64);

    private static string Manifest(string header)
    {
        var signature = new byte[512];
        // Seed 1 yields the same 512 bytes on every run; they are random, not a real signature.
        new Random(1).NextBytes(signature);
        return header + "\n1.2.3\n10\n" + Digest + "\n" + Convert.ToBase64String(signature) + "\n";
    }

    /// <summary>Serves one request at ReleaseOrigin, the test's loopback port, while call runs.</summary>
    private static async Task<T> Serving<T>(string name, HttpStatusCode status, byte[] body, Func<Task<T>> call)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(DesktopRelease.Origin);
        listener.Start();
        try
        {
            // The reply is not awaited; it writes body only when the path is "/" + name, so any
            // other path gets the status with an empty body, and KeepAlive false closes the
            // connection after that one reply.
            _ = listener.GetContextAsync().ContinueWith(task =>
            {
                var response = task.Result.Response;
                response.StatusCode = (int)status;
                response.KeepAlive = false;
                if (task.Result.Request.Url.AbsolutePath == "/" + name)
                    response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            });
            return await call();
        }
        finally
        {
            // Runs even when call throws, so the next Serving can bind the same prefix.
            listener.Stop();
        }
    }

    [Fact]
    public void VerifyRejectsMalformedAndUnsignedManifests()
    {
        var manifest = Manifest("ZALVATRO-WINDOWS-X64-V1");
        // A missing header line, a trailing carriage return and a Linux header are format errors;
        // only the intact manifest reaches the signature check.
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Verify(manifest.Substring(manifest.IndexOf('\n') + 1)));
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Verify(manifest + "\r"));
        Assert.Throws<InvalidDataException>(() => DesktopRelease.Verify(Manifest("ZALVATRO-LINUX-X64-V1")));
        var e = Assert.Throws<CryptographicException>(() => DesktopRelease.Verify(manifest));
        Assert.Equal("Invalid release signature.", e.Message);
    }

    [Fact]
    public async Task LatestRefusesUnsignedMissingAndOversizedFeeds()
    {
        var feed = Encoding.ASCII.GetBytes(Manifest("ZALVATRO-WINDOWS-X64-V1"));
        // An unsigned but well-formed feed fails the signature, while a 404 reply and a 4097-byte
        // body fail as invalid data.
        await Assert.ThrowsAsync<CryptographicException>(() =>
            Serving(DesktopRelease.Feed, HttpStatusCode.OK, feed, DesktopRelease.Latest));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Serving(DesktopRelease.Feed, HttpStatusCode.NotFound, feed, DesktopRelease.Latest));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Serving(DesktopRelease.Feed, HttpStatusCode.OK, new byte[4097], DesktopRelease.Latest));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAnInstallerThatMatchesItsRelease()
    {
        var installer = Encoding.ASCII.GetBytes("installer");
        // Lowercase hex without dashes, e.g. bytes 0xAB, 0x01 become "ab01".
        var digest = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
        var create = typeof(DesktopRelease).GetConstructor(
            BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(Version), typeof(long), typeof(string) }, null);
        var release = (DesktopRelease)create.Invoke(new object[] { new Version(1, 2, 3), installer.Length, digest });
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalvaTro", "Updates");
        // The installer is served at "/" + Name, so Download has to request the release's own
        // Name.
        var path = await Serving(release.Name, HttpStatusCode.OK, installer, release.Download);
        try
        {
            Assert.Equal(Path.Combine(folder, "ZalvaTro-1.2.3-windows-x64.msi"), path);
            Assert.Equal(installer, File.ReadAllBytes(path));
        }
        finally
        {
            File.Delete(path);
        }

        var wrong = (DesktopRelease)create.Invoke(new object[] { new Version(1, 2, 4), installer.Length, Digest });
        // A digest mismatch throws and leaves neither a .part file nor the named installer behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => Serving(wrong.Name, HttpStatusCode.OK, installer, wrong.Download));
        Assert.Empty(Directory.GetFiles(folder, "*.part"));
        Assert.False(File.Exists(Path.Combine(folder, wrong.Name)));
    }
}
