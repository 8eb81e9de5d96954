/*
 * Checks that LicenseChecker.Check fails with its own message for a missing file, a blank key, a
 * key not in GUID form and a GUID-form key that is rejected.
 */
using System;
using System.IO;
using eRxQRCodeGenerator;
using Xunit;

// The licence test writes eRxQR_license.lic beside the tests, which Generate reads too.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LicenseCheckerTests
{
    [Fact]
    public void EachFailedCheckLeavesTrialWithItsOwnMessage()
    {
        string licPath = Path.Combine(AppContext.BaseDirectory, "eRxQR_license.lic");
        // Starts from a missing file, and the finally block deletes it again so Generate in other
        // tests finds no leftover key.
        File.Delete(licPath);
        try
        {
            Assert.False(LicenseChecker.Check(out var error));
            Assert.Contains("見つかりません", error);

            (string Key, string Message)[] cases =
            {
                ("  \r\n", "ライセンスキーが空です。"),
                ("not-a-guid", "ライセンスキーの形式が正しくありません。"),
                ("00000000-0000-0000-0000-000000000000", "ライセンスキーが無効です。"),
            };
            foreach (var (key, message) in cases)
            {
                // Each case overwrites the file, and a key of only spaces and a line break counts
                // as empty.
                File.WriteAllText(licPath, key);
                Assert.False(LicenseChecker.Check(out error));
                Assert.Equal(message, error);
            }
        }
        finally
        {
            File.Delete(licPath);
        }
    }
}
