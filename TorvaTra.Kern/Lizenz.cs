using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace TorvaTra.Kern;

/// <summary>
/// Lizenz und Probezeit. Der erste Tag der Probezeit steht in der Registry (oder in
/// <see cref="RegistryErsatz"/>), die Lizenz selbst im Datenordner.
/// </summary>
public sealed class Lizenz
{
    /// <summary>How many days the trial runs, counted from its first day.</summary>
    public const int Probetage = 14;

    /// <summary>Der Lizenzserver des Herstellers; TORVATRA_LIZENZSERVER setzt einen anderen.</summary>
    private const string Hersteller = "https://lanvedor.example/lizenz";

    /// <summary>
    /// A JSON file that stands for the registry (test profiles). When null, the first day of the
    /// trial lives under HKCU.
    /// </summary>
    public static string? RegistryErsatz { get; set; }

    private const string Schluessel = @"Software\LANVEDOR\SpamGuard";
    internal static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string datei;
    private readonly object sperre = new();

    public Lizenz(string ordner) => datei = Path.Combine(ordner, "lizenz.json");

    /// <summary>Die Adresse des Lizenzservers, ohne Schrägstrich am Ende.</summary>
    internal static string Basis =>
        (Environment.GetEnvironmentVariable("TORVATRA_LIZENZSERVER") is { Length: > 0 } s ? s : Hersteller).TrimEnd('/');

    private JsonObject Lesen()
    {
        lock (sperre)
            try { return File.Exists(datei) ? JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? new() : new(); }
            catch { return new JsonObject(); }
    }

    private void Schreiben(Action<JsonObject> aendern)
    {
        lock (sperre)
        {
            var d = Lesen();
            aendern(d);
            File.WriteAllText(datei, d.ToJsonString());
        }
    }

    /// <summary>
    /// The first day of the trial; on the very first call it is today and is stored. When neither
    /// the registry nor its stand-in can be read or written, there is no trial.
    /// </summary>
    private DateTime? ErsterTag()
    {
        const string name = "ersterTag";
        var heute = DateTime.Today.ToString("yyyy-MM-dd");
        try
        {
            string? wert;
            if (RegistryErsatz is { } ersatz)
            {
                var d = File.Exists(ersatz) ? JsonNode.Parse(File.ReadAllText(ersatz)) as JsonObject ?? new() : new JsonObject();
                wert = (string?)d[name];
                if (wert is null) { d[name] = wert = heute; File.WriteAllText(ersatz, d.ToJsonString()); }
            }
            else
            {
                using var k = Registry.CurrentUser.CreateSubKey(Schluessel);
                wert = k.GetValue(name) as string;
                if (wert is null) k.SetValue(name, wert = heute);
            }
            return DateTime.TryParseExact(wert, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var t) ? t : null;
        }
        catch { return null; }
    }

    public bool Darf() => (bool?)Zustand()["darf"] == true;

    /// <summary>Lizenz, Probezeit und die zuletzt geholte Versionsauskunft für die Oberfläche.</summary>
    public JsonObject Zustand()
    {
        var d = Lesen();
        string token = (string?)d["token"] ?? "";
        bool lizenz = token != "" && (bool?)d["gueltig"] == true;
        int rest = ErsterTag() is DateTime t ? Math.Max(0, Probetage - (int)(DateTime.Today - t).TotalDays) : 0;
        return new JsonObject
        {
            ["lizenz"] = lizenz,
            ["probe"] = !lizenz && rest > 0,
            ["probeTage"] = rest,
            ["darf"] = lizenz || rest > 0,
            // Only the end of the token is shown.
            ["token"] = token.Length > 4 ? "…" + token[^4..] : token,
            ["geprueft"] = (string?)d["geprueft"] ?? "",
            ["hinweis"] = (string?)d["hinweis"] ?? "",
            ["serverVersion"] = (string?)d["serverVersion"] ?? "",
            ["versionHinweis"] = (string?)d["versionHinweis"] ?? "",
            ["versionHinweisEn"] = (string?)d["versionHinweisEn"] ?? "",
            ["setup"] = (string?)d["setup"] ?? "",
        };
    }

    /// <summary>Fragt den Lizenzserver nach dem Token: (angenommen, Hinweis des Servers).</summary>
    private static async Task<(bool Gueltig, string Hinweis)> Pruefen(string token)
    {
        HttpResponseMessage antwort;
        try
        {
            antwort = await Netz.PostAsJsonAsync(Basis + "/pruefen",
                new { produkt = Programm.Produkt, version = Programm.Version, token });
        }
        catch (Exception e) { throw new Exception("Der Lizenzserver ist nicht erreichbar: " + e.Message); }
        using (antwort)
        {
            if (!antwort.IsSuccessStatusCode)
                throw new Exception($"Der Lizenzserver antwortet nicht wie erwartet (Code {(int)antwort.StatusCode}).");
            var d = JsonNode.Parse(await antwort.Content.ReadAsStringAsync());
            return ((bool?)d?["gueltig"] == true, (string?)d?["hinweis"] ?? "");
        }
    }

    public async Task<(bool, string)> Aktivieren(string token)
    {
        token = (token ?? "").Trim();
        if (token == "") return (false, "Bitte den Lizenzschlüssel eintragen.");
        try
        {
            var (gueltig, hinweis) = await Pruefen(token);
            if (!gueltig) return (false, hinweis != "" ? hinweis : "Der Lizenzserver hat den Schlüssel abgelehnt.");
            Schreiben(d => { d["token"] = token; d["gueltig"] = true; d["hinweis"] = hinweis; d["geprueft"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); });
            return (true, hinweis);
        }
        catch (Exception e) { return (false, e.Message); }
    }

    /// <summary>
    /// Checks the stored token again. An unreachable server changes only the hint, so the last
    /// answer of the server still decides.
    /// </summary>
    public async Task<JsonObject> Nachpruefen()
    {
        string token = (string?)Lesen()["token"] ?? "";
        if (token == "") return Zustand();
        try
        {
            var (gueltig, hinweis) = await Pruefen(token);
            Schreiben(d => { d["gueltig"] = gueltig; d["hinweis"] = hinweis; d["geprueft"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"); });
        }
        catch (Exception e) { Schreiben(d => d["hinweis"] = e.Message); }
        return Zustand();
    }

    public void TokenEntfernen()
        => Schreiben(d => { d.Remove("token"); d.Remove("gueltig"); d.Remove("geprueft"); d.Remove("hinweis"); });

    /// <summary>Holt die Versionsauskunft (Version, Hinweise, Setup-Adresse) und merkt sie.</summary>
    public async Task VersionHolen()
    {
        JsonNode? d;
        try
        {
            var text = await Netz.GetStringAsync(Basis + "/version?produkt=" + Uri.EscapeDataString(Programm.Produkt)
                + "&version=" + Uri.EscapeDataString(Programm.Version));
            d = JsonNode.Parse(text);
        }
        catch (Exception e) { throw new Exception("Der Update-Server ist nicht erreichbar: " + e.Message); }
        Schreiben(z =>
        {
            foreach (var (feld, name) in new[] { ("serverVersion", "version"), ("versionHinweis", "hinweis"), ("versionHinweisEn", "hinweisEn"), ("setup", "setup") })
                z[feld] = (string?)d?[name] ?? "";
        });
    }
}
