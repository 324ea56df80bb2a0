/*
 * Tests saving and loading project files. Save validates the project, writes the file, rotates
 * numbered backups, commits to the backup repository and fills derived values. A full round trip
 * through a fresh generator is checked, older and .dbp files are converted on load, and the
 * project is exported as JSON. The constructor runs for every test, so versioning is on throughout
 * this class.
 */
using System;
using System.IO;
using EW;
using Newtonsoft.Json.Linq;
using Xunit;

public class ProjectFileTests
{
    static readonly string Backup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DBAppMaker", "Backup");

    public ProjectFileTests() { TestEnv.SetReg("Settings\\General", "UseProjectVersioning", "1"); }

    static string NewName() { return "p" + Guid.NewGuid().ToString("N").Substring(0, 8); }

    [Fact]
    public void SaveValidatesWritesRotatesAndCommits()
    {
        string d = TestEnv.Dir("save"), name = NewName(), f = Path.Combine(d, name + ".amp");
        var gen = TestEnv.LoadShop(d);
        gen.Project.ProjName = "My Shop";
        gen.AddMasterDetail("customers", "orders");
        gen.AddMasterDetailRelation("customers", "orders", "id", "gone");
        TestEnv.SetReg("Settings\\General", "MaxProjectBackupCount", "2");
        // Four saves with a cap of 2, then a changed save: backup (1) holds the file from before
        // the last save, so it lacks "Second", (2) exists and (3) is never created.
        for (int i = 0; i < 4; i++)
            gen.Save(f);
        gen.SetV("AppName", "Second");
        gen.Save(f);
        // The cap is cleared straight after the saves so later tests are not limited by it.
        TestEnv.SetReg("Settings\\General", "MaxProjectBackupCount", "");
        Assert.Equal("", gen.Project.ProjErr);
        Assert.False(gen.IsDirty());
        Assert.Contains("Second", File.ReadAllText(f));
        Assert.DoesNotContain("Second", File.ReadAllText(Path.Combine(Backup, name + "(1).amp")));
        Assert.True(File.Exists(Path.Combine(Backup, name + "(2).amp")));
        Assert.False(File.Exists(Path.Combine(Backup, name + "(3).amp")));
        // The app id comes from the project name: "My Shop" ends as "my_shop" after a fixed
        // prefix.
        Assert.Equal("com.ralmezo.my_shop", gen.GetV("AppId"));
        // Saving drops the master-detail link whose relation names the missing field "gone".
        Assert.Empty(gen.Project.MasterDetails);
        // The commit at the backup repository's head has an entry named after the project plus an
        // underscore.
        using (var repo = new LibGit2Sharp.Repository(Backup))
            Assert.Contains(repo.Head.Tip.Tree, e => e.Name.StartsWith(name + "_"));
    }

    [Fact]
    public void SavedProjectLoadsBackTheSame()
    {
        string d = TestEnv.Dir("trip"), f = Path.Combine(d, NewName() + ".amp");
        var gen = TestEnv.LoadShop(d);
        string x = TestEnv.Sqlite(Path.Combine(d, "extra.db"), "CREATE TABLE notes (id INTEGER PRIMARY KEY)");
        string link = gen.LoadLinkDB("extra.db", "SQLITE", x, x, false, "", "", "", "", "", "", "", "", "", "");
        gen.Project.ProjName = "Trip";
        gen.SetV("AppName", "Trip App");
        gen.Project.DB.TableItem("orders").FieldItem("note").FldCaption = "Note";
        gen.AddExtension("API", "", "API.xml");
        gen.SetExtFldAtt("API", "orders", "note", "ApiVisible", false);
        gen.AddCustomScript("server", "table", "Row_Inserting", "", "orders", "", "x < 1 && y;");
        gen.AddMasterDetail("customers", "orders");
        gen.AddMasterDetailRelation("customers", "orders", "id", "customer_id");
        gen.SaveLocale("en-US", "{\"currency_symbol\":\"E\"}");
        gen.Save(f);

        var g = TestEnv.NewGen();
        g.Load(f, false);
        Assert.Equal("", g.Project.ProjErr);
        // Tables load back in their saved order, customers then orders.
        Assert.Equal(new[] { "customers", "orders" }, g.Project.DB._Tables.ConvertAll(t => t.TblName));
        Assert.Equal("Note", g.Project.DB.TableItem("orders").FieldItem("note").FldCaption);
        Assert.Equal("Trip|Trip App|extra.db", g.Project.ProjName + "|" + g.GetV("AppName") + "|" + g.Project.LinkDBItem(link).DBName);
        Assert.Equal(false, g.GetExtFldAtt("API", "orders", "note", "ApiVisible"));
        Assert.Equal("x < 1 && y;", g.GetCustomScript("server", "table", "Row_Inserting", "", "orders", ""));
        Assert.Equal("customer_id", g.Project.MasterDetailItem("customers", "orders").Relations[0].DetailField);
        Assert.Contains("\"currency_symbol\":\"E\"", g.LoadLocale("en-US"));
        // Loading again into a generator that already holds that file sets "Project already
        // loaded." in ProjErr.
        g.Load(f, false);
        Assert.Equal("Project already loaded.", g.Project.ProjErr);
    }

