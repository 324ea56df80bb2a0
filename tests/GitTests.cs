/*
 * Integration tests for project versioning and team Git sync. With versioning on, each save
 * commits the project into a backup repository whose commits can be listed and reset to. A shared
 * project file is also fetched, pulled, pushed and synced against a bare repository served over
 * HTTP, while a second plain git clone stands in for a teammate's edits. Helpers run the git
 * command line, create the bare repository, make the teammate's edits and answer the
 * commit-message prompt. Registry settings are written through TestEnv before each project is
 * loaded, and Dispose resets the two General settings after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EW;
using Xunit;

public class GitTests : IDisposable
{
    /// <summary>
    /// xUnit disposes each test's instance after the test runs, so versioning is switched off and
    /// the backup cap cleared again even when an assertion failed part-way.
    /// </summary>
    public void Dispose()
    {
        TestEnv.SetReg("Settings\\General", "UseProjectVersioning", "0");
        TestEnv.SetReg("Settings\\General", "MaxProjectBackupCount", "");
    }

    internal static string Git(string dir, params string[] args)
    {
        // The -c options give every commit an identity without any global git config. The
        // arguments are joined with single spaces and not quoted, so no single argument may
        // contain a space.
        var psi = new ProcessStartInfo("git", "-c user.name=Mate -c user.email=mate@example.com " + string.Join(" ", args))
            { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using (var p = Process.Start(psi))
        {
            // Standard output is read to its end before standard error. The combined text is the
            // failure message on a non-zero exit and the return value otherwise.
            string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Any non-zero exit fails the calling test here, so callers never check git's result
            // themselves.
            Assert.True(p.ExitCode == 0, o);
            return o;
        }
    }

    /// <summary>
    /// For example, Unique("Ver") gives "Ver" plus the first 8 hex digits of a new GUID, such as
    /// "Ver3f9a0c1d", which keeps project and backup names apart across tests that share one backup
    /// folder.
    /// </summary>
    static string Unique(string name) => name + Guid.NewGuid().ToString("N").Substring(0, 8);

    static string BareRepo()
    {
        // The folder name and the last part of the returned HTTP URL are the same generated name.
        string name = Unique("team") + ".git", bare = "/tmp/dbam-git/repos/" + name;
        Git("/tmp", "init", "-q", "--bare", bare);
        // chmod -R a+rwX gives every user read and write on the new repository, and search on its
        // directories.
        Process.Start("chmod", "-R a+rwX " + bare).WaitForExit();
        // ls-remote must succeed through the HTTP URL, so the remote answers for this repository
        // before any test uses it.
        Git("/tmp", "ls-remote", "http://127.0.0.1:8765/git/" + name);
        return "http://127.0.0.1:8765/git/" + name;
    }

    static void Edit(string clone, string from, string to)
    {
        // Pulling first puts the teammate's commit on top of the latest remote state, so the push
        // that follows is a fast-forward. If the text to replace is absent, nothing changes,
        // commit -a has nothing to commit and the Git helper fails the test.
        Git(clone, "pull", "-q");
        string f = Path.Combine(clone, "Team.amp");
        File.WriteAllText(f, File.ReadAllText(f).Replace(from, to));
        Git(clone, "commit", "-qam", "mate");
        Git(clone, "push", "-q");
    }

    static ProjectGenerator Saved(string name, string versioning, out string amp)
    {
        // Versioning is set before the project is loaded and saved, so the very first save already
        // follows it.
        TestEnv.SetReg("Settings\\General", "UseProjectVersioning", versioning);
        string dir = TestEnv.Dir(name);
        var gen = TestEnv.LoadShop(dir);
        amp = Path.Combine(dir, name + ".amp");
        gen.Save(amp);
        Assert.Equal("", gen.ProjErr);
        return gen;
    }

    /// <summary>Answers the prompt titled title with text, through the dialog, once it shows.</summary>
    static void Answer(string title, string text)
    {
        var t = new Timer { Interval = 200 };
        t.Tick += (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title);
            if (f == null) return;
            t.Stop();
            f.Controls.OfType<TextBox>().First().Text = text;
            ((Button)f.AcceptButton).PerformClick();
        };
        t.Start();
    }

    [Fact]
    public void VersionsCommitListAndReset()
    {
        // Versioning is on, so this first save makes the first commit and the save below makes the
        // second, which the count of 2 confirms.
        var gen = Saved(Unique("Ver"), "1", out string amp);
        gen.SetV("ProjName", "SecondName");
        gen.Save(amp);
        Assert.Equal("", gen.ProjErr);
        Assert.Equal(2, gen.GetProjectCommits(amp, 0));
        Assert.Equal("", gen.ProjErr);
        // The repository copy is the only file with the project's file name under the backup
        // folder. Appending to it leaves an uncommitted change that the reset has to overwrite.
        File.AppendAllText(Directory.GetFiles(AGPVars.BackupFolder, Path.GetFileName(amp), SearchOption.AllDirectories).Single(), "local");
        // Index 1 is the earlier commit, from the first save: after resetting to it, the renamed
        // project name is gone from the file.
        Assert.True(gen.ResetProjectToCommit(amp, gen.Project._ProjectCommits[1].CommitId), gen.ProjErr);
        Assert.DoesNotContain("SecondName", File.ReadAllText(amp));
    }

    [Fact]
    public void TeamPushFetchPullSync()
    {
        string url = BareRepo(), clone = TestEnv.Dir("clone");
        // An encryption key is registered under the project's file name before that project is
        // saved and pushed.
        TestEnv.SetReg("Settings\\EncryptionKeys", "Team.amp", "k1");
        // The name is fixed to "Team" because Edit works on the clone's Team.amp.
        var gen = Saved("Team", "1", out string amp);
        gen.SetV("GitRemoteUrl", url);
        // Fetch reports the difference as a count and an arrow per direction, such as "1↓ 1↑".
        // Against the empty remote it gives only "↑", and it gives "" once both sides are in step.
        Assert.Equal("↑", gen.FetchProjectFromGit(amp));
        // Pulling from the still-empty remote succeeds, and the push below then publishes the
        // first commit.
        Assert.True(gen.PullProjectFromGit(amp), gen.ProjErr);
        Assert.True(gen.PushProjectToGit(amp), gen.ProjErr);
        Git(clone, "clone", "-q", url, ".");
        Edit(clone, "FldCaption=\"note\"", "FldCaption=\"Remark\"");
        gen.SetV("ProjName", "LocalName");
        gen.Save(amp);
        // The teammate's caption edit and the local rename are one commit each on separate
        // histories, giving one incoming and one outgoing commit.
        Assert.Equal("1↓ 1↑", gen.FetchProjectFromGit(amp));
        // Sync merges both histories and pushes the result, so the teammate's next pull sees both
        // changes in one file.
        Assert.True(gen.SyncProjectToGit(amp), gen.ProjErr);
        Git(clone, "pull", "-q");
        string merged = File.ReadAllText(Path.Combine(clone, "Team.amp"));
        Assert.Contains("Remark", merged);
        Assert.Contains("LocalName", merged);
        Edit(clone, "FldCaption=\"amount\"", "FldCaption=\"Total\"");
        // Only the teammate changed anything this time, so fetch shows just "1↓", and after the
        // pull fetch gives "" with no error.
        Assert.Equal("1↓", gen.FetchProjectFromGit(amp));
        Assert.True(gen.PullProjectFromGit(amp), gen.ProjErr);
        Assert.Equal("", gen.FetchProjectFromGit(amp));
        Assert.Equal("", gen.ProjErr);
        // Resetting to "head" keeps the pulled state, so the teammate's "Total" caption is still
        // in the file.
        Assert.True(gen.ResetProjectToCommit(amp, "head"), gen.ProjErr);
        Assert.Contains("Total", File.ReadAllText(amp));
    }

    [Fact]
    public void VersioningOffSavesWithoutCommitsOrVersions()
    {
        var gen = Saved(Unique("Off"), "0", out string amp);
        Assert.False(gen.UseProjectVersioning());
        Assert.False(gen.IsDirty());
        // CommitProject and ResetProjectToCommit refuse with different messages while versioning
        // is off, and no commits are listed.
        Assert.False(gen.CommitProject(amp, true));
        Assert.Equal("Please enable Use project versioning", gen.ProjErr);
        Assert.Equal(0, gen.GetProjectCommits(amp, 0));
        Assert.False(gen.ResetProjectToCommit(amp, "head"));
        Assert.Equal("Project versioning is not enabled", gen.ProjErr);
    }

    [Fact]
    public void RemoteMustBeHttpAndReachable()
    {
        string name = Unique("Bad");
        TestEnv.SetReg("Settings\\EncryptionKeys", name + ".amp", "k1");
        var gen = Saved(name, "1", out string amp);
        Assert.False(gen.PushProjectToGit(amp));
        Assert.Equal("Remote Git URL is empty", gen.ProjErr);
        // Pull reports the missing project file before looking at the empty URL.
        Assert.False(gen.PullProjectFromGit(amp + ".none"));
        Assert.Equal("Project file is not found", gen.ProjErr);
        // The URL must use HTTP: a well-formed ssh URL is still rejected as invalid.
        gen.SetV("GitRemoteUrl", "ssh://127.0.0.1/git/x.git");
        Assert.False(gen.SyncProjectToGit(amp));
        Assert.Equal("Remote Git URL is invalid", gen.ProjErr);
        gen.SetV("GitRemoteUrl", "http://127.0.0.1:8765/git/" + Unique("missing") + ".git");
        Assert.False(gen.PushProjectToGit(amp));
        Assert.StartsWith("Error in repository", gen.ProjErr);
        // Fetch returns "" both when in step and on a repository error, so callers must check
        // ProjErr to tell the two apart.
        Assert.Equal("", gen.FetchProjectFromGit(amp));
        Assert.StartsWith("Error in repository", gen.ProjErr);
    }

    [Fact]
    public void CommitSkipsUnchangedAndAsksMessage()
    {
        var gen = Saved(Unique("Msg"), "1", out string amp);
        // Committing with nothing changed since the last save returns false but sets no error.
        Assert.False(gen.CommitProject(amp, true));
        Assert.Equal("", gen.ProjErr);
        // A GitCommitMessage of "1" makes the save prompt for a message, so Answer has to be armed
        // before that Save, whose prompt it then fills.
        gen.SetV("GitCommitMessage", "1");
        Answer("Commit project", "Fix|ed");
        gen.Save(amp);
        // Two commits exist, one from the first save and one from this save, yet only one is
        // listed when the second argument is 1.
        Assert.Equal(1, gen.GetProjectCommits(amp, 1));
        var c = gen.Project._ProjectCommits[0];
        // The "|" in the typed message is stored as "-".
        Assert.Equal("Fix-ed", c.Message);
        Assert.Equal(AGPVars.ProductFullMetaVersion, c.Version);
        // An id of forty zeros matches no commit, so the reset fails.
        Assert.False(gen.ResetProjectToCommit(amp, new string('0', 40)));
    }

    [Fact]
    public void CommitsListedForUnloadedProjectAndItsRepositoryCopy()
    {
        string name = Unique("Copy");
        var gen = Saved(name, "1", out string amp);
        gen.SetV("ProjName", "Two");
        gen.Save(amp);
        // DeleteProj unloads the project. Listing commits by file still finds both commits and
        // does not load the project again.
        gen.DeleteProj();
        Assert.Equal(2, gen.GetProjectCommits(amp, 0));
        Assert.False(gen.ProjInit);
        // The copy inside the backup repository is found by its file name, and listing commits for
        // that path also gives 2.
        string copy = Directory.GetFiles(AGPVars.BackupFolder, name + ".amp", SearchOption.AllDirectories).Single();
        gen.DeleteProj();
        Assert.Equal(2, gen.GetProjectCommits(copy, 0));
    }

    [Fact]
    public void BackupsRotateUpToMaxCount()
    {
        TestEnv.SetReg("Settings\\General", "MaxProjectBackupCount", "2");
        string name = Unique("Rot");
        // Versioning is off here, so rotation is tested apart from commits.
        var gen = Saved(name, "0", out string amp);
        foreach (string n in new[] { "NameB", "NameC", "NameD" })
        {
            gen.SetV("ProjName", n);
            gen.Save(amp);
        }
        // Backups are named name(i).amp. After the saves A, B, C and D with a cap of 2, (1) holds
        // C, the file before the last save, (2) holds B, and (3) is never made.
        Func<int, string> bak = i => Path.Combine(AGPVars.BackupFolder, name + "(" + i + ").amp");
        Assert.Contains("NameC", File.ReadAllText(bak(1)));
        Assert.Contains("NameB", File.ReadAllText(bak(2)));
        Assert.False(File.Exists(bak(3)));
    }
}
