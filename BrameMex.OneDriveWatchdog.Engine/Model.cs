/*
 * Four enumerations name transfer stages, health levels, transfer direction and feed message
 * severity; every member has an explicit value, so reordering members leaves their numbers
 * unchanged.
 */
namespace BrameMex.OneDriveWatchdog.Engine;

public enum TransferState
{
    Queued = 0,
    Moving = 1,
    Waiting = 2,
    InUse = 3,
    CannotSync = 4,
    Done = 5,
    Failed = 6,
}

public enum HealthState
{
    Unknown = 0,
    UpToDate = 1,
    Working = 2,
    Slowed = 3,
    NeedsAttention = 4,
    Stuck = 5,
    NotRunning = 6,
}

public enum Direction
{
    Up = 0,
    Down = 1,
}

public enum FeedLevel
{
    Info = 0,
    Good = 1,
    Warn = 2,
    Bad = 3,
}
