/*
 * Tests the project model around the shop database: extension attributes read and written at
 * project, database, table and field level, extensions defined in XML with table and field
 * conditions, master-detail links and their relations, and custom scripts with the built-in code
 * base. Each test checks both the boolean each call returns and the model state it leaves.
 */
using System.IO;
using Xunit;

public class ProjectModelTests
{
    [Fact]
    public void ExtensionAttributesAtEachLevel()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("ext"));
        Assert.True(gen.AddExtension("API", "", "API.xml"));
        Assert.Equal(true, gen.GetExtProjAtt("API", "UseJwt"));
        Assert.Equal(100, gen.GetExtDefault("API", "DATABASE", "MaxRecords"));
        // Values given as strings come back typed: "0" reads as false and "5" as 5.
        Assert.True(gen.SetExtProjAtt("API", "UseJwt", "0"));
        Assert.True(gen.SetExtDbAtt("API", "MaxRecords", "5"));
        Assert.True(gen.SetExtTblAtt("API", "orders", "ApiEnabled", false));
        Assert.True(gen.SetExtFldAtt("API", "orders", "note", "ApiVisible", "false"));
        Assert.Equal(false, gen.GetExtProjAtt("API", "UseJwt"));
        Assert.Equal(5, gen.GetExtDbAtt("API", "MaxRecords"));
        Assert.Equal(false, gen.GetExtTblAtt("API", "orders", "ApiEnabled"));
        Assert.Equal(false, gen.GetExtFldAtt("API", "orders", "note", "ApiVisible"));
    }

    [Fact]
    public void ExtensionConditionsFoldersAndSequence()
    {
        string d = TestEnv.Dir("extc");
        // In demo.xml, B applies only to the orders table and C only to fields of type 131, with
        // integer default 8.
        File.WriteAllText(Path.Combine(d, "demo.xml"), "<x type='Demo'><module>m</module><file>demo.zip</file><Project><Attribute name='A' default='T'/><Database><Table cond=\"table.TblName == 'orders'\">"
            + "<Attribute name='B' type='Boolean' default='1'/><Field cond='field.FldType == 131'><Attribute name='C' type='Integer' default='8'/></Field></Table></Database></Project></x>");
        // AddExtension looks up demo.xml through this folder setting, which is cleared again once
        // the extension is added.
        TestEnv.SetReg("Extensions", "SourceFolder", d);
        var gen = TestEnv.LoadShop(d);
        // This returns false, yet "Loose" is still recorded with sequence 1. Deleting it later
        // succeeds and moves Demo's sequence from 2 to 1.
        Assert.False(gen.AddExtension("Loose", "loose.zip", "missing.xml"));
        Assert.True(gen.AddExtension("Demo", "", "demo.xml"));
        TestEnv.SetReg("Extensions", "SourceFolder", "");
        var ext = gen.Project.ExtensionItem("Demo");
        Assert.Equal("demo.zip|m|2", ext.Template + "|" + ext.Module + "|" + ext.Seq);
        // A project-level default is found whatever level name is passed.
        Assert.Equal("T", gen.GetExtDefault("Demo", "other", "A"));
        // customers does not meet B's condition, so B reads as null and cannot be set.
        Assert.Null(gen.GetExtTblAtt("Demo", "customers", "B"));
        Assert.False(gen.SetExtTblAtt("Demo", "customers", "B", false));
        // amount meets C's condition and gets the default 8. note does not, so setting C on it
        // fails.
        Assert.Equal(8, gen.GetExtFldAtt("Demo", "orders", "amount", "C"));
        Assert.False(gen.SetExtFldAtt("Demo", "orders", "note", "C", 3));
        Assert.True(gen.DeleteExtension("Loose"));
        Assert.Equal(1, ext.Seq);

        // A view template extension fails here, while an edit template with the edit-tags folder
        // set succeeds once and is refused the second time under the same name.
        Assert.False(gen.AddViewTemplateExtension("Tag", "demo.xml"));
        TestEnv.SetReg("Extensions", "CustomEditTagsFolder", d);
        Assert.True(gen.AddEditTemplateExtension("Tag", "demo.xml"));
        Assert.False(gen.AddEditTemplateExtension("Tag", "demo.xml"));
        TestEnv.SetReg("Extensions", "CustomEditTagsFolder", "");
        Assert.Equal("demo.zip|True", gen.Project.ExtensionItem("Tag").Template + "|" + gen.Project.ExtensionItem("Tag").IsEditTemplate);
    }

    [Fact]
    public void MasterDetailLinks()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("md"));
        Assert.True(gen.AddMasterDetail("customers", "orders"));
        // The reverse pair is a separate link and is allowed.
        Assert.True(gen.AddMasterDetail("orders", "customers"));
        Assert.True(gen.AddMasterDetailRelation("customers", "orders", "id", "customer_id"));
        // Naming the detail table "none" still returns true, and the customers to orders link
        // keeps its single relation.
        Assert.True(gen.AddMasterDetailRelation("customers", "none", "id", "customer_id"));
        var md = gen.Project.MasterDetailItem("customers", "orders");
        Assert.Single(md.Relations);
        Assert.True(gen.DeleteMasterDetailRelation("customers", "orders", "id", "customer_id"));
        Assert.Empty(md.Relations);
        Assert.True(gen.DeleteMasterDetail("customers", "orders"));
        // Deleting a link renumbers the one left to sequence 1.
        Assert.Equal(1, Assert.Single(gen.Project.MasterDetails).Seq);

        gen.AddMasterDetail("customers", "orders");
        gen.AddMasterDetailRelation("customers", "orders", "id", "gone");
        gen.AddMasterDetail("customers", "none");
        // Synchronizing drops the link whose relation uses the missing field "gone" and the link
        // to the missing table, keeping only orders to customers.
        gen.SynchronizeDB(false);
        Assert.Equal("orders", Assert.Single(gen.Project.MasterDetails).MasterTable);
    }

    [Fact]
    public void CustomScriptsAndCodeBase()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("cs"));
        const string S = "server", T = "table", R = "Row_Inserting";
        Assert.True(gen.AddCustomScript(S, T, R, "", "orders", "", "a();"));
        // A second script under the same key is refused, but the same event on another table is
        // accepted.
        Assert.False(gen.AddCustomScript(S, T, R, "", "orders", "", "b();"));
        Assert.True(gen.AddCustomScript(S, T, R, "", "customers", "", "c();"));
        Assert.Equal("a();", gen.GetCustomScript(S, T, R, "", "orders", ""));
        Assert.True(gen.UpdateCustomScript(S, T, R, "", "orders", "", "d();"));
        // Updating a script that does not exist returns false.
        Assert.False(gen.UpdateCustomScript(S, T, R, "", "none", "", "e();"));
        Assert.Equal("d();", gen.LoadCustomScriptCode(S, T, R, "", "orders", ""));
        Assert.True(gen.DeleteCustomScript(S, T, R, "", "orders", ""));
        Assert.Equal("", gen.GetCustomScript(S, T, R, "", "orders", ""));
        Assert.Equal(1, Assert.Single(gen.Project.CustomScripts).Seq);
        // The code base is found whatever the letter case of the names, and there is none for a
        // field-level Row_Inserting.
        Assert.Contains("return true;", gen.LoadCodeBase("Server", "TABLE", "row_inserting"));
        Assert.False(gen.CodeBaseExist(S, "field", R));
    }
}
