/*
 * Uses an empty temporary folder so that no license is present. It then checks the free limit, and
 * checks that Uebernehmen reports each kind of rejected file and copies none of them.
 */
using System.Text.Json;
using Licensing;
using RoterFaden.Lizenzierung;

namespace RoterFaden.Tests;

public class LizenzTests
{
    [Fact]
    public void Ohne_Lizenz_zwei_Trainings()
    {
        using var ordner = new Ordner();
        using var lizenz = new Lizenz(ordner.Pfad);
        Assert.False(lizenz.Gueltig);
        Assert.True(lizenz.DarfNeues(1));
        Assert.False(lizenz.DarfNeues(2));
    }

    private static string Datei(Ordner ordner, string inhalt)
    {
        var datei = Path.Combine(ordner.Pfad, Guid.NewGuid() + ".json");
        File.WriteAllText(datei, inhalt);
        return datei;
    }

    [Fact]
    public void Gewaehlte_Lizenzdateien_werden_geprueft()
    {
        using var ordner = new Ordner();
        // The license lives in a subfolder, apart from the files offered to Uebernehmen.
        using var lizenz = new Lizenz(Path.Combine(ordner.Pfad, "app"));
        var signatur = Convert.ToBase64String(new byte[64]);
        string Json(string produkt) => JsonSerializer.Serialize(new { product = produkt, holder = "Firma", signature = signatur });

        Assert.Equal(LicenseResult.Missing, lizenz.Uebernehmen(Path.Combine(ordner.Pfad, "fehlt.json")));
        Assert.Equal(LicenseResult.Unreadable, lizenz.Uebernehmen(Datei(ordner, "kein json")));
        Assert.Equal(LicenseResult.Unreadable, lizenz.Uebernehmen(Datei(ordner, "{}")));
        Assert.Equal(LicenseResult.WrongProduct, lizenz.Uebernehmen(Datei(ordner, Json("Anderes Programm"))));
        // The right product name with this made-up signature is reported as Forged, not accepted.
        Assert.Equal(LicenseResult.Forged, lizenz.Uebernehmen(Datei(ordner, Json(LicenseFile.Product))));
        // No offered file was valid, so nothing was copied into place.
        Assert.False(File.Exists(lizenz.Datei));
        Assert.False(lizenz.Gueltig);
    }
}
