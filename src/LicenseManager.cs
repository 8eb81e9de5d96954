/*
 * Runs the license check at most once per process and caches the result. Initialize moves Status
 * from Unknown to Valid or Trial, keeps the checker's message in ErrorMessage when the result is
 * Trial, and returns at once on later calls.
 */
using System.Security.Cryptography;

namespace eRxQRCodeGenerator;

internal enum LicenseStatus
{
    Unknown,
    Valid,
    Trial
}

internal static class LicenseManager
{
    public static LicenseStatus Status { get; private set; } = LicenseStatus.Unknown;
    public static string? ErrorMessage { get; private set; }

    public static void Initialize()
    {
        if (Status != LicenseStatus.Unknown)
            return; // すでに初期化済みなら何もしない

        if (LicenseChecker.Check(out var error))
        {
            Status = LicenseStatus.Valid;
            return;
        }

        Status = LicenseStatus.Trial;
        ErrorMessage = error;
    }

    public static bool IsTrial => Status == LicenseStatus.Trial;
}
