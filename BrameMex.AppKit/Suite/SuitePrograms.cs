using System.Diagnostics;

namespace BrameMex.AppKit.Suite;

/// <summary>Programs of the suite that one suite program can find and run.</summary>
public static class SuitePrograms
{
    /// <summary>When set, the Programs folder the suite programs sit in. Only that folder is searched then.</summary>
    public const string ProgramsVariable = "BRAMEMEX_SUITE_PROGRAMS";

    /// <summary>
    /// The exe sits in a folder named Folder; PackId names the installed package folder and Name
    /// the development project.
    /// </summary>
    public static readonly SuiteProgram VideoEditor = new SuiteProgram(
        "BrameMex Video Editor", "Video Editor", "BrameMex Video Editor.exe", "BrameMexVideoEditor");

    /// <summary>Where the program is, or null if it is not on this machine.</summary>
    public static string Find(SuiteProgram p)
    {
        string programs = Environment.GetEnvironmentVariable(ProgramsVariable);
        // An empty variable counts as unset, so the ordinary search below still runs.
        if (programs is { Length: > 0 })
        {
            // When the variable is set this is the only place looked, even if the program exists
            // elsewhere.
            return Existing(Path.Combine(programs, p.Folder, p.Exe));
        }

        // The trailing separator is trimmed first, or GetDirectoryName would return this program's
        // own folder instead of its parent.
        string here = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Sibling layout: Programs\<this program>\ beside Programs\<Folder>\.
        string beside = Existing(Path.Combine(Path.GetDirectoryName(here) ?? here, p.Folder, p.Exe));
        if (beside != null)
        {
            return beside;
        }

        string installed = Existing(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            p.PackId, "current", p.Exe));
        if (installed != null)
        {
            return installed;
        }

        // A development checkout: walk up a few levels looking for the program's own publish folder.
        string dev = here;
        // Checks this folder and up to three parents, stopping early when the root gives null.
        for (int up = 0; up < 4 && dev != null; up++, dev = Path.GetDirectoryName(dev))
        {
            string built = Existing(Path.Combine(dev, p.Name, "publish", p.Name, p.Exe));
            if (built != null)
            {
                return built;
            }
        }

        return null;
    }

    public static bool Installed(SuiteProgram p) => Find(p) != null;

    /// <summary>Opens a program, with each file as its own argument, so spaces and parentheses in
    /// file names are handled without quoting. Null when the program is not installed.</summary>
    public static Process Open(SuiteProgram p, params string[] files)
    {
        string exe = Find(p);
        if (exe == null)
        {
            return null;
        }

        // Without the shell, ArgumentList passes each file as its own argument with no quoting by
        // hand.
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe),
        };
        foreach (string file in files)
        {
            start.ArgumentList.Add(file);
        }

        return Process.Start(start);
    }

    /// <summary>
    /// Full path, so the result does not depend on the current directory.
    /// </summary>
    private static string Existing(string path) => File.Exists(path) ? Path.GetFullPath(path) : null;
}
