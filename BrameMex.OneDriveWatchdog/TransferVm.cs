/*
 * Holds the display text for one transfer. Show copies a Transfer into bindable properties, each
 * of which raises a change notice through Set, and returns the same instance so a caller can
 * create and fill it in one expression.
 */
using BrameMex.OneDriveWatchdog.Engine;
using BrameMex.OneDriveWatchdog.Infrastructure;

namespace BrameMex.OneDriveWatchdog;

public sealed class TransferVm : ObservableObject
{
    private double _percent;
    private bool _hasPercent;
    private string _state = "";
    private string _size = "";
    private string _speed = "";
    private string _percentText = "";
    private string _name = "";
    private string _folder = "";

    public string Path { get; private set; } = "";
    public string Arrow { get; private set; } = "";

    /// <summary>
    /// The key joins the Id and the direction, so an upload and a download of the same item stay
    /// separate entries.
    /// </summary>
    public TransferVm(Transfer t) { Key = t.Id + t.Direction.ToString(); }

    public string Key { get; }

    public string Name { get => _name; private set => Set(ref _name, value); }
    public string Folder { get => _folder; private set => Set(ref _folder, value); }
    public string State { get => _state; private set => Set(ref _state, value); }
    public string Size { get => _size; private set => Set(ref _size, value); }
    public string Speed { get => _speed; private set => Set(ref _speed, value); }
    public string PercentText { get => _percentText; private set => Set(ref _percentText, value); }
    public double Percent { get => _percent; private set => Set(ref _percent, value); }
    public bool HasPercent { get => _hasPercent; private set => Set(ref _hasPercent, value); }

    public TransferVm Show(Transfer t, DateTime now)
    {
        Path = t.Path;
        Arrow = t.Direction == Direction.Up ? "↑" : "↓";
        Name = t.Name.Length > 0 ? t.Name : System.IO.Path.GetFileName(t.Path);
        Folder = t.Path.Length > 0 ? System.IO.Path.GetDirectoryName(t.Path) ?? "" : "";
        // A moving transfer with no progress for more than two minutes reads as stalled. An upload
        // whose Done has reached a known Size, for example 1000 of 1000 bytes, reads as finishing
        // on the server.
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
        // Speed shows only if the transfer moved within the last 30 seconds, so an old rate is not
        // left on screen.
        Speed = t.State == TransferState.Moving && t.Speed > 0 && now - t.Last < TimeSpan.FromSeconds(30)
            ? Words.Speed(t.Speed) : "";
        HasPercent = (t.State is TransferState.Moving or TransferState.Waiting) && t.Size > 0 && t.Done > 0;
        // Capped at 100, so a Done of 1500 with a Size of 1000 shows 100. A Size of 0 gives 0.
        Percent = t.Size > 0 ? Math.Min(100, 100.0 * t.Done / t.Size) : 0;
        // With no percentage, a moving transfer of unknown size (Size 0) that has some bytes done
        // shows the byte count instead.
        PercentText = HasPercent ? Percent.ToString("0") + "%"
            : t.State == TransferState.Moving && t.Done > 0 ? Words.Bytes(t.Done) : "";
        return this;
    }
}
