using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

/// <summary>
/// Die Anwendung hinter dem Programmfenster: Aufrufe kommen als JSON herein, die Antwort geht im
/// selben Format wieder hinaus.
/// </summary>
public sealed partial class Dienst
{
    /// <summary>Einstellungen fürs Einstellungsfenster, Kennwörter nur als Sternchen.</summary>
    private JsonObject StartEinst()
    {
        var einst = K.Alle();
        // An unset password stays "" rather than "***", so the window can tell a stored password
        // from a missing one.
        einst["password"] = K.Text("password", "") != "" ? "***" : "";
        einst["keyPassphrase"] = K.Text("keyPassphrase", "") != "" ? "***" : "";
        einst["ncPass"] = K.Text("ncPass", "") != "" ? "***" : "";
        if (einst["postfaecher"] is JsonArray pf)
            foreach (var konto in pf.OfType<JsonObject>())
                konto["kennwort"] = (string?)konto["kennwort"] is { Length: > 0 } ? "***" : "";
        // Liste, Stand und Merkerei sind große, interne Stoffe – das Fenster braucht keinen von ihnen.
        foreach (var intern in new[] { "sperrliste", "abgleichStand", "vorgemerkt" })
            einst.Remove(intern);
        return einst;
    }

    /// <summary>Die Aufrufschnittstelle: eine Anfrage kommt rein, eine Antwort geht raus – dieselbe Form wie gehabt.</summary>
    public async Task<string> Aufruf(string roh)
    {
        // This is declared outside the try so the error reply can still carry the request id when
        // it was read before the failure. If parsing itself fails, the reply has id 0.
        var id = 0L;
        try
        {
            var anfrage = JsonNode.Parse(roh)!.AsObject();
            // A missing or null id answers with 0.
            id = (long?)anfrage["id"] ?? 0;
            var methode = (string?)anfrage["m"] ?? "";
            // A missing "p", or one that is not an object, runs the method with no parameters.
            var p = anfrage["p"] as JsonObject ?? new JsonObject();
            object? ergebnis = await Ausfuehren(methode, p);
            return JsonSerializer.Serialize(new { id, ok = true, r = ergebnis });
        }
        catch (Exception e)
        {
            // Only the exception message is returned. The type and stack are not passed to the
            // window.
            return JsonSerializer.Serialize(new { id, ok = false, e = e.Message });
        }
    }


    /// <summary>Eine Liste aus einem Anfrage-Feld, leer sonst.</summary>
    static List<string> L(JsonObject p, string k)
    {
        if (p[k] is not JsonArray ar) return new();
        // Mit ToString(), nicht (string?): eine Zahl als Listeneintrag bliebe sonst stumm stehen.
        var v = new List<string>();
        // Null entries and empty strings are dropped, so the list never holds "".
        foreach (var x in ar) { var s = x?.ToString() ?? ""; if (s != "") v.Add(s); }
        return v;
    }

    /// <summary>Feld lesen, auch wenn es als Zahl ankommt.</summary>
    static string Tx(JsonObject p, string k)
        => p[k] is JsonValue v ? v.ToString() : "";

    /// <summary>Der Befehl, mit dem der Schlüssel auf den Server kommt.</summary>
    static string Befehl(string pub)
        => "mkdir -p ~/.ssh && chmod 700 ~/.ssh && echo '" + pub.Replace("'", "") +
           "' >> ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys";

    /// <summary>Aus der Anfrage ein Postfach und das Kennwort; leeres oder Stern-Kennwort nimmt das gemerkte.</summary>
    (JsonObject, string) KontoAus(JsonObject p)
    {
        var adr = Tx(p, "email").Trim();
        // The only check is for an '@'. Anything containing one is accepted.
        if (!adr.Contains('@'))
            throw new Exception(En ? "Please enter the email address." : "Bitte die E-Mail-Adresse eintragen.");
        var host = Tx(p, "host").Trim();
        if (host == "")
            throw new Exception(En ? "Please enter the IMAP server." : "Bitte den IMAP-Server eintragen.");
        JsonObject konto = new()
        {
            ["email"] = adr, ["host"] = host,
            ["port"] = int.TryParse(Tx(p, "port"), out var port) ? port : 993,
            ["sicher"] = Tx(p, "sicher") is "starttls" or "none" ? Tx(p, "sicher") : "ssl",
            ["anmeldung"] = Tx(p, "anmeldung").Trim(),
        };
        var pw = Tx(p, "kennwort");
        // "***" is the mask StartEinst sends for a stored password. When the window sends it back
        // unchanged, the saved password of the account at "index" is used instead. A missing or
        // out-of-range index gives "", which fails the check below.
        if (pw == "***")
        {
            // The index is read only on this path, so it matters only when the password was left
            // masked.
            var idx = (int?)p["index"] ?? -1;
            var arr = Konten();
            pw = idx >= 0 && idx < arr.Count ? Geheim.Lesen((string?)arr[idx]?["kennwort"]) : "";
        }
        if (pw == "")
            throw new Exception(En ? "Please enter the password (or app password)." : "Bitte das Kennwort (oder App-Passwort) eintragen.");
        return (konto, pw);
    }

    /// <summary>Regler, die für den Lauf unterwegs keine Bedeutung haben und darum nicht gesperrt gehören.</summary>
    static readonly HashSet<string> Frei = new()
    {
        "design", "sprache", "teiler", "seite", "autoScan", "scanMinutes",
        "defaultComment", "autoPostfach", "postfachMinuten", "meldungNachLauf", "autoUpdate",
        "imHintergrund", "fensterBeimStart", "berichtTaeglich", "berichtStunde",
        "berichtEmpfaenger", "berichtDomains", "berichtDkim", "berichtDmarc", "hgFarbe",
        "testzeitGezeigt", "spalten", "schrift"
    };

    /// <summary>Die Verbindung von Hand prüfen.</summary>
    string Verbindungstest() => new Server(K).Test();

    /// <summary>Die Domains vom Server neu holen; ein Fehler landet nur im Protokoll.</summary>
    async Task DomainsLaden()
    {
        // A failure here is logged and swallowed, so the caller goes on with the previous domains.
        try { await DomainsAktualisieren(); }
        catch (Exception e) { Log((En ? "Domains from the server: " : "Domains vom Server: ") + Erste(e.Message)); }
    }

    /// <summary>Welche Version auf dem Server liegt.</summary>
    string VersionServer() => new Server(K).SkriptVersionServer();

    string Einspielen() => new Server(K).SkriptEinspielen();

    /// <summary>
    /// The entries are joined with ';', so a ';' inside an entry becomes ',' and line breaks become
    /// spaces. This keeps each entry one field on one line. For example, ["a;b", "c\nd"] gives
    /// "a,b;c d".
    /// </summary>
    internal static string CsvZeile(params string[] l)
        => string.Join(";", l.Select(x => (x ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ")));

    /// <summary>Whitelist vom Server lesen.</summary>
    string Aufraeumen() => new Server(K).Whitelist();

    /// <summary>Whitelist nachsehen, ohne sonst etwas anzufassen.</summary>
    string Nachsehen() => new Server(K).Whitelist();

    // Fortschritt des Ziel-Updates: die Schaltfläche zeigt den Stand, statt stumm still zu stehen.
    void UpdFortschritt(long a, long g) => Melden("updateFortschritt", new { aktuell = a, gesamt = g });
}
