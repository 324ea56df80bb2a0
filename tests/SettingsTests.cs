/*
 * Tests named settings and defaults. GetV and SetV go through real project properties, a list of
 * named properties, or a settings file named in the registry, converting values to their types.
 * Defaults are read from the registry, fixed values and a platform file, and SaveDefault writes
 * them back. Each test deletes its registry values in a finally block so other tests see no
 * leftovers.
 */
using System;
using System.IO;
using EW;
using Microsoft.Win32;
using Xunit;

public class SettingsTests
{
    static void DelReg(string section, params string[] names)
    {
        // The key is opened writable so values can be deleted. A missing key is skipped, and a
        // missing value is ignored because DeleteValue is called with false.
        using (var k = Registry.CurrentUser.OpenSubKey(TestEnv.RegBase + section, true))
            if (k != null)
                foreach (string n in names) k.DeleteValue(n, false);
    }

    static object Reg(string section, string name)
    {
        // This gives null when either the key or the value is missing.
        using (var k = Registry.CurrentUser.OpenSubKey(TestEnv.RegBase + section))
            return k?.GetValue(name);
    }

    static string SettingFile(string name, string body)
    {
        string f = Path.Combine(TestEnv.Dir("settings"), name);
        File.WriteAllText(f, "<ew-setting>" + body + "</ew-setting>");
        return f;
    }

    [Fact]
    public void SettingsByName()
    {
        var gen = TestEnv.NewGen();
        Assert.True(gen.SetV("ProjName", "Shop App"));
        // ProjVar follows ProjName, with the space becoming "_": "Shop App" gives "Shop_App".
        Assert.Equal("Shop_App", gen.GetV("ProjVar"));
        Assert.True(gen.SetV("PagerStyle", "5"));
        Assert.Equal(5, gen.GetV("PagerStyle"));
        Assert.True(gen.SetV("ThemeColor", "red"));
        Assert.True(gen.SetV("ThemeFont", "Arial"));
        Assert.Equal("red", gen.GetV("ThemeColor"));
        // StartV lists, comma-joined, the setting names that start with the given text.
        Assert.Equal("ThemeColor,ThemeFont", gen.StartV("Theme"));
        Assert.True(gen.IsDirty());
        TestEnv.SetReg("Settings\\General", "TaFolder", "%AppFolder%\\x");
        // %AppFolder% in a registry value is replaced by the app data folder.
        Assert.Equal(AGPVars.AppDataFolder + "\\x", gen.ReadRegValue("HKCU", TestEnv.RegBase + "Settings\\General", "TaFolder"));
        DelReg("Settings\\General", "TaFolder");
        AGPVars.p_projtrace = "";
        gen.AddTrace("a");
        gen.AddTrace("b");
        // Trace lines are joined with Environment.NewLine.
        Assert.Equal("a" + Environment.NewLine + "b", AGPVars.p_projtrace);
        // AddProj starts a fresh project: the theme value is gone and PagerStyle is back to its
        // default of 2.
        gen.AddProj("Other");
        Assert.Equal("", gen.GetV("ThemeColor"));
        Assert.Equal(2, gen.GetV("PagerStyle"));
        gen.DeleteProj();
        Assert.Equal("", gen.GetV("ProjName"));
    }

    [Fact]
    public void SetVConvertsToThePropertyOrKeepsTheNamedSettingsType()
    {
        var gen = TestEnv.NewGen();
        Assert.False(gen.SetV("PagerStyle", "abc"));
        // Both calls return false: "abc" does not convert to PagerStyle's type, and CommitCount
        // does not accept 3.
        Assert.False(gen.SetV("CommitCount", 3));
        Assert.Equal(2, gen.GetV("PagerStyle"));
        gen.Project.Properties.Add(new AGPProject.AGProperty { Id = "ProjName", Value = "listed" });
        // A listed entry with the same Id does not shadow the real property, so GetV returns the
        // value set through SetV.
        gen.SetV("ProjName", "real");
        Assert.Equal("real", gen.GetV("ProjName"));
        gen.SetV("ShowIcons", true);
        gen.SetV("Rows", 5);
        // The first value fixes the entry's type as Integer, and the later string "7" keeps that
        // type. A boolean true is stored as "1".
        gen.SetV("Rows", "7");
        var rows = gen.Project.Properties.Find(p => p.Id == "Rows");
        Assert.Equal("Integer", rows.Type);
        Assert.Equal("1", gen.GetV("ShowIcons"));
        int n = gen.Project.Properties.Count;
        // An unknown name reads as "" and adds no entry.
        Assert.Equal("", gen.GetV("NoSuchSetting"));
        Assert.Equal(n, gen.Project.Properties.Count);
        Assert.Equal("", gen.StartV("theme"));
    }

