/*
 * Enumerates five playback states: Idle, Connecting, Playing, Paused and Failed.
 */
namespace Lorsalio.Services
{
    public enum PlayerState
    {
        Idle,
        Connecting,
        Playing,
        Paused,
        Failed
    }
}
