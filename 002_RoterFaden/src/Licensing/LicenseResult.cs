using System.Security.Cryptography;
using System.Text.Json;

namespace Licensing;

/// <summary>
/// Ergebnis einer Dateiprüfung.
/// </summary>
public enum LicenseResult
{
    /// <summary>
    /// Outcome of a licence file check; only Valid is a success.
    /// </summary>
    Valid,
    Missing,
    Unreadable,
    WrongProduct,
    Forged
}
