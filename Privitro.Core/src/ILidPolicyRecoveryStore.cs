/*
 * Declares how a lid-policy recovery record is loaded, saved and cleared.
 */
namespace Privitro.Core
{
    public interface ILidPolicyRecoveryStore
    {
        PowerPolicyOperationResult Load(out LidPolicyRecoveryRecord? record);

        PowerPolicyOperationResult Save(LidPolicyRecoveryRecord record);

        PowerPolicyOperationResult Clear();
    }
}
