/*
 * An enum of three mode values: Sleepy, Awake and AlwaysOn.
 */
namespace Privitro.Core
{
    public enum PrivitroMode
    {
        Sleepy,
        Awake,
        AlwaysOn
    }
}
