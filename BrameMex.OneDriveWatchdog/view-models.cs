using System;
using System.Windows.Media;
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Infrastructure;

namespace BrameMex.OneDriveWatchdog;

public sealed class AccountVm : ObservableObject
{
    private string _headline = "";
    private string _speed = "";
    private Brush _brush = Palette.Ink2;
    /// <summary>
    /// -1 is no real state, so the first Show always sets the brush.
    /// </summary>
    private HealthState _state = (HealthState)(-1);

    public AccountVm(OneDriveAccount a) { Account = a; }

    public OneDriveAccount Account { get; }
    public string Title => Account.Email.Length > 0 ? Account.Title + "  (" + Account.Email + ")" : Account.Title;

    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string SpeedText { get => _speed; private set => Set(ref _speed, value); }
    public Brush Brush { get => _brush; private set => Set(ref _brush, value); }

    public void Show(AccountSnapshot s)
    {
        Headline = s.Health.Headline;
        // A total under two bytes per second counts as no traffic.
        SpeedText = s.UpSpeed + s.DownSpeed > 1
            ? "up " + Words.Speed(s.UpSpeed) + "   down " + Words.Speed(s.DownSpeed)
            : (s.Running ? "no traffic" : "not running");
        if (_state != s.Health.State) { _state = s.Health.State; Brush = Palette.For(_state); }
    }
}

public sealed class TransferVm : ObservableObject
{
    private double _percent;
    private bool _has;
    private string _state = "";
    private string _size = "";
    private string _speed = "";
    private string _pct = "";
    private string _name = "";
    private string _folder = "";

    public string Path { get; private set; } = "";
    public string Arrow { get; private set; } = "";

    /// <summary>
    /// The key joins id and direction, so an upload and a download of the same item stay separate
    /// rows.
    /// </summary>
    public TransferVm(Transfer t) { Key = t.Id + t.Direction.ToString(); }

    public string Key { get; }

    public string Name { get => _name; private set => Set(ref _name, value); }
    public string Folder { get => _folder; private set => Set(ref _folder, value); }
    public string State { get => _state; private set => Set(ref _state, value); }
    public string Size { get => _size; private set => Set(ref _size, value); }
    public string Speed { get => _speed; private set => Set(ref _speed, value); }
    public string PercentText { get => _pct; private set => Set(ref _pct, value); }
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    public bool HasPercent { get => _has; private set => Set(ref _has, value); }

    public TransferVm Show(Transfer t, DateTime now)
    {
        Path = t.Path;
        Arrow = t.Direction == Direction.Up ? "↑" : "↓";
        Name = t.Name.Length > 0 ? t.Name : System.IO.Path.GetFileName(t.Path);
        Folder = t.Path.Length > 0 ? System.IO.Path.GetDirectoryName(t.Path) ?? "" : "";
        State = t.State switch
        {
            TransferState.Moving => now - t.Last > TimeSpan.FromMinutes(2) ? "No movement for " + Words.Span(now - t.Last)
                : t.Direction == Direction.Up ? (t.Size > 0 && t.Done >= t.Size ? "Finishing on the server" : "Uploading")
                : "Downloading",
            TransferState.Waiting => "Waits: " + t.Note,
            TransferState.CannotSync => "Cannot sync: " + t.Note,
            TransferState.Queued => "In line",
            TransferState.InUse => "In use",
            TransferState.Failed => "Did not go through; OneDrive tries again",
            _ => "Done",
        };
        Size = t.Size > 0 ? Words.Bytes(t.Size) : "";
        // A speed older than 30 seconds is hidden rather than shown as current.
        Speed = t.State == TransferState.Moving && t.Speed > 0 && now - t.Last < TimeSpan.FromSeconds(30)
            ? Words.Speed(t.Speed) : "";
        HasPercent = (t.State is TransferState.Moving or TransferState.Waiting) && t.Size > 0 && t.Done > 0;
        // Capped at 100, so Done beyond Size shows 100%; with no size it stays 0.
        Percent = t.Size > 0 ? Math.Min(100, 100.0 * t.Done / t.Size) : 0;
        // With no known size, a running transfer shows the bytes moved so far instead of a
        // percent.
        PercentText = HasPercent ? Percent.ToString("0") + "%"
            : t.State == TransferState.Moving && t.Done > 0 ? Words.Bytes(t.Done) : "";
        return this;
    }
}
