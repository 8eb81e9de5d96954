/*
 * Decides whether a license file next to the executable holds an accepted key. The file text is
 * trimmed and upper-cased, must parse as a GUID, and then a slice of its hex digits plus a fixed
 * salt is hashed with SHA-256 and compared to a stored digest. Check returns false on any failure
 * and puts a Japanese message in its out parameter.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace eRxQRCodeGenerator;

internal static class LicenseChecker
{
    private const string Salt = "eRxQr_2026";

    private const string ValidLicenseHash =
        "4ED45C3B710DDA663290B3ADC6DB195460C36DDCBAE8A0E099CA735CBFDF8E17";

    public static bool Check(out string errorMessage)
    {
        errorMessage = string.Empty;

        string licPath = Path.Combine(
            AppContext.BaseDirectory,
            "eRxQR_license.lic");

        if (!File.Exists(licPath))
        {
            errorMessage = "eRxQR_license.lic が見つかりません。EXEと同じフォルダに配置してください。";
            return false;
        }

        // Upper-casing happens before hashing, so the key is accepted in either case.
        string licenseKey = File.ReadAllText(licPath).Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(licenseKey))
        {
            errorMessage = "ライセンスキーが空です。";
            return false;
        }

        if (!Guid.TryParse(licenseKey, out _))
        {
            errorMessage = "ライセンスキーの形式が正しくありません。";
            return false;
        }

        string hash = ComputeSha256(
            NormalizeGuid(licenseKey) + Salt);

        bool valid = hash.Equals(
            ValidLicenseHash,
            StringComparison.OrdinalIgnoreCase);

        if (!valid)
        {
            errorMessage = "ライセンスキーが無効です。";
            return false;
        }

        return true;
    }

    private static string NormalizeGuid(string guid)
    {
        // For the plain or hyphenated GUID forms, removing hyphens leaves 32 hex digits, and
        // Substring(4, 24) keeps only digits 5 through 28. The first four and last four digits
        // therefore never affect the hash.
        return guid.Replace("-", "").Substring(4, 24);
    }

    private static string ComputeSha256(string input)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }
}
