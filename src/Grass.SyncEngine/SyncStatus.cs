/*
 * Lists the states a sync run can report: idle, syncing or error.
 */
namespace Grass.SyncEngine;

public enum SyncStatus
{
    Idle,
    Syncing,
    Error,
}
