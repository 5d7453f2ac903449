/*
 * Enumerates five run-at-startup states, including user- and policy-disabled cases.
 */
namespace Lorsalio.Services
{
    public enum StartupStatus
    {
        Enabled,
        Disabled,
        DisabledByUser,
        DisabledByPolicy,
        Unavailable
    }
}
