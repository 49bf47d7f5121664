/*
 * ApplyTemporaryOverride reads the recovery store and stops if a record is already there. It reads
 * the active scheme, records which of its AC and DC values are nonzero, saves that record before
 * writing 0 to those values, then applies the scheme. Restore and RecoverAfterInterruptedSession
 * both load the stored record and pass it to RestoreRecord, the same routine a failed apply uses
 * to roll back. The recovery store is the shared state between these paths. Every step returns its
 * failure at once, so a record is cleared only after a complete restoration.
 */
using System;

namespace Privitro.Core
{
    /// <summary>
    /// Applies Windows lid-close behavior as a temporary operating mode.
    ///
    /// The coordinator captures every changed original value before it writes the power scheme,
    /// then restores original values that are still Privitro's temporary value. If the user has
    /// already changed a lid setting during the session, the restoration leaves that newer value
    /// alone instead of overwriting it.
    /// </summary>
    public sealed class LidPolicyOverrideCoordinator
    {
        /// <summary>
        /// Written as the override value, and read back by RestoreRecord as the sign that a setting
        /// still holds the override.
        /// </summary>
        public const uint DoNothingValue = 0;
        public const int AccessDeniedError = 5;

        private readonly IPowerSchemeLidPolicyPlatform _platform;
        private readonly ILidPolicyRecoveryStore _recoveryStore;

        public LidPolicyOverrideCoordinator(IPowerSchemeLidPolicyPlatform platform, ILidPolicyRecoveryStore recoveryStore)
        {
            _platform = platform;
            _recoveryStore = recoveryStore;
        }

        public PowerPolicyOperationResult ApplyTemporaryOverride(bool includeBattery)
        {
            // A load failure is returned unchanged before anything is written.
            var loaded = _recoveryStore.Load(out var existing);
            if (!loaded.Success)
            {
                return loaded;
            }

            // Refuse to stack a second override: saving a new record now would capture Privitro's
            // own zero as the "original" and lose the user's real setting.
            if (existing is not null)
            {
                return PowerPolicyOperationResult.Failed(
                    0,
                    "A previous lid-policy change still needs to be restored.");
            }

            // The scheme id captured here is the target of every later write, apply and restore,
            // even if another scheme becomes active afterwards.
            var activeRead = _platform.ReadActive(out var active);
            if (!activeRead.Success)
            {
                return activeRead;
            }

            // A value already at 0 is marked unchanged, so a later restore leaves it alone. For
            // example, nonzero AC and DC values with includeBattery false give ChangedAc true and
            // ChangedDc false, so only AC is written.
            var record = new LidPolicyRecoveryRecord(
                active.SchemeId,
                active.AcValue,
                active.DcValue,
                ChangedAc: active.AcValue != DoNothingValue,
                ChangedDc: includeBattery && active.DcValue != DoNothingValue,
                DateTimeOffset.UtcNow);
            // No record is saved on this path, so a later Restore loads null and simply reports
            // that nothing needs restoring.
            if (!record.ChangedAc && !record.ChangedDc)
            {
                return PowerPolicyOperationResult.Completed("The current power plan already supports this Always On session.");
            }

            // Saving comes before any write. If the process stops after a write, the record is
            // still there for RecoverAfterInterruptedSession. If the save fails, nothing has been
            // written yet.
            var saved = _recoveryStore.Save(record);
            if (!saved.Success)
            {
                return saved;
            }

            if (record.ChangedAc)
            {
                // If the DC write fails after this AC write succeeded, the rollback returns AC to
                // its original value, because AC now reads 0.
                var write = _platform.WriteAc(record.SchemeId, DoNothingValue);
                if (!write.Success)
                {
                    return RollBackAfterFailedApply(record, write);
                }
            }

            if (record.ChangedDc)
            {
                var write = _platform.WriteDc(record.SchemeId, DoNothingValue);
                if (!write.Success)
                {
                    return RollBackAfterFailedApply(record, write);
                }
            }

            // Applying the scheme comes after both writes. A failure here still rolls back the
            // values already written.
            var applied = _platform.ApplyActiveScheme(record.SchemeId);
            if (!applied.Success)
            {
                return RollBackAfterFailedApply(record, applied);
            }

            return PowerPolicyOperationResult.Completed(
                includeBattery
                    ? "Privitro temporarily set lid close to Do nothing on power and battery."
                    : "Privitro temporarily set lid close to Do nothing while plugged in.");
        }

        /// <summary>
        /// Loads the stored record and restores it. When no record exists, it returns a completed
        /// result.
        /// </summary>
        public PowerPolicyOperationResult Restore()
        {
            return LoadAndRestore();
        }

        public PowerPolicyOperationResult RecoverAfterInterruptedSession()
        {
            return LoadAndRestore();
        }

        /// <summary>
        /// A load failure is returned without touching the platform.
        /// </summary>
        private PowerPolicyOperationResult LoadAndRestore()
        {
            var loaded = _recoveryStore.Load(out var record);
            return loaded.Success ? RestoreRecord(record) : loaded;
        }

        /// <summary>
        /// After a successful rollback the caller gets the original failure, so the cause is not
        /// hidden. If the rollback also fails, the caller gets the rollback's error code with both
        /// messages. The record stays stored because Clear was never reached.
        /// </summary>
        private PowerPolicyOperationResult RollBackAfterFailedApply(
            LidPolicyRecoveryRecord record,
            PowerPolicyOperationResult originalFailure)
        {
            var restoration = RestoreRecord(record);
            return restoration.Success
                ? originalFailure
                : PowerPolicyOperationResult.Failed(
                    restoration.ErrorCode,
                    originalFailure.Message + " Windows also refused the automatic rollback. Privitro will retry the restoration next time it starts.");
        }

        private PowerPolicyOperationResult RestoreRecord(LidPolicyRecoveryRecord? record)
        {
            if (record is null)
            {
                return PowerPolicyOperationResult.Completed("No temporary lid-policy change needs restoration.");
            }

            // Reads the recorded scheme, not the active one, so restoration targets the scheme
            // that was changed.
            var currentRead = _platform.Read(record.SchemeId, out var current);
            if (!currentRead.Success)
            {
                return currentRead;
            }

            // A setting is written back only if it still reads 0. If the user moved it to another
            // value during the session, that value is kept, and only the record is cleared.
            if (record.ChangedAc && current.AcValue == DoNothingValue)
            {
                var write = _platform.WriteAc(record.SchemeId, record.OriginalAcValue);
                if (!write.Success)
                {
                    return write;
                }
            }

            if (record.ChangedDc && current.DcValue == DoNothingValue)
            {
                var write = _platform.WriteDc(record.SchemeId, record.OriginalDcValue);
                if (!write.Success)
                {
                    return write;
                }
            }

            // The scheme is reapplied only while it is still the active one. Otherwise the
            // restored values are written but not applied.
            var activeRead = _platform.ReadActive(out var active);
            if (!activeRead.Success)
            {
                return activeRead;
            }

            if (active.SchemeId == record.SchemeId)
            {
                var applied = _platform.ApplyActiveScheme(record.SchemeId);
                if (!applied.Success)
                {
                    return applied;
                }
            }

            // Clearing comes last, so any earlier failure leaves the record for a later retry. A
            // rerun writes only the settings that still read 0.
            var cleared = _recoveryStore.Clear();
            return cleared.Success
                ? PowerPolicyOperationResult.Completed("The original Windows lid-close settings were restored.")
                : cleared;
        }
    }
}
