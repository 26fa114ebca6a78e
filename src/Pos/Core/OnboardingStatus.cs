/*
 * How far setup has gone: not begun, started or completed.
 */
namespace Brinevex.Pos.Core
{
    public enum OnboardingStatus
    {
        None = 0,
        Started = 1,
        Completed = 2
    }
}
