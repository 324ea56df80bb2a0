/*
 * Tests project generation end to end: GenCheck's file count and control lists, GenScript's
 * project JSON, language, locale and copied files, the Git-sourced template, the Node cache
 * script, and the refusals for bad settings. Ready sets language registry values, loads the shop
 * database, points the project at a freshly zipped template and an out folder, and normally adds
 * the API extension. GenCheck must run before GenScript in these tests, since GenScript reads what
 * GenCheck fills in. Zip copies the stub template, rewrites control.xml's version and extra
 * controls, then packs it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using EW;
using Newtonsoft.Json.Linq;
using Xunit;

public class GenerationTests
{

    /// <summary>
    /// The zip name uses the folder name's text after its first '-': a folder named gc-1a2b gives
    /// t1a2b.zip. A folder name without '-' makes Split return one element and the index throws.
    /// </summary>
    static string Zip(string dir, string version, string controls = "")
    {
        string src = Path.Combine(dir, "tpl");
        Directory.CreateDirectory(src);
        foreach (string f in Directory.GetFiles(Path.Combine(TestEnv.Root, "stubs", "template")))
            File.Copy(f, Path.Combine(src, Path.GetFileName(f)));
        string ctl = Path.Combine(src, "control.xml");
        // The version replace only matches a control.xml holding <version>2024.1<, and extra
        // controls go in just before the closing template tag.
        File.WriteAllText(ctl, File.ReadAllText(ctl).Replace("<version>2024.1<", "<version>" + version + "<").Replace("</template>", controls + "</template>"));
        string zip = Path.Combine(dir, "t" + Path.GetFileName(dir).Split('-')[1] + ".zip");
        ZipFile.CreateFromDirectory(src, zip);
        return zip;
    }

    static ProjectGenerator Ready(string dir, bool api = true, string version = "2024.1", string controls = "")
    {
        TestEnv.SetReg("Settings\\Project", "DefaultLanguageFile", "english.xml");
        TestEnv.SetReg("Settings\\General", "LanguageTableAttributes", "TblCaption");
        TestEnv.SetReg("Settings\\General", "LanguageFieldAttributes", "FldCaption");
        var gen = TestEnv.LoadShop(dir);
        gen.Project.Template = Zip(dir, version, controls);
        gen.Project.Destination = Path.Combine(dir, "out");
        gen.Project.ProjName = "ShopApp";
        if (api)
            gen.AddExtension("API", "", "API.xml");
        return gen;
    }

    [Fact]
    public void GenCheckCountsFilesAndFillsTheList()
    {
        var gen = Ready(TestEnv.Dir("gc"));
        // the test run stops counting after the first table: list, two language files, locale, app
        Assert.Equal(5, gen.GenCheck());
        Assert.Equal("", gen.Project.ProjErr);
        var items = gen.Project.ControlList.Items.Select(i => i.ItemId + "=" + i.ItemFn).ToList();
        Assert.Equal(new[] { "@db=shop.db", "@lang_english.xml=english.xml", "@lang_en-US.json=en-US.json", "@@locale_en-US=en-US.json", "app=app.js" }, items);
        Assert.Equal("customerslist.html", gen.Project.DB.TableItem("customers").ControlList.Item("list").ItemFn);
        Assert.Equal("orderslist.html", gen.Project.DB.TableItem("orders").ControlList.Item("list").ItemFn);
        // Built from the en-US locale and english.xml set as the default language file in Ready.
        Assert.Equal("{ \"en-US\": { \"file\": \"english.json\", \"description\": \"English\" } }", gen.Project.LanguageJson);
    }

    [Fact]
    public void GenScriptWritesJsonLanguageFilesAndDatabase()
    {
        string dir = TestEnv.Dir("gs");
        // This copy control copies list.html and app.js into the folder with id _views, which ends
        // up as out/views.
        var gen = Ready(dir, controls: "<control id=\"cp\" type=\"copy\" ifiles=\"list.html,app.js\" ofolderid=\"_views\" />");
        gen.Project.DB.TableItem("orders").TblCaption = "Orders placed";
        // An empty caption must not drop the field, as the NotNull checks on fields below require.
        gen.Project.DB.TableItem("orders").FieldItem("note").FldCaption = "";
        Assert.True(gen.GenCheck() > 0);
        string json = gen.GenScript();
        Assert.Equal("", gen.Project.ProjErr);
        Assert.Equal("shopapp.json", Path.GetFileName(json));
        var proj = JObject.Parse(File.ReadAllText(json));
        Assert.Equal("ShopApp", (string)proj["ProjVar"]);
        Assert.Equal(new[] { "customers", "orders" }, proj["DB"]["Tables"].Select(t => (string)t["TblName"]));
        string lang = Path.Combine(dir, "out", "lang");
        var js = JObject.Parse(File.ReadAllText(Path.Combine(lang, "en-US.json")));
        Assert.Equal("Orders placed", (string)js["__tables"]["orders"]["caption"]);
        Assert.NotNull(js["__tables"]["customers"]["fields"]["email"]);
        Assert.NotNull(js["__tables"]["orders"]["fields"]["customer_id"]);
        // Guards against a trailing comma before a closing brace in the written JSON.
        Assert.DoesNotContain(", }", File.ReadAllText(Path.Combine(lang, "en-US.json")));
        Assert.True(File.Exists(Path.Combine(dir, "out", "views", "app.js")));
        Assert.Contains("<table id=\"orders\">", File.ReadAllText(Path.Combine(lang, "english.xml")));
        Assert.True(File.Exists(Path.Combine(dir, "out", "shop.db")));
    }

    [Fact]
    public void GenCheckFromGitSourceRecordsTheLastCommit()
    {
        string dir = TestEnv.Dir("gitsrc"), src = Path.Combine(dir, "src");
        var gen = Ready(dir);
        string name = Path.GetFileNameWithoutExtension(gen.Project.Template);
        Directory.CreateDirectory(Path.Combine(src, "template"));
        // The template folder sits under template/ with the zip's base name, for example t1a2b for
        // t1a2b.zip.
        Directory.Move(Path.Combine(dir, "tpl"), Path.Combine(src, "template", name));
        GitTests.Git(src, "init", "-q");
        GitTests.Git(src, "add", ".");
        GitTests.Git(src, "commit", "-qm", "template");
        TestEnv.SetReg("Settings\\General", "GitPath", src);
        try { Assert.True(gen.GenCheck() > 0, gen.ProjErr); }
        finally { TestEnv.SetReg("Settings\\General", "GitPath", ""); }
        // The BOM is stripped first because the log file may start with one before the git log's
        // first commit line.
        Assert.StartsWith("commit ", File.ReadAllText(Path.Combine(TestEnv.Work, "appdata", name, "cache", "gitlog.txt")).TrimStart('\uFEFF'));
    }

    [Fact]
    public void GenScriptWritesTheLocaleWithItsOverrides()
    {
        string dir = TestEnv.Dir("loc");
        var gen = Ready(dir);
        Assert.True(gen.SaveLocale("en-US", "{\"currency_symbol\":\"CHF\"}"));
        gen.GenCheck();
        gen.GenScript();
        var js = JObject.Parse(File.ReadAllText(Path.Combine(dir, "out", "locale", "en-US.json")));
        Assert.Equal("CHF", (string)js["currency_symbol"]);
        // Only currency_symbol was overridden; date_format keeps its y/MM/dd value, so overrides
        // merge into the locale instead of replacing it.
        Assert.Equal("y/MM/dd", (string)js["date_format"]);
    }

    [Fact]
    public void RunCacheScriptRunsNodeOnTheProjectJson()
    {
        string dir = TestEnv.Dir("run");
        var gen = Ready(dir);
        gen.GenCheck();
        Assert.NotEqual("", gen.GenScript());
        // Runs Node on the JSON written by GenScript, and the report it writes into the output
        // folder names the project and both tables.
        gen.RunCacheScript();
        string report = File.ReadAllText(Path.Combine(dir, "out", "generator-report.txt"));
        Assert.Contains("Project: ShopApp (ShopApp)", report);
        Assert.Contains("Tables: customers, orders", report);
    }

    [Fact]
    public void CreateSyscodeFileCopiesTheInstallsSyscode()
    {
        string dir = TestEnv.Dir("sys");
        var gen = TestEnv.NewGen();
        Assert.True(gen.CreateSyscodeFile(Path.Combine(dir, "functions.js")));
        Assert.Contains("syscode", File.ReadAllText(Path.Combine(dir, "functions.js")));
        // The test expects success for functions.js but false for any other file name.
        Assert.False(gen.CreateSyscodeFile(Path.Combine(dir, "other.js")));
    }

    [Fact]
    public void GenCheckRefusesWithoutDestinationTemplateLanguageOrApi()
    {
        string dir = TestEnv.Dir("ref");
        var gen = Ready(dir);
        string dest = gen.Project.Destination, tpl = gen.Project.Template;
        // Each bad setting is restored before the next one is tried, so every refusal is checked
        // on its own.
        gen.Project.Destination = "";
        Assert.Equal(0, gen.GenCheck());
        Assert.StartsWith("Destination folder is empty", gen.Project.ProjErr);
        gen.Project.Destination = dest;
        gen.Project.Template = Path.Combine(dir, "none.zip");
        Assert.Equal(0, gen.GenCheck());
        Assert.Equal("Template file none.zip not found! Generation aborted!", gen.Project.ProjErr);
        gen.Project.Template = tpl;
        gen.Project.DefaultLanguageFile = "";
        Assert.Equal(0, gen.GenCheck());
        Assert.StartsWith("No language file specified", gen.Project.ProjErr);
        // Needs a fresh generator, because the extension is added only when Ready is called.
        var noApi = Ready(TestEnv.Dir("noapi"), false);
        Assert.Equal(0, noApi.GenCheck());
        Assert.StartsWith("Please enable API extension", noApi.Project.ProjErr);
    }

    [Fact]
    public void GenCheckDisablesASecondExtensionOfTheSameType()
    {
        var gen = Ready(TestEnv.Dir("dup"));
        // API2 uses the same API.xml as API; GenCheck keeps the first and disables the second.
        gen.AddExtension("API2", "", "API.xml");
        Assert.True(gen.GenCheck() > 0);
        Assert.True(gen.Project.ExtensionItem("API").Enabled);
        Assert.False(gen.Project.ExtensionItem("API2").Enabled);
    }

    [Fact]
    public void GenCheckKeepsAnUnchangedTemplateCache()
    {
        var gen = Ready(TestEnv.Dir("keep"));
        gen.GenCheck();
        // The marker sits inside the unpacked template cache under appdata.
        string mark = Path.Combine(TestEnv.Work, "appdata", Path.GetFileNameWithoutExtension(gen.Project.Template), "template", "mark.txt");
        File.WriteAllText(mark, "x");
        Assert.True(gen.GenCheck() > 0);
        // The marker surviving shows that a second GenCheck with the same template does not unpack
        // the cache again.
        Assert.True(File.Exists(mark));
    }

    [Fact]
    public void GenScriptRefusesNoTablesAndTemplateVersionOutOfRange()
    {
        var empty = TestEnv.NewGen();
        // A generator with no tables gives an empty path plus an error, with no GenCheck needed.
        Assert.Equal("", empty.GenScript());
        Assert.NotEqual("", empty.Project.ProjErr);
        var newer = Ready(TestEnv.Dir("new"), true, "2025.1");
        Assert.Equal("", newer.GenScript());
        Assert.Contains("Template version (2025.1) newer than software version", newer.Project.ProjErr);
        var older = Ready(TestEnv.Dir("old"), true, "2023.1");
        Assert.Equal("", older.GenScript());
        // Zip writes 2025.1 and 2023.1 into control.xml; 2024.1 is accepted, so it is both the
        // current version and the minimum in this build.
        Assert.Contains("Template version (2023.1) older than minimum required (2024.1)", older.Project.ProjErr);
    }
}
