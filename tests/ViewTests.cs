/*
 * Exercises how the generator loads and keeps in step views, custom views, custom fields and
 * reports over the shop database from TestEnv.LoadShop, using T and Names imported from
 * DatabaseTests. Each test builds its own folder and generator. The asserts follow captions set on
 * source fields into derived tables, failures reported through ProjErr or TblCustomError, and
 * failed changes leaving earlier state in place.
 */
using System;
using System.IO;
using EW;
using Xunit;
using static DatabaseTests;

public class ViewTests
{

    /// <summary>
    /// The third column is customers.name aliased as cust; tests derive variants by text
    /// replacement.
    /// </summary>
    const string Join = "SELECT o.id, o.amount, name AS cust FROM orders o JOIN customers c ON c.id = o.customer_id";

    [Fact]
    public void LoadViewCopiesSourceSettings()
    {
        string dir = TestEnv.Dir("view");
        var gen = TestEnv.LoadShop(dir);
        T(gen, "customers").FieldItem("name").FldCaption = "Customer";
        string sql = "SELECT id, name FROM customers WHERE email IS NOT NULL";
        // The view is created in the SQLite file after loading, so LoadView reads it from the live
        // database.
        TestEnv.Sqlite(Path.Combine(dir, "shop.db"), "CREATE VIEW mailable AS " + sql);
        gen.LoadView("mailable", sql, true);
        var v = T(gen, "mailable");
        // The caption set on customers.name carries into the view, while the next line shows no
        // custom SQL or source table is kept for it.
        Assert.Equal(("", "VIEW", "Customer"), (gen.ProjErr, v.TblType, v.FieldItem("name").FldCaption));
        Assert.Equal("", v.TblCustomSQL + v.FieldItem("name").FldSourceTable);
    }

    [Fact]
    public void CustomViewJoinSyncAndChangeToView()
    {
        string dir = TestEnv.Dir("cv");
        var gen = TestEnv.LoadShop(dir);
        T(gen, "customers").FieldItem("name").FldCaption = "Customer";
        // This variant selects o.id and c.id, two columns named id, so loading fails and no table
        // is added.
        gen.LoadCustomView("dup", Join.Replace("name AS cust", "c.id"), false);
        Assert.StartsWith("Columns with same field name: id.", gen.ProjErr);
        Assert.False(gen.Project.DB.TableExist("dup"));
        gen.LoadCustomView("cv", Join, true);
        var cv = T(gen, "cv");
        Assert.Equal(("", "CUSTOMVIEW", "id,amount,cust"), (gen.ProjErr, cv.TblType, Names(cv)));
        var cust = cv.FieldItem("cust");
        // The aliased column maps back to customers.name and takes its caption.
        Assert.Equal(("customers", "name", true, "Customer"), (cust.FldSourceTable, cust.FldSourceField, cust.FldAlias, cust.FldCaption));

        cv.TblCustomSQL = "SELECT nope FROM orders";
        gen.SyncCustom("cv");
        // A failed sync records an error naming the bad column but keeps the three existing
        // fields.
        Assert.Equal((true, 3), (cv.TblCustomError.Contains("nope"), cv.FieldCount));
        // Conversion is refused while the custom view still has an error.
        Assert.False(gen.ChangeCustomViewToView("cv", "orders"));
        Assert.Equal("Custom view has error.", gen.ProjErr);
        cv.TblCustomSQL = Join.Replace("o.amount", "o.note");
        gen.SyncCustom("cv");
        // After a good sync the fields follow the new select order, and the same cust object keeps
        // its caption.
        Assert.Equal(("id,cust,note", "Customer", ""), (Names(cv), cust.FldCaption, cv.TblCustomError));

        TestEnv.Sqlite(Path.Combine(dir, "shop.db"), "CREATE VIEW order_names AS " + cv.TblCustomSQL);
        // Conversion renames the existing table object rather than creating a new one, sets type
        // VIEW and clears its SQL.
        Assert.True(gen.ChangeCustomViewToView("cv", "order_names"));
        Assert.Same(cv, T(gen, "order_names"));
        Assert.Equal(("VIEW", "", "Customer"), (cv.TblType, cv.TblCustomSQL, cust.FldCaption));

        gen.LoadCustomView("Customers", "SELECT nope FROM customers", false);
        // Loading a custom view under an existing table's name with bad SQL leaves the original
        // four-field customers table in place.
        Assert.Contains(gen.Project.DB._Tables, t => t.TblName.ToLower() == "customers" && t.FieldCount == 4);
    }

    [Fact]
    public void CustomFieldLoadChangeUnload()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("cf"));
        var orders = T(gen, "orders");
        Assert.True(gen.LoadCustomField("orders", "twice", "amount * 2"), gen.ProjErr);
        var f = orders.FieldItem("twice");
        // Sequence 5 follows the four physical columns of orders.
        Assert.Equal((true, 5), (f.FldIsCustom, f.FldSeq));
        Assert.True(gen.ChangeCustomField("orders", "twice", "note"), gen.ProjErr);
        Assert.Equal(("note", 203, "TEXTAREA"), (f.FldSQL, f.FldType, f.FldHtmlTag));
        Assert.False(gen.ChangeCustomField("orders", "twice", "nope"));
        // A rejected change leaves the previous expression and type untouched.
        Assert.Equal((203, "note"), (f.FldType, f.FldSQL));
        Assert.False(gen.LoadCustomField("orders", "bad", "nope + 1") || orders.FieldExist("bad"));
        // Only custom fields can be unloaded; a physical column is refused with a message.
        Assert.False(gen.UnloadCustomField("orders", "note"));
        Assert.Equal("Field 'note' is not a custom field.", gen.ProjErr);
        Assert.True(gen.UnloadCustomField("orders", "twice"));
        Assert.False(orders.FieldExist("twice"));
    }

    [Fact]
    public void SyncReportFollowsSource()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("rpt"));
        var db = gen.Project.DB;
        db.AddTable("rpt");
        var r = db.TableItem("rpt");
        r.TblType = "REPORT";
        r.TblRptSrc = "orders";
        gen.SyncReport("rpt");
        // The first sync copies every source field in source order.
        Assert.Equal("id,customer_id,amount,note", Names(r));
        gen.LoadCustomField("orders", "twice", "amount * 2");
        db.TableItem("orders").DeleteField("note");
        r.FieldItem("amount").FldCaption = "Sum";
        gen.SyncReport("rpt");
        // Resyncing drops the deleted note, adds the custom field twice and keeps the caption
        // edited on the report.
        Assert.Equal(("id,customer_id,amount,twice", "Sum", ""), (Names(r), r.FieldItem("amount").FldCaption, r.TblCustomError));
        db.TableItem("orders").TblCustomError = "broken";
        gen.SyncReport("rpt");
        // Any error on the source table is reported on the report as a fixed message.
        Assert.Equal("Source Table Error", r.TblCustomError);
        r.TblRptSrc = "gone";
        gen.SyncReport("rpt");
        // A missing source sets an error but keeps the report's four existing fields.
        Assert.Equal(("Source Table not found", 4), (r.TblCustomError, r.FieldCount));
    }
}
