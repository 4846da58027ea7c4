/*
 * Dateiserver answers HTTP requests on a loopback port from a fixed map of file names to bytes,
 * and returns 404 for anything else, so Aktualisierung is tested without outside hosts. The tests
 * check that a newer version is found and downloaded and that a mismatched checksum stops the
 * download. They also check how version strings and version files are judged.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RoterFaden.Aktualisieren;

namespace RoterFaden.Tests;

/// <summary>Serves fixed files on 127.0.0.1 for the duration of a test.</summary>
public sealed class Dateiserver : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Adresse { get; }

    public Dateiserver(Dictionary<string, byte[]> dateien)
    {
        // Binding to port 0 lets the system pick a free port. The TcpListener is stopped at once,
        // so only its number is reused for the HttpListener prefix.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        Adresse = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/";
        frei.Stop();
        _listener.Prefixes.Add(Adresse);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext k;
                // Close makes GetContextAsync throw, which ends this loop.
                try { k = await _listener.GetContextAsync(); } catch { return; }
                // The request path without its leading slash is the key, so /setup.exe looks up
                // setup.exe.
                var inhalt = dateien.GetValueOrDefault(k.Request.Url!.AbsolutePath.TrimStart('/'));
                k.Response.StatusCode = inhalt is null ? 404 : 200;
                if (inhalt is not null) await k.Response.OutputStream.WriteAsync(inhalt);
                k.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

public class AktualisierungTests
{
    private static readonly byte[] Setup = Encoding.ASCII.GetBytes("setup-daten");

    [Fact]
    public async Task Neuere_Fassung_finden_laden_und_pruefen()
    {
        // The version file carries the SHA-256 of the setup bytes as lowercase hex.
        var summe = Convert.ToHexString(SHA256.HashData(Setup)).ToLowerInvariant();
        using var server = new Dateiserver(new()
        {
            ["version.json"] = Encoding.UTF8.GetBytes(
                $$"""{"version":"1.4.0","url":"https://example.org/neu","setup":"https://example.org/setup.exe","sha256":"{{summe}}"}"""),
            ["setup.exe"] = Setup,
        });

        var neu = await Aktualisierung.PruefenAsync(server.Adresse + "version.json", "https://example.org/", "1.3.9");
        Assert.Equal("1.4.0", neu!.Version);
        Assert.Equal("https://example.org/neu", neu.Seite);
        Assert.True(neu.SelbstAktualisierbar);
        // An equal version and a missing version file (404) both give null.
        Assert.Null(await Aktualisierung.PruefenAsync(server.Adresse + "version.json", "https://example.org/", "1.4.0"));
        Assert.Null(await Aktualisierung.PruefenAsync(server.Adresse + "fehlt.json", "https://example.org/", "1.0"));

        // The setup link is pointed at the local server, so the download is served from Setup.
        var geladen = await Aktualisierung.HolenAsync(neu with { Setup = server.Adresse + "setup.exe" });
        Assert.Equal(Setup, File.ReadAllBytes(geladen));
        File.Delete(geladen);

        // Once the checksum is replaced, HolenAsync must throw, and the test expects no
        // setup-1.4.1.exe to be left in the temp folder.
        var falsch = neu with { Setup = server.Adresse + "setup.exe", Version = "1.4.1", Pruefsumme = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => Aktualisierung.HolenAsync(falsch));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "setup-1.4.1.exe")));
    }

    [Fact]
    public void Versionsdatei_und_Vergleich()
    {
        // 1.10.0 counts as newer than 1.2.0, so the parts are compared as numbers, not as text. An
        // offer with a suffix, or one that cannot be parsed, does not count as newer.
        Assert.True(Aktualisierung.IstNeuer("1.2.0", "1.10.0"));
        Assert.False(Aktualisierung.IstNeuer("1.2.0", "1.2.0-rc1"));
        Assert.False(Aktualisierung.IstNeuer("1.2.0", "kaputt"));
        // Given an http setup link and a two-character checksum, the result keeps the supplied
        // page as Seite and is not self-updatable.
        var ohneSetup = Aktualisierung.Auswerten("""{"version":"2.0","setup":"http://unsicher/setup.exe","sha256":"ab"}""", "https://seite/");
        Assert.Equal("https://seite/", ohneSetup!.Seite);
        Assert.False(ohneSetup.SelbstAktualisierbar);
        Assert.Null(Aktualisierung.Auswerten("kein json", "https://seite/"));
        Assert.Throws<FileNotFoundException>(() => Aktualisierung.Einspielen(Path.Combine(Path.GetTempPath(), "gibt-es-nicht.exe")));
    }
}
