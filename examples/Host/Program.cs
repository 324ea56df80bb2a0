/*
 * Does the desktop host's part and no more: creates the generator and runs calls read one a line
 * from a file (or standard input), printing each result and ProjErr.
 *   Host.exe [--install <folder>] [calls-file]
 * A line is a public method or property of ProjectGenerator with its arguments, separated by
 * spaces ("double quotes" keep spaces); "Name = value" sets a property; '#' starts a comment.
 * --install writes the InstallPath and ExtensionsFolder settings as the product's installer does (HKLM, copied to the
 * user's settings by the generator at start).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using EW;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        var a = args.ToList();
        int i = a.IndexOf("--install");
        if (i >= 0)
        {
            var v = FileVersionInfo.GetVersionInfo(typeof(ProjectGenerator).Assembly.Location);
            string key = $"Software\\DBAppMaker\\{v.FileMajorPart}.{v.FileMinorPart}\\";
            Registry.LocalMachine.CreateSubKey(key + "Settings\\General").SetValue("InstallPath", Path.GetFullPath(a[i + 1]));
            Registry.LocalMachine.CreateSubKey(key + "Extensions").SetValue("ExtensionsFolder", Path.GetFullPath(Path.Combine(a[i + 1], "extensions")));
            a.RemoveRange(i, 2);
        }
        TextReader input = a.Count > 0 ? new StreamReader(a[0]) : Console.In;
        var gen = new ProjectGenerator();
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line == "" || line.StartsWith("#"))
                continue;
            Console.WriteLine("> " + line);
            try
            {
                Console.WriteLine(Format(Run(gen, line)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("exception: " + (ex.InnerException ?? ex).Message);
            }
            Console.WriteLine("ProjErr: " + gen.ProjErr);
        }
        return 0;
    }

    static object Run(ProjectGenerator gen, string line)
    {
        var m = Regex.Match(line, @"^(\w+)\s*=\s*(.*)$");
        if (m.Success)
        {
            PropertyInfo p = typeof(ProjectGenerator).GetProperty(m.Groups[1].Value);
            p.SetValue(gen, Convert(Split(m.Groups[2].Value)[0], p.PropertyType));
            return p.GetValue(gen);
        }
        var words = Split(line);
        string name = words[0];
        words.RemoveAt(0);
        PropertyInfo prop = typeof(ProjectGenerator).GetProperty(name);
        if (prop != null)
            return prop.GetValue(gen);
        MethodInfo method = typeof(ProjectGenerator).GetMethods().First(x => x.Name == name && x.GetParameters().Length >= words.Count
            && x.GetParameters().Skip(words.Count).All(q => q.IsOptional));
        var pars = method.GetParameters();
        object[] vals = pars.Select((q, k) => k < words.Count ? Convert(words[k], q.ParameterType) : q.DefaultValue).ToArray();
        return method.Invoke(gen, vals);
    }

    static object Convert(string s, Type t)
    {
        if (t == typeof(object) || t == typeof(string))
            return s;
        if (t == typeof(bool))
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        return System.Convert.ChangeType(s, t);
    }

    static List<string> Split(string s)
    {
        return Regex.Matches(s, "\"((?:[^\"]|\"\")*)\"|(\\S+)").Cast<Match>()
            .Select(x => x.Groups[1].Success ? x.Groups[1].Value.Replace("\"\"", "\"") : x.Groups[2].Value).ToList();
    }

    static string Format(object o)
    {
        return o == null ? "(void)" : "= " + o;
    }
}
