/*
 * Fetches a signed release manifest, checks its RSA signature and fields, then downloads and
 * hash-checks the installer it describes. Latest reads the feed through CopyBounded, capped at
 * 4096 bytes, and hands the text to Verify, which yields a DesktopRelease with version, size and
 * digest. Download streams the installer named by Name into a unique part file, capped at Size.
 * CheckFile compares length and SHA-256 against the manifest before and after the file is moved
 * into place. All requests share one HttpClient that follows no redirects.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
internal sealed class DesktopRelease
{
	// The release origin, from the ReleaseOrigin setting or else the HTTPS endpoint, and the
	// pinned release signing public key.
	internal static readonly string Origin = ConfigurationManager.AppSettings["ReleaseOrigin"] ?? "https://release.example/";
	internal const string Feed = "windows-x64-stable.txt";
	private const string PublicModulus = "DC8DA68A57019D4654D78623D184F28A7AF204B27A5D76F63B5C3C7F4130F57ECCB6CA1B2847DA46BF7D7CC2ACA2A48A202A07F3B0055F383771577AD73E660DED2C17322EA2020D83DFA4D29A26B58542BB09A17B0C7E50C77C355763D2D65C96B8DE4F8BF71C83A6FB67710FBAF15D27B565C9A097D29196BD27408B47A484DBD0D26F23FEF436DC368548F4F21BE83021BC1D8E0775EC4CE3E8B9D23B93D2CC80438FDCF7CB1BE37F43A0B60776E4F4EE75335C2F64047C3D1216C38AD46EAD4EFF20FD8782EF83E57986F2CD09D506032387D7237837C6D3D42052EDBDEBAEA4C25AFE34EF6D76025C2700806CEE680671ED3E5F5D5632CD144C17E8E8D5FC4F54F25B121AB6238248D820686B9FC852C820AC6BD5D0BFECE2108A77F2AC543BF662E888A214C94ECC111458AD77B8BDB8E3CBB0F76620D2F3A4C5FD8D0E5734D9C065B82D3AF03B076D857121996E0686BE13420726E3E0B68D0FB042941193012D62F327CEC78E950DB706A833783D430DF378CD95E67602511AF78D63";
	private const long Limit = 134217728L; // 128 MiB
	internal readonly Version Version;
	internal readonly long Size;
	internal readonly string Digest;
	internal string Name
	{
		get { return "ZalvaTro-" + Version + "-windows-x64.msi"; }
	}
	private DesktopRelease(Version version, long size, string digest)
	{
		Version = version;
		Size = size;
		Digest = digest;
	}
	internal static DesktopRelease Verify(string manifest)
	{
		string[] lines = manifest.Split('\n');
		// The text must end with a newline, giving six pieces: header, version, size, hex digest,
		// base64 signature and an empty tail.
		if (lines.Length != 6 || lines[5] != "" || lines[0] != "ZALVATRO-WINDOWS-X64-V1")
		{
			throw new InvalidDataException("Invalid release manifest.");
		}
		// The signature covers the first four lines plus one trailing newline, so the signature
		// line is excluded.
		string signed = string.Join("\n", lines, 0, 4) + "\n";
		byte[] modulus = new byte[PublicModulus.Length / 2];
		for (int i = 0; i < modulus.Length; i++)
		{
			modulus[i] = Convert.ToByte(PublicModulus.Substring(i * 2, 2), 16);
		}
		using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) // PROV_RSA_AES
		{
			rsa.PersistKeyInCsp = false;
			// The exponent bytes {1, 0, 1} are 65537.
			rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
			if (!rsa.VerifyData(Encoding.ASCII.GetBytes(signed), "SHA256", Convert.FromBase64String(lines[4])))
			{
				throw new CryptographicException("Invalid release signature.");
			}
		}
		Version version;
		long size;
		// Build >= 0 demands three components, Revision -1 forbids a fourth, and the ToString
		// round trip rejects forms like "1.02.3", which would parse as 1.2.3.
		if (!Version.TryParse(lines[1], out version) || version.Build < 0
			|| version.Revision != -1
			|| version.ToString() != lines[1]
			|| !long.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out size)
			|| size < 1 || size > Limit
			|| !Regex.IsMatch(lines[3], "\\A[0-9a-f]{64}\\z"))
		{
			throw new InvalidDataException("Invalid release metadata.");
		}
		return new DesktopRelease(version, size, lines[3]);
	}
	private static readonly HttpClient Client =
		new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
	/// <summary>
	/// Writes at most limit bytes of the body at Origin + name into output.
	/// </summary>
	private static async Task CopyBounded(string name, Stream output, long limit, CancellationToken token)
	{
		using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, Origin + name))
		using (HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
		{
			// A redirect is not followed and counts as a non-OK status. When the length header is
			// absent, the lifted comparison is false and only the byte count below enforces the
			// limit.
			if (response.StatusCode != HttpStatusCode.OK
				|| response.Content.Headers.ContentLength > limit)
			{
				throw new InvalidDataException("Unexpected update response.");
			}
			using (Stream input = await response.Content.ReadAsStreamAsync())
			{
				byte[] buffer = new byte[32768];
				long total = 0;
				int read;
				while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
				{
					total += read;
					// The check runs before the write, so output never receives more than limit
					// bytes.
					if (total > limit) { throw new InvalidDataException("Update size limit exceeded."); }
					await output.WriteAsync(buffer, 0, read, token);
				}
			}
		}
	}
	internal static async Task<DesktopRelease> Latest()
	{
		// The 15-second timeout covers both the headers and the body read.
		using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
		using (MemoryStream feed = new MemoryStream())
		{
			await CopyBounded(Feed, feed, 4096, cancel.Token);
			return Verify(Encoding.ASCII.GetString(feed.ToArray()));
		}
	}
	internal void CheckFile(string path)
	{
		using (FileStream stream = File.OpenRead(path))
		using (SHA256 hash = SHA256.Create())
		{
			if (stream.Length != Size
				|| BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != Digest)
			{
				throw new InvalidDataException("Installer integrity check failed.");
			}
		}
	}
	internal async Task<string> Download()
	{
		string directory = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"ZalvaTro",
			"Updates");
		Directory.CreateDirectory(directory);
		string final = Path.Combine(directory, Name);
		// A fresh GUID name with CreateNew keeps concurrent downloads from sharing a part file.
		string part = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part");
		try
		{
			using (CancellationTokenSource cancel = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
			using (FileStream stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			{
				// Passing Size as the limit fails any longer body. A shorter one is caught by
				// CheckFile.
				await CopyBounded(Name, stream, Size, cancel.Token);
			}
			CheckFile(part);
			if (File.Exists(final))
			{
				File.Replace(part, final, null);
			}
			else
			{
				try { File.Move(part, final); }
				catch (IOException) { if (!File.Exists(final)) { throw; } }
			}
			CheckFile(final);
			return final;
		}
		finally
		{
			// Removes the part file after any failure. After a successful Replace or Move it no
			// longer exists.
			if (File.Exists(part)) { File.Delete(part); }
		}
	}
}
