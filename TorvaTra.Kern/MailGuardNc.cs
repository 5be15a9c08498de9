/*
 * Talks to a Nextcloud app's OCS interface and keeps a local blocklist in step with the server's
 * list. AnmeldungStarten and AnmeldungAbwarten run a browser-confirmed Login Flow v2 to obtain the
 * server, login name and app password. An instance built from these credentials reads the server
 * list through Liste, which also refills Quellen. Abgleichen compares that list with the local set
 * and the last agreed stand, sends changes through Aendern, and reports both sides. Every request
 * goes through Anfrage on one shared HttpClient, and transport failures become MailGuardFehler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaTra.Kern;

/// <summary>
/// Spricht mit der Nextcloud ueber die OCS-Schnittstelle
/// /ocs/v2.php/apps/glxmailguard/api/v1 — mit Basic-Anmeldung.
/// </summary>
public sealed class MailGuardNc
{
    /// <summary>
    /// Every OCS call combines benutzer and kennwort into a Basic header, and basis has already
    /// been normalised by Url.
    /// </summary>
    private readonly string basis, benutzer, kennwort;

    /// <summary>Woher welcher Eintrag stammt — fuer die Anzeige.</summary>
    public Dictionary<string, string> Quellen { get; } = new();

    public MailGuardNc(string basis, string benutzer, string kennwort)
    {
        this.basis = Url(basis);
        this.benutzer = benutzer;
        this.kennwort = kennwort;
    }

    /// <summary>
    /// Schreibt die Adresse so, dass <c>Url() + Pfad</c> stimmt.
    ///
    /// Links auf der Seite der App lauten <c>&lt;base&gt;/index.php/apps/..</c>.
    /// Wer eine solche Adresse eingesetzt hat, bekaeme sonst index.php doppelt.
    /// </summary>
    public static string Url(string b)
    {
        b = (b ?? "").Trim().TrimEnd('/');
        if (b != "" && !b.Contains("://"))
            b = "https://" + b;
        // Each suffix is removed at most once, and the order matters: removing the app suffix
        // first exposes index.php as the ending, while the reverse order would keep it.
        foreach (var teil in new[] { "/apps/glxmailguard", "/index.php" })
            if (b.EndsWith(teil))
                b = b[..^teil.Length];
        return b;
    }

    /// <summary>
    /// A single client is shared by all instances and static calls, and the 30-second timeout
    /// applies to each request.
    /// </summary>
    private static readonly HttpClient Netz = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static async Task<(int, string)> Anfrage(HttpRequestMessage r)
    {
        r.Headers.Add("OCS-APIRequest", "true");
        r.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        r.Headers.UserAgent.ParseAdd("LANVEDOR-SpamGuard");
        try
        {
            // Any status code, including error codes, is returned to the caller for checking. Only
            // exceptions such as network failures or timeouts are turned into MailGuardFehler.
            using var antwort = await Netz.SendAsync(r);
            var code = (int)antwort.StatusCode;
            var text = await antwort.Content.ReadAsStringAsync();
            return (code, text);
        }
        catch (Exception ex)
        {
            throw new MailGuardFehler("Die Nextcloud ist nicht erreichbar: " + ex.Message);
        }
    }

    /* ---------------- Anmeldung ----------------
       Login Flow v2: die Anmeldung wird im Browser bestaetigt, hier wird
       per POST nachgefragt, bis das App-Passwort vorliegt. */

    public static async Task<(string login, string endpunkt, string zeichen)> AnmeldungStarten(string b)
    {
        // The flow starts with a POST that has an empty form body.
        var (code, text) = await Anfrage(new HttpRequestMessage(
                HttpMethod.Post, Url(b) + "/index.php/login/v2")
            { Content = new FormUrlEncodedContent(Array.Empty<KeyValuePair<string, string>>()) });
        if (code != 200)
            throw new MailGuardFehler($"Die Nextcloud bietet keine Anmeldung an (Antwort {code}). Stimmt die Adresse?");
        var d = JsonNode.Parse(text)!;
        var login = (string?)d["login"] ?? "";
        // The login address is returned to the caller, so only http or https addresses are
        // accepted.
        if (!login.StartsWith("https://") && !login.StartsWith("http://"))
            throw new MailGuardFehler("Die Nextcloud hat eine unerwartete Anmeldeadresse geliefert.");
        // If the poll endpoint or token is missing, an empty string is returned instead of an
        // error.
        return (login, (string?)d["poll"]?["endpoint"] ?? "", (string?)d["poll"]?["token"] ?? "");
    }

    /// <summary>Wartet, bis im Browser bestaetigt wurde — bis zu zehn Minuten.</summary>
    public static async Task<(string server, string benutzer, string kennwort)> AnmeldungAbwarten(
        string endpunkt, string zeichen, CancellationToken abbruch)
    {
        // The loop polls every two seconds against a ten-minute deadline, which allows about 300
        // attempts.
        var ende = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < ende && !abbruch.IsCancellationRequested)
        {
            var sende = new HttpRequestMessage(HttpMethod.Post, endpunkt)
            { Content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("token", zeichen) }) };
            var (code, text) = await Anfrage(sende);
            // Any answer other than 200 counts as not yet confirmed, and polling continues.
            if (code == 200)
            {
                var d = JsonNode.Parse(text)!;
                return ((string?)d["server"] ?? "", (string?)d["loginName"] ?? "", (string?)d["appPassword"] ?? "");
            }
            // If cancellation happens during the delay, Task.Delay throws. The catch leaves the
            // loop, so the caller gets the same error as on timeout.
            try { await Task.Delay(2000, abbruch); } catch { break; }
        }
        throw new MailGuardFehler("Die Anmeldung im Browser wurde nicht abgeschlossen.");
    }

    /* ---------------- OCS ---------------- */

    /// <summary>
    /// Eine Antwort dieser Form: <c>{"ocs":{"meta":{...},"data":...}}</c>.
    /// </summary>
    private async Task<JsonNode?> Ocs(HttpMethod m, string pfad, object? daten = null)
    {
        // The format=json query makes OCS answer in JSON instead of XML.
        var r = new HttpRequestMessage(m, basis + "/ocs/v2.php/apps/glxmailguard/api/v1" + pfad + "?format=json");
        r.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(benutzer + ":" + kennwort)));
        if (daten != null)
            r.Content = new StringContent(JsonSerializer.Serialize(daten), Encoding.UTF8, "application/json");

        var (code, text) = await Anfrage(r);
        if (code == 401)
            throw new MailGuardFehler("Die Nextcloud lehnt die Anmeldung ab. Ist das App-Passwort noch gültig?");
        // Both 404 and 998 are reported as the app being missing or switched off.
        if (code == 404 || code == 998)
            throw new MailGuardFehler("Auf dieser Nextcloud ist der LANVEDOR Mail Guard nicht installiert oder nicht eingeschaltet.");
        JsonNode? d;
        try { d = JsonNode.Parse(text); }
        catch { throw new MailGuardFehler($"Die Nextcloud antwortet unerwartet (Code {code})."); }

        var meta = d?["ocs"]?["meta"];
        // Success needs both HTTP 200 and meta.status "ok". The error text falls back to the HTTP
        // code when meta has no message.
        if (code != 200 || (string?)meta?["status"] != "ok")
            throw new MailGuardFehler("Der Mail Guard meldet einen Fehler: " + ((string?)meta?["message"] ?? code.ToString()));
        // Only the data part is returned, or null if it is absent.
        return d?["ocs"]?["data"];
    }

    public Task<JsonNode?> Hallo() => Ocs(HttpMethod.Get, "/hallo");

    /* ---------------- Abgleich ----------------
       Domaenen ohne @ werden als „@domaene“ gefuehrt, damit sie mit den
       Eintraegen der Tafel verglichen werden koennen. */

    public async Task<HashSet<string>> Liste()
    {
        var raus = new HashSet<string>();
        // Quellen is cleared so it reflects only the latest fetch.
        Quellen.Clear();
        // If data is not an array, the result is an empty set.
        if (await Ocs(HttpMethod.Get, "/sperrliste") is JsonArray daten)
            foreach (var zeile in daten.OfType<JsonObject>())
            {
                var eintrag = ((string?)zeile["eintrag"] ?? "").Trim().ToLowerInvariant();
                if (eintrag == "") continue;
                eintrag = (string?)zeile["art"] == "adresse" || eintrag.Contains('@')
                    ? eintrag : "@" + eintrag;
                raus.Add(eintrag);
                Quellen[eintrag] = (string?)zeile["quelle"] ?? "";
            }
        return raus;
    }

    /// <summary>
    /// Both lists are sent sorted, so the request body is stable.
    /// </summary>
    public Task<JsonNode?> Aendern(IEnumerable<string> dazu, IEnumerable<string> weg) =>
        Ocs(HttpMethod.Post, "/sperrliste/aendern", new
        {
            dazu = dazu.OrderBy(x => x).ToArray(),
            weg = weg.OrderBy(x => x).ToArray(),
        });

    /// <summary>Eine Ergebnismeldung, beide Seiten uebereinander.</summary>
    public record Ergebnis(
        List<string> DazuHier, List<string> WegHier,
        List<string> GesendetDazu, List<string> GesendetWeg,
        List<string> Stand, List<string> VonLanvedorMail);

    internal static List<string> Sortiert(IEnumerable<string> x) => x.OrderBy(y => y).ToList();

    /// <summary>Gleicht die Tafel mit der Nextcloud ab.</summary>
    public async Task<Ergebnis> Abgleichen(HashSet<string> hier, HashSet<string>? stand)
    {
        var nc = await Liste();
        HashSet<string> dazuHier, wegHier, gDazu, gWeg;
        // Without a stand, as on the first run, both sides are merged: server-only entries come
        // here and local-only entries are sent.
        if (stand == null)
        {
            dazuHier = nc.Except(hier).ToHashSet();
            wegHier = new(); gDazu = hier.Except(nc).ToHashSet(); gWeg = new();
        }
        else
        {
            // Example: stand {a,b}, hier {a,c}, nc {b,d} gives dazuHier {d}, wegHier {a}, gDazu
            // {c}, gWeg {b}. Both sides then end at {c,d}.
            dazuHier = nc.Except(stand).Except(hier).ToHashSet();
            wegHier = stand.Except(nc).Intersect(hier).ToHashSet();
            gDazu = hier.Except(stand).Except(nc).ToHashSet();
            gWeg = stand.Except(hier).Intersect(nc).ToHashSet();
            wegHier.ExceptWith(gDazu);
            gWeg.ExceptWith(dazuHier);
        }
        // The server is contacted only when there is something to add or remove.
        if (gDazu.Count > 0 || gWeg.Count > 0)
            await Aendern(gDazu, gWeg);
        // The new stand is the local set plus server additions minus server removals.
        var neuerStand = hier.Union(dazuHier).Except(wegHier);
        return new Ergebnis(Sortiert(dazuHier), Sortiert(wegHier), Sortiert(gDazu), Sortiert(gWeg), Sortiert(neuerStand),
            Sortiert(dazuHier.Where(e => Quellen.TryGetValue(e, out var q) && q == "glxmail")));
    }
}
