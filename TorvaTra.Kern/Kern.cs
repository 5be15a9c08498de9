/*
 * Shared helpers for folder locations, cleanup, rotating log files, embedded resources and opening
 * files or links sit beside a JSON configuration store and a small codec for stored secrets.
 * Konfig reads config.json once into memory. Reads fall back to the static defaults. Every change
 * that alters the data rewrites the whole file under the same lock. Geheim.Ablegen and
 * Geheim.Lesen form a pair: Ablegen writes a prefixed string ("dpapi:" or "plain:") and Lesen
 * picks the decoding from that prefix.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Proxy;
using MailKit.Net.Smtp;
using MailKit.Security;
using Renci.SshNet;

namespace TorvaTra.Kern;

public static class Hilfen
{
    /// <summary>
    /// An unset variable gives "", and Daten and Lokal treat an empty value the same as an unset
    /// one.
    /// </summary>
    public static string Testordner => Environment.GetEnvironmentVariable("TORVATRA_DATEN") ?? "";
    /// <summary>
    /// When TORVATRA_DATEN is set, both data and local files go under that folder instead of the
    /// user profile.
    /// </summary>
    public static string Daten => Testordner != "" ? Testordner : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LANVEDOR-SpamGuard");
    /// <summary>
    /// In test mode local files go into a "lokal" subfolder, so they stay apart from the data files
    /// in the same root.
    /// </summary>
    public static string Lokal => Testordner != "" ? Path.Combine(Testordner, "lokal") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorvaTra");

    /// <summary>
    /// Creating a folder that already exists does nothing, and the same path is returned, so this
    /// call can wrap a path expression.
    /// </summary>
    public static string Ordner(string p) { Directory.CreateDirectory(p); return p; }
    /// <summary>
    /// Errors are swallowed, so callers cannot tell whether a missing, locked or protected path was
    /// actually removed.
    /// </summary>
    public static void Weg(string pfad)
    {
        try
        {
            if (Directory.Exists(pfad)) Directory.Delete(pfad, true);
            else if (File.Exists(pfad)) File.Delete(pfad);
        }
        catch { }
    }

    /// <summary>
    /// Each entry is deleted through Weg, so one locked temp file does not stop the rest; the outer
    /// try only covers a failure to list the temp folder.
    /// </summary>
    public static void Aufraeumen()
    {
        Weg(Path.Combine(Lokal, "update")); // abgestürzter Update-Rest
        try
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), "LANVEDOR-SpamGuard-Setup*")) Weg(f);
            foreach (var d in Directory.GetDirectories(Path.GetTempPath(), "lanvedor-spamguard-*")) Weg(d);
        }
        catch { }
    }

    /// Schreibt eine Zeile ins Protokoll im lokalen Ordner.
    public static void Log(string datei, string text)
    {
        try
        {
            Directory.CreateDirectory(Lokal);
            var pfad = Path.Combine(Lokal, datei);
            // Once the log passes 512 KiB (524288 bytes) it replaces any earlier ".alt" file, so
            // at most two generations exist and the next append starts a fresh file.
            if (File.Exists(pfad) && new FileInfo(pfad).Length > 512 * 1024) File.Move(pfad, pfad + ".alt", true);
            File.AppendAllText(pfad, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss ") + text + Environment.NewLine);
        }
        catch { }
    }

    public static string Ressource(string name)
    {
        // The name must be the full manifest resource name; a missing resource throws instead of
        // returning empty text.
        using var s = typeof(Hilfen).Assembly.GetManifestResourceStream(name) ?? throw new Exception("Im Programm fehlt " + name + ".");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    public static void Oeffnen(string ziel)
    {
        // Shell execution lets a URL or document open in its associated program; start failures
        // are ignored.
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); } catch { }
    }
}

/// <summary>Path.IsPathFullyQualified, das netstandard2.0 fehlt.</summary>
internal static class PfadErgaenzung
{
    extension(Path)
    {
        /// <summary>A rooted path that does not depend on the current drive or folder.</summary>
        public static bool IsPathFullyQualified(string pfad)
            => Path.DirectorySeparatorChar == '/' ? pfad.StartsWith("/")
                : pfad.StartsWith(@"\\") || (pfad.Length > 2 && pfad[1] == ':' && (pfad[2] == '\\' || pfad[2] == '/'));
    }
}

public sealed class Konfig
{
    private readonly string datei;
    private JsonObject daten;
    public string Ordner { get; }
    public string Datei => datei;
    private readonly object sperre = new();

    public Konfig(string ordner)
    {
        Ordner = ordner;
        Directory.CreateDirectory(ordner);
        datei = Path.Combine(ordner, "config.json");
        try
        {
            // A file whose root is not an object, such as an array, becomes an empty object;
            // invalid JSON goes to the catch block.
            daten = File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch
        {
            // The broken file is kept as a timestamped copy, because the next write would
            // overwrite config.json with the empty data.
            try { File.Copy(datei, datei + ".kaputt-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true); } catch { }
            daten = new JsonObject();
        }
        // Files with a password but no authMode are treated as password login, since the default
        // would otherwise be "key"; this is only saved on the next write.
        if (daten["authMode"] == null && !string.IsNullOrEmpty((string?)daten["password"])) daten["authMode"] = "password";
    }

    public JsonObject Alle()
    {
        lock (sperre)
        {
            var alle = (JsonObject)Vorgaben.DeepClone();
            // A key stored as JSON null shows up as null here, while Wert falls back to the
            // default for the same key.
            foreach (var (k, v) in daten) alle[k] = v?.DeepClone();
            return alle;
        }
    }

    private JsonNode? Wert(string s)
    {
        // The ?? falls back to the default both when the key is missing and when it holds JSON
        // null.
        lock (sperre) return daten[s] ?? Vorgaben[s];
    }

    public string Text(string s, string vorgabe = "")
    {
        var w = Wert(s);
        try
        {
            // Numbers and booleans return their JSON text, for example 22 gives "22"; arrays,
            // objects and missing keys return vorgabe.
            return w is JsonValue v ? (v.TryGetValue<string>(out var t) ? t : v.ToString()) : vorgabe;
        }
        catch { return vorgabe; }
    }

    public int Zahl(string s, int vorgabe = 0)
    {
        if (Wert(s) is JsonValue v)
        {
            if (v.TryGetValue<int>(out var i)) return i;
            // A non-integer is truncated toward zero, so 5.9 gives 5; strings such as "30" are
            // parsed next.
            if (v.TryGetValue<double>(out var d)) return (int)d;
            if (v.TryGetValue<string>(out var t) && int.TryParse(t, out var z)) return z;
        }
        return vorgabe;
    }

    public double Kommazahl(string s, double vorgabe = 0) =>
        Wert(s) is JsonValue v && v.TryGetValue<double>(out var d) ? d : vorgabe;

    /// <summary>
    /// Unlike Zahl, there is no string conversion, so "true" stored as text gives vorgabe.
    /// </summary>
    public bool Schalter(string s, bool vorgabe = false) =>
        Wert(s) is JsonValue v && v.TryGetValue<bool>(out var b) ? b : vorgabe;

    public bool Hat(string s)
    {
        // Only stored keys count: Hat("port") is false until it is set, even though Zahl("port")
        // returns the default 22.
        lock (sperre) return daten.ContainsKey(s);
    }

    public List<string> Liste(string s)
    {
        // Defaults are not consulted; non-string entries and empty strings are dropped.
        lock (sperre)
            return (daten[s] as JsonArray)?
                .Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) ? t : "")
                .Where(x => x != "")
                .ToList() ?? new List<string>();
    }

    public JsonNode? Knoten(string s)
    {
        // The clone keeps caller edits from changing stored data without a write.
        lock (sperre) return daten[s]?.DeepClone();
    }

    public void Setzen(string s, JsonNode? wert)
    {
        lock (sperre)
        {
            // A node can have only one parent, so the value is cloned; passing null stores JSON
            // null rather than removing the key.
            daten[s] = wert?.DeepClone();
            Schreiben();
        }
    }

    public void Weg(string s)
    {
        lock (sperre)
        {
            if (daten.Remove(s)) Schreiben();
        }
    }

    public void Mehrere(IDictionary<string, JsonNode?> werte)
    {
        lock (sperre)
        {
            // All keys are applied first and the file is written only once.
            foreach (var (k, v) in werte) daten[k] = v?.DeepClone();
            Schreiben();
        }
    }

    public void Liste(string s, IEnumerable<string> werte)
    {
        var a = new JsonArray();
        foreach (var w in werte) a.Add(w);
        Setzen(s, a);
    }

    /// <summary>
    /// Callers must hold sperre. Writing to ".neu" and then moving it over config.json replaces the
    /// file whole, so an interrupted write leaves the previous file intact.
    /// </summary>
    private void Schreiben()
    {
        var neu = datei + ".neu";
        File.WriteAllText(neu, daten.ToJsonString(Schoen), new UTF8Encoding(false));
        File.Move(neu, datei, true);
    }

    private static readonly JsonSerializerOptions Schoen = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static readonly JsonObject Vorgaben = new()
    {
        ["host"] = "",
        ["port"] = 22,
        ["user"] = "root",
        ["authMode"] = "key",
        ["password"] = "",
        ["keyFile"] = "",
        ["keyPassphrase"] = "",
        ["remoteCmd"] = "/usr/local/bin/spam-blacklist",
        ["autoScan"] = true,
        ["scanMinutes"] = 5,
        ["defaultComment"] = "LANVEDOR-SpamGuard",
        ["ownDomains"] = "",
        ["aliasMaxLen"] = 14,
        ["sprache"] = "de",
        ["design"] = "lanvedor",
        ["autoPostfach"] = true,
        ["postfachMinuten"] = 30,
        ["meldungNachLauf"] = true,
        ["autoUpdate"] = true,
        ["imHintergrund"] = true,
        ["fensterBeimStart"] = false,
        ["berichtTaeglich"] = false,
        ["berichtStunde"] = 7,
        ["berichtEmpfaenger"] = "",
        ["berichtDomains"] = "",
        ["berichtDkim"] = "default",
        ["berichtDmarc"] = "",
    };
}

public static class Geheim
{
    public static string Ablegen(string klar)
    {
        // Empty input gives "" with no prefix, and Lesen maps that back to "".
        if (string.IsNullOrEmpty(klar)) return "";
        var bytes = Encoding.UTF8.GetBytes(klar);
        if (OperatingSystem.IsWindows())
        {
            // DPAPI ties the bytes to the current Windows user. If it fails, or on other systems,
            // the value is only Base64-encoded under "plain:".
            try { return "dpapi:" + Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
            catch { }
        }
        return "plain:" + Convert.ToBase64String(bytes);
    }

    public static string Lesen(string abgelegt)
    {
        if (string.IsNullOrEmpty(abgelegt)) return "";
        try
        {
            var i = abgelegt.IndexOf(':');
            var art = i < 0 ? "" : abgelegt[..i];
            // Text without a colon is decoded whole, and any prefix other than "dpapi" is treated
            // as plain Base64.
            var nutz = i < 0 ? abgelegt : abgelegt[(i + 1)..];
            var bytes = Convert.FromBase64String(nutz);
            // A dpapi value outside Windows, invalid Base64, or a failed Unprotect (for example
            // under another user) all return "" instead of throwing.
            return art == "dpapi"
                ? (OperatingSystem.IsWindows() ? Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)) : "")
                : Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }
    }
}
