/*
 * Lists the kinds of change a file can undergo in sync.
 */
namespace Grass.SyncEngine;

public enum FileChangeType
{
    Created,
    Modified,
    Deleted,
    Renamed,
}