    [Fact]
    public void LoadConvertsOlderAndForeignFiles()
    {
        string d = TestEnv.Dir("conv");
        Func<string, string> P = n => Path.Combine(d, n);
        var gen = TestEnv.LoadShop(d);
        string ver = gen.Project.Version;
        gen.Project.ProjID = "P1";
        gen.Project.Template = P("shop.db");
        gen.Save(P("old.amp"));
        // The saved file is stamped with an older version and given an extra AppName attribute,
        // and the result is copied to four files.
        string old = File.ReadAllText(P("old.amp")).Replace("Version=\"" + ver + "\"", "Version=\"2023.1.0\" AppName=\"Legacy\"");
        foreach (string n in new[] { "old.amp", "bad.amp", "old.dbp", "bad.dbp" })
            File.WriteAllText(P(n), old);
        var g = TestEnv.NewGen();
        // Loading the older file reads the extra value and marks the project dirty. It also writes
        // a converted copy named old-<current version>.amp next to it.
        g.Load(P("old.amp"), false);
        Assert.Equal("Legacy", g.GetV("AppName"));
        Assert.True(g.IsDirty());
        Assert.Contains("Version=\"" + ver + "\"", File.ReadAllText(P("old-" + ver + ".amp")));
        g = TestEnv.NewGen();
        g.Load(P("old.dbp"), false);
        Assert.Equal(2, g.Project.DB.TableCount);

        // A directory at the converted copy's path blocks writing it. The load still succeeds with
        // no error at the current version and is not dirty.
        Directory.CreateDirectory(P("bad-" + ver + ".amp"));
        g = TestEnv.NewGen();
        g.Load(P("bad.amp"), false);
        Assert.Equal("|2|" + ver + "|False", g.Project.ProjErr + "|" + g.Project.DB.TableCount + "|" + g.Project.Version + "|" + g.IsDirty());
        g = TestEnv.NewGen();
        g.Load(P("bad.dbp"), false);
        // Converting bad.dbp fails with this message.
        Assert.Equal("Unable to convert project file from 'dbp' to 'amp'.", g.Project.ProjErr);
    }

    [Fact]
    public void JsonExport()
    {
        string d = TestEnv.Dir("json"), f = Path.Combine(d, "p.json");
        var gen = TestEnv.LoadShop(d);
        gen.SaveToJsonFile(f);
        // The written file matches Json() exactly, and the tables array keeps the customers,
        // orders order.
        Assert.Equal(gen.Json(), File.ReadAllText(f));
        Assert.Equal("orders", (string)JObject.Parse(File.ReadAllText(f))["DB"]["Tables"][1]["TblName"]);
        // Saving into a missing folder sets an error that mentions that path.
        gen.SaveToJsonFile(Path.Combine(d, "none", "p.json"));
        Assert.Contains("none", gen.Project.ProjErr);
    }
}