    [Fact]
    public void NamedSettingsFallBackToTheSettingsFile()
    {
        TestEnv.SetReg("Settings\\General", "ConfigFile", SettingFile("settings.xml",
            "<section id=\"Project\"><setting id=\"AppName\" type=\"String\" value=\"Default App\"/><setting id=\"UseIcons\" type=\"Boolean\" value=\"0\"/></section>" +
            "<section id=\"Theme\"><setting id=\"ThemeSize\" type=\"Integer\" value=\"\"/></section>"));
        try
        {
            var gen = TestEnv.NewGen();
            // With no value set, the value comes from the settings file, and setting AppName adds
            // no listed entry.
            Assert.Equal("Default App", gen.GetV("AppName"));
            int n = gen.Project.Properties.Count;
            gen.SetV("AppName", "Mine");
            Assert.Equal("Mine", gen.GetV("AppName"));
            Assert.Equal(n, gen.Project.Properties.Count);
            gen.SetV("UseIcons", "true");
            // Values take the file's declared types: "true" for a Boolean is stored as "1", and
            // "12" for an Integer reads as 12.
            Assert.Equal("1", gen.GetV("UseIcons"));
            gen.SetV("ThemeSize", "12");
            Assert.Equal(12, gen.GetV("ThemeSize"));
        }
        finally
        {
            DelReg("Settings\\General", "ConfigFile");
        }
    }

    [Fact]
    public void LoadDefaultTakesRegistryThenFixedValuesThenPlatformFile()
    {
        TestEnv.SetReg("Settings\\Project", "ProjName", "FromReg");
        TestEnv.SetReg("Settings\\Project", "Destination", "/tmp/out");
        TestEnv.SetReg("Settings\\Project", "MultiLanguage", "True");
        TestEnv.SetReg("Settings\\Project", "RemoteData", "maybe");
        TestEnv.SetReg("Settings\\Project", "AutoBrowse", "True");
        TestEnv.SetReg("Settings\\Project", "Template", "reg.zip");
        TestEnv.SetReg("Settings\\General", "PlatformFile", SettingFile("platforms.xml",
            "<section id=\"Web\"><setting id=\"Template\" type=\"String\" value=\"plat.zip\"/></section>"));
        try
        {
            var gen = TestEnv.NewGen();
            gen.AddProj("Given");
            // The registry value wins over the name passed to AddProj. "True" gives true for
            // MultiLanguage and "maybe" gives false, while AutoBrowse stays false despite "True".
            Assert.Equal("FromReg", gen.GetV("ProjName"));
            Assert.Equal("/tmp/out", gen.GetV("Destination"));
            Assert.Equal(true, gen.GetV("MultiLanguage"));
            Assert.Equal(false, gen.GetV("RemoteData"));
            Assert.Equal(false, gen.GetV("AutoBrowse"));
            // The platform file's template replaces the one in the registry.
            Assert.Equal("plat.zip", gen.GetV("Template"));
            gen.DeleteProj();
            Assert.Equal("", gen.GetV("Destination"));
        }
        finally
        {
            DelReg("Settings\\Project", "ProjName", "Destination", "MultiLanguage", "RemoteData", "AutoBrowse", "Template");
            DelReg("Settings\\General", "PlatformFile");
        }
    }

    [Fact]
    public void SaveDefaultWritesKnownNamesAndLoadDefaultReadsThemBack()
    {
        TestEnv.SetReg("Settings\\Project", "Destination", "");
        TestEnv.SetReg("Settings\\Project", "OutputNameLCase", "False");
        TestEnv.SetReg("Settings\\Database", "DBType", "");
        try
        {
            var gen = TestEnv.NewGen();
            gen.SetV("Destination", "/tmp/site");
            gen.SetV("OutputNameLCase", true);
            gen.SaveDefault();
            Assert.Equal("/tmp/site", Reg("Settings\\Project", "Destination"));
            // Booleans are written as "True". SecTbl is not written at all, and DBType is written
            // as "" while no database is loaded.
            Assert.Equal("True", Reg("Settings\\Project", "OutputNameLCase"));
            Assert.Null(Reg("Settings\\Project", "SecTbl"));
            Assert.Equal("", Reg("Settings\\Database", "DBType"));
            // SaveDefault also writes a UserCode value.
            Assert.NotNull(Reg("Settings\\General", "UserCode"));
            gen.AddProj("");
            // A new project reads back the saved defaults.
            Assert.Equal("/tmp/site", gen.GetV("Destination"));
            Assert.Equal(true, gen.GetV("OutputNameLCase"));
            string db = TestEnv.ShopDb(TestEnv.Dir("savedefault"));
            gen.LoadDB("shop.db", "SQLITE", db, db, false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
            gen.SaveDefault();
            // Once a database is loaded, SaveDefault records its type.
            Assert.Equal("SQLITE", Reg("Settings\\Database", "DBType"));
        }
        finally
        {
            DelReg("Settings\\Project", "Destination", "OutputNameLCase");
            DelReg("Settings\\Database", "DBType");
        }
    }

    [Fact]
    public void IsDirtyAfterChangesAndCleanAfterSave()
    {
        var gen = TestEnv.NewGen();
        string file = Path.Combine(TestEnv.Dir("dirty"), "p.amp");
        gen.Save(file);
        Assert.Equal("", gen.ProjErr);
        // A saved project starts clean, and any SetV makes it dirty until the next save.
        Assert.False(gen.IsDirty());
        gen.SetV("ProjName", "Changed");
        Assert.True(gen.IsDirty());
        gen.Save(file);
        Assert.False(gen.IsDirty());
        gen.SetV("AppName", "Changed");
        Assert.True(gen.IsDirty());
    }
}
