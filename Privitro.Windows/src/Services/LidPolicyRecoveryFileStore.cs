/*
 * Stores a lid-policy recovery record as indented JSON at a fixed path under local app data. Each
 * method catches its exceptions, logs them through StartupDiagnostics and returns a Failed result
 * with error code 0 instead of throwing. Save writes a ".new" sibling file and moves it over the
 * record, Load reads the record back, and Clear deletes both files.
 */
using System.IO;
using System.Text.Json;
using Privitro.Core;

namespace Privitro.Windows.Services;

/// <summary>Local file store for the lid settings observed before Privitro changed them.</summary>
public sealed class LidPolicyRecoveryFileStore : ILidPolicyRecoveryStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Static, so every instance reads and writes the same file.
    /// </summary>
    public static string RecoveryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Privitro",
        "lid-policy-recovery.json");

    public PowerPolicyOperationResult Load(out LidPolicyRecoveryRecord? record)
    {
        // Set before the try, so a missing file or any exception leaves the out value null.
        record = null;
        try
        {
            // A missing file counts as success with a null record, so callers tell "nothing saved"
            // apart from a failure by the result, not by the record alone.
            if (!File.Exists(RecoveryPath))
            {
                return PowerPolicyOperationResult.Completed(
                    "No lid-policy recovery record exists.");
            }

            record = JsonSerializer.Deserialize<LidPolicyRecoveryRecord>(
                File.ReadAllText(RecoveryPath), JsonOptions);
            // A file holding the JSON literal null deserializes to null and is reported as
            // unreadable.
            return record is null
                ? PowerPolicyOperationResult.Failed(
                    errorCode: 0,
                    "Privitro found an unreadable lid-setting recovery record. "
                    + "No power setting was changed.")
                : PowerPolicyOperationResult.Completed(
                    "The lid-policy recovery record was loaded.");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("lid-policy recovery read", ex);
            return PowerPolicyOperationResult.Failed(
                errorCode: 0,
                "Privitro could not read the saved lid-setting recovery record. "
                + "No power setting was changed.");
        }
    }

    public PowerPolicyOperationResult Save(LidPolicyRecoveryRecord record)
    {
        try
        {
            // GetDirectoryName returns null only for a root path. The throw happens inside the
            // try, so it also becomes a Failed result.
            Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath)
                ?? throw new InvalidOperationException("The recovery directory is unavailable."));
            string temporaryPath = RecoveryPath + ".new";
            // Writing to a temporary file and then moving it with overwrite replaces the existing
            // record only after the new one is fully written. An interrupted write leaves the old
            // record in place and a stray ".new" file behind.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(record, JsonOptions));
            File.Move(temporaryPath, RecoveryPath, overwrite: true);
            return PowerPolicyOperationResult.Completed(
                "The original lid settings were saved for recovery.");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("lid-policy recovery save", ex);
            return PowerPolicyOperationResult.Failed(
                errorCode: 0,
                "Privitro could not save the original lid settings, so no power setting was changed.");
        }
    }

    public PowerPolicyOperationResult Clear()
    {
        try
        {
            if (File.Exists(RecoveryPath))
            {
                File.Delete(RecoveryPath);
            }

            // Also removes a temporary file left behind by an interrupted Save.
            string temporaryPath = RecoveryPath + ".new";
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            return PowerPolicyOperationResult.Completed(
                "The lid-policy recovery record was cleared.");
        }
        catch (Exception ex)
        {
            StartupDiagnostics.WriteException("lid-policy recovery clear", ex);
            // The message assumes Clear runs after the original setting has been restored.
            return PowerPolicyOperationResult.Failed(
                errorCode: 0,
                "The original setting was restored, but Privitro could not clear its recovery record.");
        }
    }
}
