/*
 * Tests linking a second SQLite database into a loaded project: importing a table from it, adding
 * a custom field, syncing after schema changes or a new source file, unloading the link, and
 * copying table and field settings between tables. Link and Sync pass the database file as both of
 * the two path arguments and leave every other connection argument blank.
 */
using System;
using System.IO;
using EW;
using Xunit;
using static DatabaseTests;

public class LinkDbTests
{

    /// <summary>
    /// The link's name comes from the file name, so crm.db is linked as "crm", and "" is returned
    /// when linking fails.
    /// </summary>
    static string Link(ProjectGenerator g, string f) => g.LoadLinkDB(Path.GetFileName(f), "SQLITE", f, f, false, "", "", "", "", "", "", "", "", "", "");

    /// <summary>
    /// This re-points the existing link "crm" at the given file and re-reads its tables.
    /// </summary>
    static bool Sync(ProjectGenerator g, string f) => g.SyncLinkDB("crm", Path.GetFileName(f), "SQLITE", f, f, false, "", "", "", "", "", "", "", "", "", "");

    const string Contacts = "CREATE TABLE contacts (id INTEGER PRIMARY KEY, fullname VARCHAR(80), phone VARCHAR(20))";

    [Fact]
    public void LinkDbLoadSyncUnload()
    {
        string dir = TestEnv.Dir("link");
        var gen = TestEnv.LoadShop(dir);
        string crm = TestEnv.Sqlite(Path.Combine(dir, "crm.db"), Contacts);
        Assert.Equal("crm", Link(gen, crm));
        gen.LoadLinkTable("crm", "contacts", "crm_contacts");
        var t = T(gen, "crm_contacts");
        Assert.Equal(("", "LINKTABLE", "TABLE", "id,fullname,phone"), (gen.ProjErr, t.TblType, t.LinkTableType, Names(t)));
        // The custom field is an SQL expression over the linked table's columns.
        Assert.True(gen.LoadCustomField("crm_contacts", "upname", "upper(fullname)"), gen.ProjErr);

        t.FieldItem("phone").FldCaption = "Tel";
        TestEnv.Sqlite(crm, "ALTER TABLE contacts ADD COLUMN city VARCHAR(30)");
        gen.SyncLinkTable("crm_contacts");
        // Syncing keeps the edited caption and appends the new column city after the custom field.
        Assert.Equal(("id,fullname,phone,upname,city", "Tel"), (Names(t), t.FieldItem("phone").FldCaption));

        // crm2.db has no city column and declares phone as BOOLEAN.
        string crm2 = TestEnv.Sqlite(Path.Combine(dir, "crm2.db"), Contacts.Replace("phone VARCHAR(20)", "phone BOOLEAN"));
        Assert.True(Sync(gen, crm2), gen.ProjErr);
        // The sync moves the link's physical path to crm2.db, drops city, and keeps both the
        // custom field and the caption.
        Assert.Equal((crm2, "id,fullname,phone,upname", "Tel"), (gen.Project.LinkDBItem("crm").DBPhyPath, Names(t), t.FieldItem("phone").FldCaption));
        Assert.Equal("CHECKBOX", t.FieldItem("phone").FldHtmlTag);
        File.Delete(crm2);
        // With the file gone the sync fails, the message lands in the table's TblCustomError, and
        // all 4 fields stay.
        Assert.False(Sync(gen, crm2));
        Assert.StartsWith("Database (crm): Load link database crm2.db(SQLITE) failed.", t.TblCustomError);
        Assert.Equal(4, t.FieldCount);

        Assert.True(gen.UnloadLinkDB("crm"));
        // Unloading removes the link together with its imported table, and a second unload returns
        // false.
        Assert.False(gen.Project.LinkDBExist("crm") || gen.Project.DB.TableExist("crm_contacts") || gen.UnloadLinkDB("crm"));
        Assert.Equal("", Link(gen, Path.Combine(dir, "missing.db")));
        // A link to a missing file adds no entry and leaves an error.
        Assert.False(gen.ProjErr == "" || gen.Project.LinkDBExist("missing"));
    }

    [Fact]
    public void CopyTableAndFieldSettings()
    {
        string dir = TestEnv.Dir("copy");
        var gen = TestEnv.LoadShop(dir);
        Link(gen, TestEnv.Sqlite(Path.Combine(dir, "crm.db"), "CREATE TABLE customers (id INTEGER PRIMARY KEY, name VARCHAR(60), email TEXT, born DATE)"));
        // The linked customers table is imported as old_customers, next to the shop's own
        // customers table.
        gen.LoadLinkTable("crm", "customers", "old_customers");
        var src = T(gen, "customers");
        var tgt = T(gen, "old_customers");
        src.TblFilter = "id > 9";
        src.FieldItem("name").FldCaption = "Full name";
        gen.AddMasterDetail("customers", "orders");
        gen.AddMasterDetailRelation("customers", "orders", "id", "customer_id");
        gen.Project.TablePhrases.Add(new AGPLanguage.AGTablePhrase { LanguageId = "en-US", TableName = "customers", TableAttribute = "TblCaption", Phrase = "Clients" });
        // The filter, field captions, master-detail links and table phrases move to the target.
        // Its own table type and the field size read from its schema, 60, are kept.
        Assert.True(gen.CopyTableSettings("customers", "old_customers", true));
        Assert.Equal(("id > 9", "LINKTABLE"), (tgt.TblFilter, tgt.TblType));
        Assert.Equal(("Full name", 60), (tgt.FieldItem("name").FldCaption, tgt.FieldItem("name").FldSize));
        Assert.Equal("customer_id", gen.Project.MasterDetailItem("old_customers", "orders").Relations[0].DetailField);
        Assert.Contains(gen.Project.TablePhrases, p => p.TableName == "old_customers" && p.Phrase == "Clients");

        src.FieldItem("email").FldCaption = "Mail";
        // Copying a field's settings works across tables, here from customers.email to
        // orders.note.
        Assert.True(gen.CopyFieldSettings("customers", "email", "orders", "note"));
        var note = T(gen, "orders").FieldItem("note");
        Assert.Equal(("Mail", 203), (note.FldCaption, note.FldType));
    }
}
