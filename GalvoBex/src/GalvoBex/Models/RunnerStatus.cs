/*
 * Lists seven runner states, including outcomes and two kinds of removal.
 */
namespace GalvoBex.Models
{
    public enum RunnerStatus
    {
        ACTIVE,
        WINNER,
        LOSER,
        PLACED,
        REMOVED_VACANT,
        REMOVED,
        HIDDEN
    }
}
