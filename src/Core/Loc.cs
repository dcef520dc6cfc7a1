/*
 * Translates English UI strings through a table loaded from lang/<code>.txt beside the program.
 * Choosing a language reloads the table and clears the list of missing strings. T falls back to
 * the English text and, when collection is on, records strings that a non-English table lacks so
 * that WriteMissing can save them.
 */
namespace TwistedCube.Core;

/// <summary>English is the source; lang/CODE.txt holds English=Translation lines; CollectMissing keeps what's lacking.</summary>
public static class Loc
{
    static Dictionary<string, string> _table = new();
    static readonly SortedSet<string> Missing = new();
    static string _current = "en";

    public static bool CollectMissing { get; set; }
    /// <summary>
    /// Only toggles between English and German.
    /// </summary>
    public static string Next => _current == "en" ? "de" : "en";

    public static string Current
    {
        get => _current;
        set
        {
            string path = Path.Combine(AppContext.BaseDirectory, "lang", value + ".txt");
            // Each line is split at its first '=' only, and lines without one are skipped; a
            // missing file leaves the table empty, so T returns English.
            _table = File.Exists(path) ? File.ReadLines(path).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]) : new();
            _current = value;
            Missing.Clear();
        }
    }

    public static string T(string english)
    {
        if (_table.TryGetValue(english, out var text)) return text;
        // English needs no table, so it is never reported as missing.
        if (CollectMissing && _current != "en") Missing.Add(english);
        return english;
    }

    public static void WriteMissing(string path) => File.WriteAllLines(path, Missing);
}
