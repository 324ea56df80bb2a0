using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EW;
using MySqlConnector;
using Xunit;

public class DatabaseTests
{

    /// <summary>
    /// Opens a new connection for every statement; the default db of "" selects no database, which
    /// CREATE DATABASE and DROP DATABASE need.
    /// </summary>
    static void My(string sql, string db = "")
    {
        using (var c = new MySqlConnection("Server=127.0.0.1;User ID=dbam;Password=dbam;Database=" + db))
        using (var cmd = new MySqlCommand(sql, c)) { c.Open(); cmd.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Always loads under the name shop.db with type SQLITE and passes the file path in both path
    /// positions, so only the file on disk changes between calls.
    /// </summary>
    static void LoadFile(ProjectGenerator g, string f) => g.LoadDB("shop.db", "SQLITE", f, f, false, "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");

    internal static AGPTable T(ProjectGenerator g, string name) => g.Project.DB.TableItem(name);

    internal static string Names(AGPTable t) => string.Join(",", t._Fields.Select(f => f.FldName));

    [Fact]
    public void LoadDBReadsSqliteSchema()
    {
        string dir = TestEnv.Dir("db");
        var gen = TestEnv.NewGen();
        LoadFile(gen, Path.Combine(dir, "none.db"));
        // A missing file must leave an error and no database counted.
        Assert.True(gen.ProjErr != "" && gen.DBCnt == 0);
        LoadFile(gen, TestEnv.ShopDb(dir));
        Assert.Equal(("", 1, true), (gen.ProjErr, gen.DBCnt, gen.ProjInit));
        var t = T(gen, "customers");
        Assert.Equal(("id,name,email,born", "id"), (Names(t), t.TblKey));
        Assert.True(t.TblLoaded && t.FieldItem("id").FldAutoIncrement && t.FieldItem("name").FldReq);
        LoadFile(gen, Path.Combine(dir, "shop.db"));
        // After a successful load, any further LoadDB is refused with this message rather than
        // replacing the schema.
        Assert.Equal("Database already loaded.", gen.ProjErr);
    }

    [Fact]
    public void LoadDBAndLoadDBMySQLOnMariaDb()
    {
        // The 8-hex-digit Guid suffix gives each run its own database, so parallel or aborted runs
        // do not collide.
        string db = "dbam_t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        My("CREATE DATABASE " + db);
        try
        {
            My("CREATE TABLE items (id INT AUTO_INCREMENT PRIMARY KEY, code VARCHAR(20), kind ENUM('a','b'))", db);
            var gen = TestEnv.NewGen();
            gen.LoadDB(db, "MYSQL", "", "", false, "", "", "127.0.0.1", "3306", "dbam", "dbam", "", "", "", "", "", "", "", "", "");
            // ENUM('a','b') becomes tag values that pair each value with itself and separate pairs
            // with a bar: a,a|b,b.
            Assert.Equal(("", "a,a|b,b"), (gen.ProjErr, T(gen, "items").FieldItem("kind").FldTagValues));
            // AddProj resets the project, so LoadDBMySQL starts from an empty schema instead of
            // hitting the already-loaded refusal.
            gen.AddProj("");
            gen.LoadDBMySQL(db, "mysql", "127.0.0.1", "3306", "dbam", "dbam", "", "", "", "");
            Assert.Equal(("", "id,code,kind"), (gen.ProjErr, Names(T(gen, "items"))));
        }
        finally { My("DROP DATABASE " + db); }
    }

    [Fact]
    public void DynamicLoadRegistersTablesAndLoadsOnRequest()
    {
        var gen = TestEnv.NewGen();
        // Must be set before loading; it makes LoadDB only register tables, which have no fields
        // and are not marked for generation.
        gen.Project.DynamicLoadDB = true;
        string file = TestEnv.ShopDb(TestEnv.Dir("dyn"));
        LoadFile(gen, file);
        var t = T(gen, "orders");
        Assert.False(t.TblLoaded || t.TblGen || t.FieldCount > 0);
        gen.LoadTable("orders");
        Assert.Equal(("", true, 4, true), (gen.ProjErr, t.TblLoaded, t.FieldCount, gen.Project.MenuHasTable("", "orders")));
        TestEnv.Sqlite(file, "CREATE TABLE pay (id INTEGER)", "ALTER TABLE customers ADD COLUMN x INT", "ALTER TABLE orders ADD COLUMN y INT");
        // Three schema changes on disk give a CheckDB count of 2 here.
        Assert.Equal(2, gen.CheckDB());
        gen.SynchronizeDB(false);
        // Synchronising adds y to the loaded orders table (4 to 5 fields), while the new pay table
        // is registered but stays unloaded.
        Assert.Equal((5, false), (t.FieldCount, T(gen, "pay").TblLoaded));
        gen.UnLoadTable("orders");
        Assert.Equal(("", false, 0, false), (gen.ProjErr, t.TblLoaded, t.FieldCount, gen.Project.MenuHasTable("", "orders")));
    }

    [Fact]
    public void LoadDatabaseNamesOnMariaDb()
    {
        var gen = TestEnv.NewGen();
        string names = gen.LoadDatabaseNames("MYSQL", "127.0.0.1", "3306", "dbam", "dbam", "", "", "", "");
        Assert.Equal("", gen.ProjErr);
        Assert.Contains("information_schema", names.Split(new[] { "\r\n" }, StringSplitOptions.None));
        names = gen.LoadDatabaseNames("MYSQL", "127.0.0.1", "3306", "dbam", "wrong", "", "", "", "");
        Assert.True(names == "" && gen.ProjErr != "");
    }

    [Fact]
    public void LoadPicksUpAChangedDatabase()
    {
        TestEnv.SetReg("Settings\\General", "UseProjectVersioning", "1");
        string dir = TestEnv.Dir("open"), amp = Path.Combine(dir, "shop.amp");
        var old = TestEnv.LoadShop(dir);
        old.SetV("ProjName", Path.GetFileName(dir));
        T(old, "customers").FieldItem("email").FldCaption = "Mail";
        old.Save(amp);
        TestEnv.Sqlite(Path.Combine(dir, "shop.db"), "ALTER TABLE customers RENAME COLUMN email TO mail",
            "ALTER TABLE customers ADD COLUMN phone VARCHAR(20)", "ALTER TABLE orders DROP COLUMN note");
        // CheckDB reports the rename, the added column and the dropped column (4 in total) without
        // marking the project dirty.
        Assert.Equal(("", 4, false), (old.ProjErr, old.CheckDB(), old.IsDirty()));
        var gen = TestEnv.NewGen();
        gen.Load(amp, false);
        // Loading with false keeps the saved field list, email included, without comparing against
        // the changed schema.
        Assert.Equal(("", "id,name,email,born"), (gen.ProjErr, Names(T(gen, "customers"))));
        gen.DeleteProj();
        string asked = "";
        // Load(amp, true) blocks inside modal dialogs; a WinForms timer still ticks during their
        // message loop, so it answers them from inside.
        var timer = new Timer { Interval = 200, Enabled = true };
        timer.Tick += (s, e) =>
        {
            // Maps mail to the old email field; answers Update, OK or Yes
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                // Only the grandchildren of each form are searched, that is controls inside the
                // form's direct child containers.
                var all = f.Controls.Cast<Control>().SelectMany(x => x.Controls.Cast<Control>()).ToList();
                all.OfType<ComboBox>().Take(1).ToList().ForEach(b => b.SelectedItem = "email");
                all.OfType<Button>().Where(b => b.Text == "Update" || b.Text == "OK" || b.Text == "Yes").ToList().ForEach(b => { asked += f.Text + ";"; b.PerformClick(); });
            }
        };
        gen.Load(amp, true);
        timer.Dispose();
        // Two dialogs are expected in this order, each recorded by its window title.
        Assert.Equal("Database changed;Table: customers - New fields found in schema;", asked);
        var c = T(gen, "customers");
        // Mapping mail to email keeps the stored caption Mail on the renamed field, and phone is
        // appended after the existing fields.
        Assert.Equal(("", "id,name,mail,born,phone", "Mail"), (gen.ProjErr, Names(c), c.FieldItem("mail").FldCaption));
        Assert.False(T(gen, "orders").FieldExist("note"));
        File.Move(Path.Combine(dir, "shop.db"), Path.Combine(dir, "moved.db"));
        // With the file gone, CheckDB gives 0 and flags the project's database error as DB.
        Assert.Equal((0, "DB"), (gen.CheckDB(), gen.Project.ProjErrDb));
        Assert.StartsWith("Load database shop.db(SQLITE) failed. Reason: ", gen.ProjErr);
    }
}
