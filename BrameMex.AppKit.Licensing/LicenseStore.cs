namespace BrameMex.AppKit.Licensing;

/// <summary>The license file on this PC (license.json), shared by every BrameMex program of this Windows user.</summary>
public sealed class LicenseStore
{
    public string FilePath { get; } = LicensePaths.LicenseFile;

    public bool Exists => File.Exists(FilePath);

    /// <summary>The stored license; null when there is none, or, with the reason in <paramref name="unreadable"/>, when it cannot be read.</summary>
    public LicenseFile? Load(out string? unreadable)
    {
        unreadable = null;
        try
        {
            return File.Exists(FilePath) ? LicenseFile.Parse(File.ReadAllBytes(FilePath)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or LicenseException)
        {
            unreadable = ex is LicenseException ? ex.Message : $"The license file could not be read: {ex.Message}";
            return null;
        }
    }

    public void Save(LicenseFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Written beside it and moved over it, so a watcher never reads half a file.
        string temp = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllBytes(temp, file.ToBytes());
        File.Move(temp, FilePath, overwrite: true);
    }

    public void Remove() => File.Delete(FilePath);

    /// <summary>Calls <paramref name="changed"/> whenever the file is written, replaced or deleted, until the result is disposed.</summary>
    public IDisposable Watch(Action changed)
    {
        string folder = Path.GetDirectoryName(FilePath)!;
        Directory.CreateDirectory(folder);
        var watcher = new FileSystemWatcher(folder, Path.GetFileName(FilePath));
        watcher.Changed += (_, _) => changed();
        watcher.Created += (_, _) => changed();
        watcher.Deleted += (_, _) => changed();
        watcher.Renamed += (_, _) => changed();
        watcher.EnableRaisingEvents = true;
        return watcher;
    }
}
