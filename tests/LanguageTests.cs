/*
 * Tests language phrase files, the search-operator lists for field types, condition expressions
 * over project, database, table and field values, and per-locale overrides saved as JSON. Each
 * test builds a fresh generator through TestEnv and checks results and ProjErr after each call.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

public class LanguageTests
{
    [Fact]
    public void LanguagePhrasesThroughAFile()
    {
        // a.xml holds one phrase of each kind (project, menu, table and field), all for "fr".
        string d = TestEnv.Dir("lang"), f = Path.Combine(d, "a.xml"), f2 = Path.Combine(d, "b.xml");
        File.WriteAllText(f, "<LanguagePhrases><ProjectPhrase LanguageId='fr' ProjectAttribute='AppName' Phrase='A'/><MenuPhrase LanguageId='fr' MenuId='1' MenuAttribute='MenuText' Phrase='B'/>"
            + "<TablePhrase LanguageId='fr' TableName='t' TableAttribute='TblCaption' Phrase='C'/><FieldPhrase LanguageId='fr' TableName='t' FieldName='f' FieldAttribute='FldCaption' Phrase='D'/></LanguagePhrases>");
        var gen = TestEnv.NewGen();
        var p = gen.Project;
        Assert.True(gen.LoadLanguagePhrasesFromFile(f));
        Assert.True(gen.SaveLanguagePhrasesToFile(f2));
        // Clearing all four lists before reloading from b.xml means the final check passes only if
        // the saved file kept every kind.
        p.ProjectPhrases.Clear(); p.MenuPhrases.Clear(); p.TablePhrases.Clear(); p.FieldPhrases.Clear();
        Assert.True(gen.LoadLanguagePhrasesFromFile(f2));
        var l = p.Language;
        Assert.Equal("A|B|C|D", l.GetProjectPhrase("fr", "AppName") + "|" + l.GetMenuPhrase("fr", "1", "MenuText") + "|" + l.GetTablePhrase("fr", "t", "TblCaption") + "|" + l.GetFieldPhrase("fr", "t", "f", "FldCaption"));

        // This truncated XML makes the load fail and set ProjErr, while the phrases already loaded
        // stay in place.
        File.WriteAllText(f, "<LanguagePhrases><TablePhrase LanguageId='x'");
        Assert.False(gen.LoadLanguagePhrasesFromFile(f));
        Assert.NotEqual("", p.ProjErr);
        Assert.Equal("C", l.GetTablePhrase("fr", "t", "TblCaption"));
        // Saving into a folder that does not exist fails rather than creating the folder.
        Assert.False(gen.SaveLanguagePhrasesToFile(Path.Combine(d, "none", "p.xml")));
    }

    [Fact]
    public void SearchOperatorsByFieldType()
    {
        var gen = TestEnv.NewGen();
        // The list comes back as lines joined by CRLF, rewritten with "|" to compare. Type 202
        // gets every operator, 11 only equality, and 135 comparisons and BETWEEN but no LIKE
        // forms.
        Assert.Equal("USER SELECT|=|<>|<|<=|>|>=|BETWEEN|LIKE|NOT LIKE|STARTS WITH", gen.FldSrchOprs(202).Replace("\r\n", "|"));
        Assert.Equal("USER SELECT|=|<>", gen.FldSrchOprs(11).Replace("\r\n", "|"));
        Assert.Equal("USER SELECT|=|<>|<|<=|>|>=|BETWEEN", gen.FldSrchOprs(135).Replace("\r\n", "|"));
    }

    [Fact]
    public void ConditionsOnProjectTableAndField()
    {
        var gen = TestEnv.LoadShop(TestEnv.Dir("cond"));
        var t = gen.Project.DB.TableItem("orders");
        gen.SetV("AppName", "Shop");
        // Values are read through the proj., db., table. and field. prefixes, compared with
        // single-quoted literals and joined with && and ||.
        Assert.True(gen.EvaluateCondition("proj.AppName == 'Shop' && db.DBType == 'SQLITE' && table.TblName == 'orders'", t));
        // The field is passed as the third argument. Here amount passes the type and size checks,
        // while note fails the type check.
        Assert.True(gen.EvaluateCondition("field.FldType == 131 && field.FldSize < 1", t, t.FieldItem("amount")));
        Assert.False(gen.EvaluateCondition("field.FldType == 131", t, t.FieldItem("note")));
    }

    [Fact]
    public void ConditionRules()
    {
        var gen = TestEnv.NewGen();
        // A setting that does not exist makes the condition false even when compared with !=.
        Assert.False(gen.EvaluateCondition("proj.Missing"));
        Assert.False(gen.EvaluateCondition("proj.Missing != 'x'"));
        Assert.False(gen.EvaluateCondition("proj.AutoSync == 'true'"));
        Assert.True(gen.EvaluateCondition("!proj.MultiLanguage || proj.AutoSync == 'true'"));
        // With the default PagerStyle of 2, the first part holds and the second does not, and the
        // result is false.
        Assert.False(gen.EvaluateCondition("proj.PagerStyle >= 2; proj.PagerStyle > 2"));
        // An expression that cannot be parsed evaluates to true.
        Assert.True(gen.EvaluateCondition("proj.PagerStyle == ("));
    }

    [Fact]
    public void LocaleOverrides()
    {
        var gen = TestEnv.NewGen();
        Assert.Contains("\"currency_symbol\": \"$\"", gen.LoadLocale("en-US"));
        // Overrides merge key by key. After both saves currency_symbol, extra and decimal_point
        // all hold, and thousands_sep still comes from the built-in en-US data.
        Assert.True(gen.SaveLocale("en-US", "{\"currency_symbol\":\"EUR\",\"extra\":1}"));
        Assert.True(gen.SaveLocale("en-US", "{\"decimal_point\":\",\"}"));
        var o = JObject.Parse(gen.LoadLocale("en-US"));
        Assert.Equal("EUR|,|1|,", o["currency_symbol"] + "|" + o["decimal_point"] + "|" + o["extra"] + "|" + o["thousands_sep"]);
        Assert.False(gen.SaveLocale("xx-XX", "{}"));
        // A nested object makes the save return false, yet the "late" key before it is already
        // stored, so a failed save can leave earlier keys applied.
        Assert.False(gen.SaveLocale("en-US", "{\"late\":\"1\",\"nested\":{}}"));
        Assert.Equal("1", (string)JObject.Parse(gen.LoadLocale("en-US"))["late"]);
    }
}
