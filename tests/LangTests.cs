/*
 * Checks that every literal passed to Lang.T has an English entry: it finds the project's first
 * Compile item, scans the matching source files for Lang.T calls, unescapes each literal and looks
 * it up in Lang's private static English table by reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    public class LangTests
    {
        [Fact]
        public void EveryTextPassedToLangTHasEnglish()
        {
            // The program's folder is the one above the test assembly that holds ClipStock.csproj.
            var dir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "ClipStock.csproj"))) dir = dir.Parent;
            // Only the first Compile element is read; the Exclude paths are made full so they
            // compare with the full paths of the files found.
            XElement compile = XDocument.Load(Path.Combine(dir.FullName, "ClipStock.csproj")).Descendants()
                .First(e => e.Name.LocalName == "Compile");
            string include = compile.Attribute("Include").Value.Replace('\\', '/');
            var excluded = new HashSet<string>(compile.Attribute("Exclude").Value.Split(';')
                .Select(p => Path.GetFullPath(Path.Combine(dir.FullName, p.Replace('\\', '/')))));
            // GetFiles searches only the Include folder with its file-name pattern, not its
            // subfolders.
            var files = Directory.GetFiles(Path.Combine(dir.FullName, Path.GetDirectoryName(include)), Path.GetFileName(include))
                .Where(f => !excluded.Contains(Path.GetFullPath(f)));

            var missing = new List<string>();
            int found = 0;
            // The table itself: a few names (inside the backup zip) are the same in both languages.
            var english = (Dictionary<string, string>)typeof(Lang).GetField("English", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Only calls whose first argument is a plain literal are matched; verbatim or
            // interpolated strings and variables are not. Group 1 holds the literal's body, and an
            // escaped quote stays inside it.
            foreach (string f in files)
                foreach (Match m in Regex.Matches(File.ReadAllText(f), @"Lang\.T\s*\(\s*""((?:[^""\\]|\\.)*)"""))
                {
                    // The table's keys are runtime strings, so a literal written a\"b is looked up
                    // as a"b.
                    string ja = Unescape(m.Groups[1].Value);
                    found++;
                    if (!english.ContainsKey(ja)) missing.Add(Path.GetFileName(f) + ": " + m.Groups[1].Value);
                }
            // Stops the test passing when the scan found nothing at all.
            Assert.True(found > 0, "No Lang.T texts found");
            Assert.True(missing.Count == 0, "No English for:\n" + string.Join("\n", missing));
        }

        // The C# escapes used in the literals: \n, \", \\ and the like, and \uXXXX.
        static string Unescape(string s)
        {
            return Regex.Replace(s, @"\\(u[0-9A-Fa-f]{4}|.)", m =>
            {
                string e = m.Groups[1].Value;
                if (e.Length == 5) return ((char)System.Convert.ToInt32(e.Substring(1), 16)).ToString();
                switch (e[0])
                {
                    case 'n': return "\n";
                    case 'r': return "\r";
                    case 't': return "\t";
                    case '0': return "\0";
                    default: return e;
                }
            });
        }
    }
}
