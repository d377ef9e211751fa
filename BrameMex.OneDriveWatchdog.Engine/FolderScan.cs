/*
 * Walks each existing root folder depth-first using an explicit stack, tests every entry against a
 * chain of OneDrive rules, and collects a ScanFinding for the first rule each entry breaks.
 * Reparse points that LinkInfo.Kind recognises are reported as links and not entered. A progress
 * callback sees the running entry count and the current folder, and cancellation stops the walk
 * between entries, returning whatever was found so far.
 */
namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>Something in the folder OneDrive will not sync, found by reading the folder rather than the log.</summary>
public sealed record ScanFinding(string Path, string Why, bool IsLink);

/// <summary>Walks the synced folders looking for what OneDrive refuses.</summary>
public static class FolderScan
{
    public static List<ScanFinding> Run(IEnumerable<string> roots, Action<long, string> progress, CancellationToken ct)
    {
        List<ScanFinding> found = [];
        long seen = 0;
        // Roots that do not exist are dropped, and duplicates that differ only in case are scanned
        // once.
        foreach (string root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            Stack<string> folders = new();
            folders.Push(root);
            while (folders.Count > 0 && !ct.IsCancellationRequested)
            {
                string folder = folders.Pop();
                // Progress fires for a popped folder only when the entry count sits in the first
                // 20 of each block of 500. For example, 510 reports and 530 does not, which keeps
                // callbacks sparse on large trees.
                if (seen % 500 < 20)
                    progress(seen, folder);

                IEnumerable<FileSystemInfo> entries;
                try
                {
                    // AttributesToSkip is None so hidden and system entries are checked too.
                    // Enumeration is lazy, so errors can also surface while iterating, which the
                    // second try block catches.
                    entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*",
                        new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = true });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be opened is skipped without a finding.
                    continue;
                }

                try
                {
                    foreach (FileSystemInfo entry in entries)
                    {
                        seen++;
                        if (ct.IsCancellationRequested)
                            break;

                        bool isFolder = (entry.Attributes & FileAttributes.Directory) != 0;
                        // A link is recorded and then skipped, so its target is never pushed and
                        // walked.
                        if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 && entry.LinkTarget is not null
                            && LinkInfo.Kind(entry.FullName) is { } kind)
                        {
                            found.Add(new(entry.FullName, "A " + kind, true));
                            continue;
                        }

                        // Only the first matching rule is reported per entry. A folder that breaks
                        // a rule is still pushed and scanned below.
                        if (entry.Name.StartsWith("~$", StringComparison.Ordinal) && isFolder)
                            found.Add(new(entry.FullName, "A folder name that starts with ~$", false));
                        else if (entry.Name.EndsWith(' ') || entry.Name.EndsWith('.'))
                            found.Add(new(entry.FullName, "A name that ends with a space or a dot", false));
                        else if (entry.Name.IndexOfAny(['"', '*', ':', '<', '>', '?', '|']) >= 0)
                            found.Add(new(entry.FullName, "A name with a character OneDrive refuses", false));
                        // Names such as .lock and desktop.ini are refused whole; the desktop.ini files
                        // Windows writes are left alone.
                        else if ((Reserved.Contains(Path.GetFileNameWithoutExtension(entry.Name)) || Reserved.Contains(entry.Name)) && (isFolder || !entry.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                            found.Add(new(entry.FullName, "A name Windows keeps for itself", false));
                        else if (entry.FullName.Length - root.Length > 400)
                            found.Add(new(entry.FullName, "The path is longer than 400 characters", false));
                        else if (!isFolder && entry is FileInfo file && file.Length > 268435456000)
                            found.Add(new(entry.FullName, "Larger than 250 GB", false));

                        // A folder is pushed after its own checks, so its children are visited
                        // when it is popped.
                        if (isFolder)
                            folders.Push(entry.FullName);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // An error partway through a folder loses that folder's remaining entries but
                    // lets the scan go on with the others.
                    AppLog.Write($"scan: {folder}: {ex.Message}");
                }
            }
        }
        // A final call with an empty folder marks the end, and it also happens after cancellation.
        progress(seen, "");
        return found;
    }

    /// <summary>
    /// The comparer is case-insensitive, so "con" and "Desktop.INI" match too.
    /// </summary>
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL", ".lock", "desktop.ini",
    };
}
