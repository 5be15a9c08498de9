using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace TorvaTra.Kern;

/// Verlauf der bisherigen Prüfläufe, nach Monat zusammengefasst.
public sealed class Verlauf
{
    /// <summary>
    /// The file name is fixed, so every Verlauf built with the same folder reads and writes the
    /// same history.
    /// </summary>
    private readonly string datei;
    /// <summary>
    /// Laden and Dazu share this lock, so an append of this process is never read half written.
    /// </summary>
    private readonly object sperre = new object();

    public Verlauf(string ordner)
    {
        datei = Path.Combine(ordner, "verlauf.json");
    }

    /// Alle gespeicherten Läufe.
    public JsonArray Laden()
    {
        lock (sperre)
        {
            try
            {
                // A missing file, unreadable content, invalid JSON or a top-level value that is
                // not an array all give an empty list.
                return (JsonNode.Parse(File.ReadAllText(datei)) as JsonArray) ?? new JsonArray();
            }
            catch
            {
                return new JsonArray();
            }
        }
    }

    /// Einen Lauf anhängen. Hält höchstens 2000 Einträge.
    public void Dazu(JsonObject e)
    {
        lock (sperre)
        {
            // Dazu reads the file itself: one that exists but cannot be read now (locked, or
            // half written by another process) stays as it is, and the new entry is lost.
            JsonArray arr;
            try { arr = File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei))!.AsArray() : new JsonArray(); }
            catch { return; }
            // The "yyyy-MM-dd HH:mm:ss" format matters because Monate takes the first seven
            // characters ("2025-03") as the month key. Local time is used.
            if (e["zeit"] is null)
                e["zeit"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Entries are appended in call order, so index 0 is the oldest. With 2000 stored,
            // adding one drops exactly one from the front.
            arr.Add(e);
            while (arr.Count > 2000) arr.RemoveAt(0);
            try
            {
                // Writing without a BOM and with relaxed escaping keeps umlauts readable in the
                // file. Write errors are swallowed, so the new entry is then lost without notice.
                File.WriteAllText(datei, arr.ToJsonString(new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }), new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// Die aktuellsten Monate, neueste zuerst: je Monat die Summen.
    public JsonArray Monate(int anzahl = 12)
    {
        // Ordinal order of "yyyy-MM" keys matches calendar order, which the Reverse below depends
        // on.
        var monate = new SortedDictionary<string, int[]>(StringComparer.Ordinal);
        // Missing or non-numeric fields count as 0. Fractions are truncated: 3.9 becomes 3.
        int Wert(JsonNode n)
        {
            try
            {
                if (n is JsonValue v)
                {
                    if (v.TryGetValue<int>(out var i)) return i;
                    if (v.TryGetValue<double>(out var d)) return (int)d;
                }
            }
            catch { }
            return 0;
        }
        foreach (var n in Laden().OfType<JsonObject>())
        {
            var zeit = (string?)n["zeit"] ?? "";
            // Entries without "zeit", or with one shorter than seven characters, count toward no
            // month.
            if (zeit.Length < 7) continue;
            var monat = zeit[..7];
            if (!monate.TryGetValue(monat, out var s))
                monate[monat] = s = new int[4];
            // The slots hold the run count, mail sum, domain sum and number of runs with art
            // "auto".
            s[0]++;
            s[1] += Wert(n["mails"]);
            s[2] += Wert(n["domains"]);
            if ((string?)n["art"] == "auto") s[3]++;
        }
        var o = new JsonArray();
        // Reverse makes the newest month first. Take keeps at most anzahl months, and zero or a
        // negative value gives an empty result.
        foreach (var (monat, s) in monate.Reverse().Take(anzahl))
            o.Add(new JsonObject
            {
                ["monat"] = monat,
                ["laeufe"] = s[0],
                ["mails"] = s[1],
                ["domains"] = s[2],
                ["auto"] = s[3]
            });
        return o;
    }
}
