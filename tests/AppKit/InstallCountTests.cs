/*
 * Tests InstallCount, which keeps the answer to the install question, an install id and check-ins
 * in install.json, in the folder named by its data variable. Each test sets that variable and
 * clears it in finally. Enable's testCopy flag decides whether counting runs at all.
 */
using BrameMex.AppKit.Setup;
using Xunit;

namespace BrameMex.Tests.AppKit;

public class InstallCountTests
{
    [Fact]
    public async Task The_question_is_asked_until_answered_and_the_answer_is_kept()
    {
        var data = Directory.CreateTempSubdirectory("appkit-installcount").FullName;
        Environment.SetEnvironmentVariable(InstallCount.DataVariable, data);
        try
        {
            // With testCopy true, counting stays enabled here only because a data folder is set.
            InstallCount.Enable(testCopy: true);    // a test data folder keeps counting on
            Assert.True(InstallCount.ShouldAsk);
            int changed = 0;
            Action count = () => changed++;
            InstallCount.Changed += count;

            var question = InstallCount.Question();
            // Answering stores true and raises Changed once; afterwards the question is no longer
            // asked.
            await question.Answered(true);
            InstallCount.Changed -= count;

            Assert.Equal(Path.Combine(data, "install.json"), InstallCount.FilePath);
            Assert.True(InstallCount.Answer);
            Assert.False(InstallCount.ShouldAsk);
            Assert.Equal(1, changed);
            // The id is 32 lower-case hex characters and reads the same each time.
            Assert.Matches("^[0-9a-f]{32}$", InstallCount.InstallId);
            Assert.Equal(InstallCount.InstallId, InstallCount.InstallId);

            // Another program holding the file for a moment costs none of the saved keys.
            var id = InstallCount.InstallId;
            // An exclusive handle blocks the file for about 100 ms while NoteCheckIn runs. The
            // final assertion shows that the answer, the id and the new check-in version all
            // survived.
            var held = new FileStream(InstallCount.FilePath, FileMode.Open, FileAccess.Read, FileShare.None);
            // LongRunning gives the sleeping task its own thread.
            var release = Task.Factory.StartNew(() => { Thread.Sleep(100); held.Dispose(); }, TaskCreationOptions.LongRunning);
            InstallCount.NoteCheckIn("test", "1.0");
            await release;
            Assert.Equal((true, id, "1.0"), (InstallCount.Answer, InstallCount.InstallId, InstallCount.LastCheckIn("test")?.version));
        }
        finally
        {
            Environment.SetEnvironmentVariable(InstallCount.DataVariable, null);
        }
    }

    [Fact]
    public void Unanswered_the_question_stops_after_two_asks()
    {
        Environment.SetEnvironmentVariable(InstallCount.DataVariable, Directory.CreateTempSubdirectory("appkit-installcount").FullName);
        try
        {
            InstallCount.Enable(testCopy: false);
            // After one ask the question still shows; after the second it stops.
            InstallCount.NoteAsked();
            Assert.True(InstallCount.ShouldAsk);
            InstallCount.NoteAsked();
            Assert.False(InstallCount.ShouldAsk);
        }
        finally
        {
            Environment.SetEnvironmentVariable(InstallCount.DataVariable, null);
        }
    }

    [Fact]
    public void A_test_copy_without_a_data_folder_does_not_count()
    {
        Environment.SetEnvironmentVariable(InstallCount.DataVariable, null);

        // A test copy with no data folder turns counting off, and then nothing is asked.
        InstallCount.Enable(testCopy: true);

        Assert.False(InstallCount.Enabled);
        Assert.False(InstallCount.ShouldAsk);
    }
}
