// Shared set-up for the tests: the settings the product's installer would write (pointing at the
// stand-in install tree in stubs/), a fresh app-data folder, and small helpers to make databases.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using EW;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string Install = Path.Combine(Root, "stubs", "install");
    public static readonly string Work = Path.Combine(Path.GetTempPath(), "dbam-tests-" + Process.GetCurrentProcess().Id);
    public static readonly string RegBase;

    static TestEnv()
    {
        var v = FileVersionInfo.GetVersionInfo(typeof(ProjectGenerator).Assembly.Location);
        RegBase = $"Software\\DBAppMaker\\{v.FileMajorPart}.{v.FileMinorPart}\\";
        Directory.CreateDirectory(Work);
        SetReg("Settings\\General", "InstallPath", Install);
        SetReg("Settings\\General", "AppDataPath", Path.Combine(Work, "appdata"));
        SetReg("Extensions", "ExtensionsFolder", Path.Combine(Install, "extensions"));
    }

    static string FindRoot([CallerFilePath] string file = "")
    {
        return Path.GetDirectoryName(Path.GetDirectoryName(file));
    }

    public static void SetReg(string section, string name, object value)
    {
        using (var k = Registry.CurrentUser.CreateSubKey(RegBase + section))
            k.SetValue(name, value);
    }

    /// <summary>A new generator, kept from finalizing: its finalizer clears the shared project of later tests.</summary>
    public static ProjectGenerator NewGen()
    {
        var gen = new ProjectGenerator();
        GC.SuppressFinalize(gen);
        return gen;
    }

    /// <summary>A new folder under the run's work folder.</summary>
    public static string Dir(string name)
    {
        string d = Path.Combine(Work, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Makes a SQLite file from the statements given.</summary>
    public static string Sqlite(string file, params string[] sql)
    {
        using (var c = new SqliteConnection("Data Source=" + file))
        {
            c.Open();
            foreach (string s in sql)
                using (var cmd = new SqliteCommand(s, c))
                    cmd.ExecuteNonQuery();
        }
        return file;
    }

    /// <summary>The shop database most tests load: customers and orders.</summary>
    public static string ShopDb(string folder)
    {
        return Sqlite(Path.Combine(folder, "shop.db"),
            "CREATE TABLE customers (id INTEGER PRIMARY KEY AUTOINCREMENT, name VARCHAR(50) NOT NULL, email VARCHAR(100), born DATE)",
            "CREATE TABLE orders (id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER NOT NULL, amount NUMERIC(10,2), note TEXT)",
            "INSERT INTO customers (name, email) VALUES ('Ann', 'ann@example.com')");
    }

    /// <summary>A generator with the shop database loaded as the main database.</summary>
    public static ProjectGenerator LoadShop(string folder)
    {
        var gen = NewGen();
        string db = ShopDb(folder);
        gen.LoadDB("shop.db", "SQLITE", db, db, false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
        return gen;
    }
}
