/*
 * Keeps one OneDrive account's headline, speed line and colour for the window, refreshed from each
 * AccountSnapshot passed to Show; each setter raises a change only when the value differs.
 */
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
    /// The state last painted, so the brush is swapped only when the state changes between
    /// snapshots.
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
        // Under 2 B/s combined counts as idle: up 0.6 and down 0.3 sum to 0.9, giving "no traffic"
        // while running.
        SpeedText = s.UpSpeed + s.DownSpeed > 1
            ? "up " + Words.Speed(s.UpSpeed) + "   down " + Words.Speed(s.DownSpeed)
            : (s.Running ? "no traffic" : "not running");
        if (_state != s.Health.State) { _state = s.Health.State; Brush = Palette.For(_state); }
    }
}
