/*
 * Points SuitePrograms' programs variable at an empty temp folder and checks that VideoEditor is
 * not found there. It then creates an empty file at Folder/Exe under that folder and expects Find
 * to return exactly that path.
 */
using BrameMex.AppKit.Suite;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class SuiteProgramsTests
{
    [Fact]
    public void Find_looks_only_in_the_programs_folder_it_is_given()
    {
        var programs = Directory.CreateTempSubdirectory("appkit-suite").FullName;
        var p = SuitePrograms.VideoEditor;
        Environment.SetEnvironmentVariable(SuitePrograms.ProgramsVariable, programs);
        try
        {
            Assert.Null(SuitePrograms.Find(p));
            Assert.False(SuitePrograms.Installed(p));

            var exe = Path.Combine(programs, p.Folder, p.Exe);
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            // An empty file is enough for Find to return the path.
            File.WriteAllText(exe, "");

            Assert.Equal(exe, SuitePrograms.Find(p));
        }
        finally
        {
            Environment.SetEnvironmentVariable(SuitePrograms.ProgramsVariable, null);
        }
    }
}
