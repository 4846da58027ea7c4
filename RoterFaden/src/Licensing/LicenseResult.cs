/*
 * Reads a licence file as JSON, requires this product's name and a non-empty holder, then verifies
 * the Base64 signature with the embedded public key over product and holder joined by a newline.
 * Check reports one LicenseResult value and hands out the holder only when the result is Valid.
 * Read or parse failures give Unreadable, while bad Base64 or a failed verification gives Forged.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Licensing;

/// <summary>
/// Ergebnis einer Dateiprüfung.
/// </summary>
public enum LicenseResult
{
    Valid,
    Missing,
    Unreadable,
    WrongProduct,
    Forged
}

/// <summary>
/// Checks a licence file: JSON naming the product and its holder, signed with the maker's key
/// (ECDSA P-256, SHA-256, over "product\nholder").
/// </summary>
public static class LicenseFile
{
    public const string Product = "Roter Faden";

    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECywQnrqP7sb3BHCoIOSWzd50qcnQbBr+i6mt4+blaFaAE9mVw9VyAGT4x6URW7pnOjCwH9VjdLl+GLHat1AskQ==";

    private sealed record Content(string? Product, string? Holder, string? Signature);

    public static LicenseResult Check(string path, out string holder)
    {
        // Cleared first so every early return leaves the holder empty.
        holder = string.Empty;
        if (!File.Exists(path)) return LicenseResult.Missing;
        Content? content;
        try
        {
            content = JsonSerializer.Deserialize<Content>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return LicenseResult.Unreadable;
        }
        if (content is not { Product: { } product, Holder: { Length: > 0 } name, Signature: { } signature })
            return LicenseResult.Unreadable;
        // Ordinal and case-sensitive, so "roter faden" yields WrongProduct.
        if (product != Product) return LicenseResult.WrongProduct;

        byte[] signed;
        try { signed = Convert.FromBase64String(signature); }
        catch (FormatException) { return LicenseResult.Forged; }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // Editing the holder alone breaks verification.
        if (!key.VerifyData(System.Text.Encoding.UTF8.GetBytes(product + "\n" + name), signed, HashAlgorithmName.SHA256))
            return LicenseResult.Forged;
        holder = name;
        return LicenseResult.Valid;
    }
}
