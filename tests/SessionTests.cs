/*
 * Tests starting a generator: the working folders are created and a new project gets the defaults
 * stored in the registry. A second test checks that finalizing an abandoned generator leaves a
 * live generator's project in place.
 */
using System;
using System.IO;
using EW;
using Xunit;

public class SessionTests
{
    [Fact]
    public void StartMakesFoldersAndANewProjectWithTheUsersDefaults()
    {
        TestEnv.SetReg("Settings\\Project", "ProjName", "Defaulted");
        var gen = TestEnv.NewGen();
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        Assert.True(Directory.Exists(Path.Combine(docs, "DBAppMaker", "Backup")));
        Assert.True(Directory.Exists(Path.Combine(docs, "DBAppMaker", "Report")));
        Assert.True(Directory.Exists(Path.Combine(TestEnv.Work, "appdata")));
        Assert.NotNull(gen.Project);
        // A new generator starts with no database loaded.
        Assert.Equal(0, gen.DBCnt);
        Assert.Equal("Defaulted", gen.GetV("ProjName"));
        TestEnv.SetReg("Settings\\Project", "ProjName", "");
    }

    [Fact]
    public void AnOlderGeneratorFinalizedLeavesTheLiveProject()
    {
        ((Action)(() => new ProjectGenerator()))();
        // The first generator is built and dropped inside a lambda. The forced collection and wait
        // below run its finalizer while this generator is alive.
        var gen = TestEnv.NewGen();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.NotNull(gen.Project);
    }
}
