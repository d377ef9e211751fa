namespace BrameMex.AppKit.Setup;

/// <summary>Which part of the setup check a row belongs to.</summary>
public enum SetupGroup { Required, Optional, Updates }

/// <summary>Where a row of the setup check stands.</summary>
public enum SetupStatus { Ok, Critical, Warn, Info, Done, Missing, Needed, Off, OutOfDate, Update }

/// <summary>One row of the setup check: what it is, how it stands, and up to two fixes.</summary>
public sealed record SetupItem(string Id, SetupGroup Group, SetupStatus Status, string Title, string Detail,
    SetupFix? Fix = null, SetupFix? Fix2 = null)
{
    /// <summary>Names this state of the row, so a notice about it is given once.</summary>
    public string? NoticeKey { get; init; }

    /// <summary>True when the row is not in order: anything but ok, done or a plain note.</summary>
    public bool IsProblem => Status is not (SetupStatus.Ok or SetupStatus.Done or SetupStatus.Info);

    /// <summary>The status in a word or two, for the row's state column.</summary>
    public string StatusLabel => Status switch
    {
        SetupStatus.Ok => "OK",
        SetupStatus.Critical => "Problem",
        SetupStatus.Warn => "Warning",
        SetupStatus.Info => "Note",
        SetupStatus.Done => "Up to date",
        SetupStatus.Missing => "Missing",
        SetupStatus.Needed => "Needed",
        SetupStatus.Off => "Off",
        SetupStatus.OutOfDate => "Out of date",
        _ => "Update ready",
    };
}
