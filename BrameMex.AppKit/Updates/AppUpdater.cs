using Velopack;

namespace BrameMex.AppKit.Updates;

/// <summary>Where the program's own update stands.</summary>
public enum UpdateState
{
	/// <summary>No check has finished yet.</summary>
	Idle,
	Checking,
	Downloading,
	/// <summary>The feed has nothing newer.</summary>
	UpToDate,
	/// <summary>A newer version is downloaded and is put on when the program exits.</summary>
	Ready,
	Failed,
}

/// <summary>
/// The program's own updates, through Velopack: checks the feed, downloads a newer version and puts it
/// on when the program exits. A copy that Setup did not install never updates itself.
/// </summary>
public sealed class AppUpdater
{
	readonly Action<string> _log;
	readonly UpdateManager? _manager;

	public AppUpdater(string feed, Action<string> log)
	{
		Feed = feed;
		_log = log;
		try
		{
			_manager = new UpdateManager(feed);
		}
		catch (Exception exception)
		{
			// Without a manager the copy counts as not installed; the reason is kept for the status.
			Error = exception.Message;
			_log("updates: " + exception.Message);
		}
	}

	/// <summary>The feed to use: the one chosen, when there is one, else the program's own.</summary>
	public static string FeedFor(string? chosen, string standard) =>
		string.IsNullOrWhiteSpace(chosen) ? standard : chosen;

	/// <summary>Fires whenever <see cref="State"/> changes.</summary>
	public event Action? Changed;

	public UpdateState State { get; private set; }

	/// <summary>Where updates are looked for.</summary>
	public string Feed { get; }

	/// <summary>Why the last check, download or apply did not work; null when it did.</summary>
	public string? Error { get; private set; }

	/// <summary>The version found on the feed, once a check found one.</summary>
	public string? NewVersion { get; private set; }

	/// <summary>False for a copy that Setup did not install, which cannot update itself.</summary>
	public bool IsInstalled => _manager?.IsInstalled == true;

	/// <summary>The installed version, or null for a copy that Setup did not install.</summary>
	public string? InstalledVersion => IsInstalled ? _manager!.CurrentVersion?.ToString() : null;

	/// <summary>Checks the feed and downloads a newer version. Failures land in <see cref="Error"/>.</summary>
	public async Task CheckAndDownload(CancellationToken ct)
	{
		// One check at a time; a copy that is not installed has nothing to check, and a downloaded
		// update stays ready until it is put on.
		if (!IsInstalled || State is UpdateState.Checking or UpdateState.Downloading or UpdateState.Ready) return;
		Error = null;
		Set(UpdateState.Checking);
		try
		{
			var found = await _manager!.CheckForUpdatesAsync();
			if (found == null)
			{
				_log("updates: " + InstalledVersion + " is the newest on " + Feed);
				Set(UpdateState.UpToDate);
				return;
			}

			NewVersion = found.TargetFullRelease.Version.ToString();
			_log("updates: downloading " + NewVersion);
			Set(UpdateState.Downloading);
			await _manager.DownloadUpdatesAsync(found, null, ct);
			_log("updates: " + NewVersion + " is ready");
			Set(UpdateState.Ready);
		}
		catch (Exception exception)
		{
			Error = exception.Message;
			_log("updates: the check did not work: " + exception.Message);
			Set(UpdateState.Failed);
		}
	}

	/// <summary>
	/// Has the downloaded version put on once this program exits, and started again when
	/// <paramref name="relaunch"/>. False, with <see cref="Error"/> set, when nothing can be put on.
	/// </summary>
	public bool ApplyOnExit(bool relaunch)
	{
		try
		{
			if (_manager?.UpdatePendingRestart is not { } ready)
			{
				Error = "no downloaded update to put on";
				return false;
			}

			_manager.WaitExitThenApplyUpdates(ready, silent: true, restart: relaunch);
			_log("updates: " + ready.Version + " goes on when this program exits");
			return true;
		}
		catch (Exception exception)
		{
			Error = exception.Message;
			_log("updates: could not put the update on: " + exception.Message);
			return false;
		}
	}

	void Set(UpdateState state)
	{
		State = state;
		Changed?.Invoke();
	}
}
