using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace BrameMex.OneDriveWatchdog.Engine;

/// <summary>A folder OneDrive can neither sync nor hold nor give back: a symbolic link or a folder junction.</summary>
public static class LinkInfo
{
    /// <summary>IO_REPARSE_TAG_SYMLINK, which .NET has no name for.</summary>
    public const uint Symlink = 0xA000000C;
    /// <summary>IO_REPARSE_TAG_MOUNT_POINT, the junction.</summary>
    public const uint Junction = 0xA0000003;

    /// <summary>What FindFirstFile returns about a file, including its reparse tag.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FindData
    {
        public uint Attributes;
        public FILETIME Created, Accessed, Written;
        public uint SizeHigh, SizeLow;
        /// <summary>Zero unless the file is a link.</summary>
        public uint ReparseTag;
        public uint Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string Short;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstFileW(string name, out FindData data);
    [DllImport("kernel32.dll")]
    private static extern bool FindClose(IntPtr h);

    /// <summary>The reparse tag, or 0 for a file that is not one. FileInfo.LinkTarget says whether there is a target; only this says what the link is.</summary>
    public static uint Tag(string path)
    {
        try
        {
            // Long drive-letter paths get the \\?\ prefix so they are not cut at the classic path
            // length limit. UNC and relative paths are passed unchanged.
            IntPtr h = FindFirstFileW(path.Length > 240 && path.Length > 2 && path[1] == ':' ? @"\\?\" + path : path, out var data);
            // -1 is INVALID_HANDLE_VALUE, meaning the path was not found or could not be opened.
            // It is treated as not a link.
            if (h == new IntPtr(-1)) return 0;
            FindClose(h);
            // 0x400 is FILE_ATTRIBUTE_REPARSE_POINT. The tag field is read only when that bit is
            // set.
            return (data.Attributes & 0x400) != 0 ? data.ReparseTag : 0;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>What kind of link this is and whether its target exists. Null when it is not a link.</summary>
    public static string Kind(string path)
    {
        uint tag = Tag(path);
        if (tag != Junction && tag != Symlink) return null;
        string type = tag == Symlink ? "symbolic link" : "folder junction";
        /* LinkTarget is what the link names and it exists even when what it names does not. */
        string target = Target(path);
        if (target is null) return type;
        // A relative target is resolved against the folder holding the link, not the current
        // directory.
        string resolved = Path.IsPathRooted(target) ? target : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", target));
        // A link that resolves to its own path is reported separately, because an existence check
        // would follow it back to itself.
        if (resolved.Equals(path, StringComparison.OrdinalIgnoreCase)) return type + " that points to itself";
        return File.Exists(resolved) || Directory.Exists(resolved) ? type : type + " that points to something that is not there";
    }

    /// <summary>What the link names, whether or not that is anything.</summary>
    public static string Target(string path)
    {
        try { return new FileInfo(path).LinkTarget ?? new DirectoryInfo(path).LinkTarget; }
        catch (Exception) { return null; }
    }

    /// <summary>Removes the link itself and gives back what it named. A symbolic link to a folder is a Windows directory and needs a directory delete.</summary>
    public static string Remove(string path)
    {
        uint tag = Tag(path);
        // Refusing anything else keeps a real folder or file from being deleted through this
        // method.
        if (tag != Junction && tag != Symlink) throw new InvalidOperationException("this is not a link, so it is left alone");
        // "?" stands in for an unreadable target so the caller still gets a string back.
        string target = Target(path) ?? "?";
        // Deleting non-recursively removes only the link entry, so the contents of the target are
        // never touched.
        if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) Directory.Delete(path, false);
        else File.Delete(path);
        return target;
    }
}

/// <summary>Who holds a file open, through Windows' Restart Manager. This is how OneDrive's log puts a name to "ShareViolation", which otherwise says only that something else has the file and leaves it to the user to search.</summary>
public static class WhoHasIt
{
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint session, int flags, StringBuilder key);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint session, uint files, string[] names, uint apps, IntPtr a, uint services, IntPtr s);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] ProcessInfo[] info, ref uint reasons);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint session);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessInfo
    {
        public UniqueProcess Process;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Service;
        public int Type;
        public uint Status;
        public uint Session;
        [MarshalAs(UnmanagedType.Bool)] public bool Restartable;
    }

    private struct UniqueProcess
    {
        public int Pid;
        public FILETIME Started;
    }

    /// <summary>The processes holding the file, with how each one names itself. Empty when the query fails or names nothing.</summary>
    public static List<(int Pid, string Name)> Find(string path)
    {
        var found = new List<(int, string)>();
        // Each query runs in its own session, which the finally block always ends, even on an
        // early return.
        if (RmStartSession(out uint session, 0, new StringBuilder(64)) != 0) return found;
        try
        {
            // Exactly one file is registered, and no applications or services.
            if (RmRegisterResources(session, 1, [path], 0, IntPtr.Zero, 0, IntPtr.Zero) != 0) return found;
            uint needed = 0, count = 0, reasons = 0;
            /* First call takes 0 and asks how many there are; the second takes a buffer big enough for that. ERROR_MORE_DATA between the two is expected, not a failure. */
            if (RmGetList(session, out needed, ref count, null!, ref reasons) != 234 || needed == 0) return found;
            // The four spare slots allow for processes that open the file between the two calls.
            var buffer = new ProcessInfo[needed + 4];
            count = (uint)buffer.Length;
            // On success, count is rewritten to the number of entries actually filled, and only
            // that many are read.
            if (RmGetList(session, out needed, ref count, buffer, ref reasons) != 0) return found;
            for (int i = 0; i < count; i++) found.Add((buffer[i].Process.Pid, buffer[i].AppName));
        }
        finally { RmEndSession(session); }
        return found;
    }
}
