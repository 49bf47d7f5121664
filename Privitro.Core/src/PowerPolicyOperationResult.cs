namespace Privitro.Core
{
    /// <summary>
    /// ErrorCode carries the Windows error of a failed call; failures of Privitro's own steps use 0.
    /// </summary>
    public sealed record PowerPolicyOperationResult(bool Success, int ErrorCode, string Message)
    {
        public static PowerPolicyOperationResult Completed(string message)
        {
            return new PowerPolicyOperationResult(true, 0, message);
        }

        public static PowerPolicyOperationResult Failed(int errorCode, string message)
        {
            return new PowerPolicyOperationResult(false, errorCode, message);
        }
    }
}
