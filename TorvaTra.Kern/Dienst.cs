using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    public Konfig K { get; }
    public Lizenz Lizenz { get; }
    public Aktualisierung Update { get; }
    public Verlauf Verlauf { get; }

    /// <summary>Ereignisse für die Oberfläche als JSON-Zeile: log, meldung</summary>
    public event Action<string>? Ereignis;


    /// <summary>
    /// nach dem letzten Gesamtlauf wirklich nachgesehen?
    /// true = erreicht, false = nicht, null = noch nicht
    /// </summary>
    public bool? ServerOk { get; private set; }
    public DateTime? LetzterCheck { get; private set; }
    public int LetzterFund { get; private set; }

    private readonly IHost host;
    private string? updateDatei;
    private readonly SemaphoreSlim arbeit = new(1, 1);
    private readonly List<JsonObject> protokoll = new();
    private CancellationTokenSource? ncAnmeldung, checkAbbruch, takt;
    private readonly SemaphoreSlim domainsSperre = new(1, 1);

    public Dienst(IHost host)
    {
        this.host = host;
        K = new Konfig(Hilfen.Daten);
        Lizenz = new Lizenz(Hilfen.Daten);
        Update = new Aktualisierung(Lizenz);
        Verlauf = new Verlauf(Hilfen.Daten);
        Ordner();
    }

    /// <summary>Ist die Ansicht auf Englisch gestellt?</summary>
    bool En => K.Text("sprache", "") == "en";

    public void Melden(string e, object d)
        => Ereignis?.Invoke(JsonSerializer.Serialize(new { e, d }));

    public void Log(string text)
    {
        var nachricht = new JsonObject
        {
            ["zeit"] = DateTime.Now.ToString("HH:mm:ss"),
            ["text"] = text
        };
        lock (protokoll)
        {
            protokoll.Add(nachricht);
            // Keeps the in-memory log bounded: once it passes 800 entries the oldest 200 are
            // dropped, leaving 600, so trimming happens in batches rather than on every call.
            if (protokoll.Count > 800) protokoll.RemoveRange(0, 200);
        }
        Hilfen.Log("protokoll.log", text);
        Melden("log", nachricht);
    }

    /// <summary>
    /// Bildschirmmeldung für die Oberfläche — oder, wenn das Fenster zu ist,
    /// als Sprechblase am Tray-Symbol. Ist das Fenster offen, genügt die
    /// Anzeige dort; zwei Meldungen gleichzeitig wären ein Zuviel.
    /// </summary>
    /// <param name="klein">
    /// kleine Rückmeldung (z. B. die Neu-Prüfung): nur die ersten vier Zeilen, und
    /// nicht die breite Meldungs-Leiste
    /// </param>
    /// <param name="still">
    /// ohne irgendeine Anzeige — für Meldungen, die schon an anderer Stelle
    /// erscheinen (z. B. bei geöffnetem Hinzufügen-Fenster)
    /// </param>
    void Ergebnis(string titel, List<string> zeilen, bool ok,
        bool still = false, bool klein = false)
    {
        if (still) return;
        if (klein || !host.Sichtbar)
            host.Hinweis(titel, string.Join("\n", zeilen.Take(4)), ok);
        else Melden("meldung", new { titel, zeilen, ok });
    }

    JsonArray Protokoll()
    {
        lock (protokoll)
        {
            var feld = new JsonArray();
            // Entries are deep-cloned so the returned array holds no JSON nodes still parented in
            // the shared log; a node can belong to only one parent.
            foreach (var n in protokoll) feld.Add(n.DeepClone());
            return feld;
        }
    }

    /// <summary>
    /// Der Arbeitsordner aus der Konfiguration. Fehlt er oder ist er kein
    /// vollständiger Pfad, gilt der Datenordner.
    /// </summary>
    public string Arbeitsordner
    {
        get
        {
            string ordner = K.Text("workDir", "");
            // A relative or empty path falls back to the data folder, so the working folders never
            // depend on the current directory.
            return ordner.Length > 0 && Path.IsPathFullyQualified(ordner)
                ? ordner
                : Hilfen.Daten;
        }
    }
    public string Eingang => Path.Combine(Arbeitsordner, "eingang");
    public string Eingetragen => Path.Combine(Arbeitsordner, "eingetragen");
    public string Fehler => Path.Combine(Arbeitsordner, "fehler");

public string VonLanvedorMail => Path.Combine(Hilfen.Daten, "von-lanvedor-mail");

    void Ordner()
    {
        // Creation errors are ignored per folder so that one inaccessible path doesn't stop the
        // others from being created.
        foreach (var o in new[] { Arbeitsordner, Eingang, Eingetragen, Fehler })
            try { Directory.CreateDirectory(o); } catch { }
    }

    string FehlerLog(string titel, string text)
    {
        // Recreates the folders first, because the working folder may have changed or been deleted
        // since start-up.
        Ordner();
        // Every run of characters outside letters, digits, underscore and hyphen becomes one
        // hyphen, e.g. "Server: Fehler!" gives "Server-Fehler-". The name is then cut to at most
        // 40 characters.
        string name = Regex.Replace(titel, "[^A-Za-z0-9_-]+", "-");
        string datei = Path.Combine(Fehler, DateTime.Now.ToString("yyyyMMdd_HHmmss")
            + "_" + name[..Math.Min(40, name.Length)]
            + ".log");
        try
        {
            File.WriteAllText(datei,
                $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}\n{titel}\n\n{text}\n");
        }
        catch { }
        return datei;
    }

    /// <summary>
    /// Die eigenen Empfangsdomains — von Hand und die, die vom Server kamen.
    /// </summary>
    HashSet<string> Eigene
    {
        get
        {
            var d = Adressen.EigeneDomains(K.Text("ownDomains", ""));
            foreach (var x in ServerDomains())
            {
                string dom = (string?)x["d"] ?? "";
                if (dom.Length > 0) d.Add(dom);
            }
            return d;
        }
    }

    List<JsonObject> ServerDomains()
        => K.Knoten("serverDomains") is JsonArray a ? a.OfType<JsonObject>().ToList() : new();

    /// <summary>
    /// Die eingeschalteten Postfächer der eingeschalteten Domains auf dem Server.
    /// </summary>
    List<string> ServerPostfaecher()
        => MitServer ? ServerDomains()
            .Where(d => (bool?)d["an"] != false)
            .SelectMany(d => (d["p"] is JsonArray a ? a : new JsonArray()).OfType<JsonObject>()
                .Where(x => (bool?)x["an"] != false).Select(x => (string)d["d"] + "/" + (string)x["n"]))
            .ToList()
            : new();

    /// <summary>Wie viele Empfangsstellen es gibt — Konten dieses Rechners und Postfächer auf dem Server.</summary>
    int AnzahlPostfaecher => Konten().Count + ServerPostfaecher().Count;

    /// <summary>Fragt die Domains und Postfächer vom Server ab.</summary>
    public async Task<List<string>> DomainsAktualisieren()
    {
        if (!MitServer) throw new ServerFehler(En ? "No server connection set up." : "Es ist keine Server-Verbindung eingerichtet.");

        // Only one domain refresh runs at a time, so two overlapping calls cannot both read the
        // old list and overwrite each other's result.
        await domainsSperre.WaitAsync();
        try
        {
        var (liste, plesk) = await Task.Run(() => new Server(K).DomainsHolen());
        // Reaching this line means the server answered, so the connection state is set to
        // reachable before the data is merged.
        ServerStand(true);

        // A domain that stands twice in the stored list keeps its first entry; the new list
        // below holds each domain once.
        var alt = K.Knoten("serverDomains") is JsonArray aAlt
            ? aAlt.OfType<JsonObject>().GroupBy(x => (string?)x["d"] ?? "").ToDictionary(g => g.Key, g => g.First())
            : new Dictionary<string, JsonObject>();

        var feld = new JsonArray();
        var neu = new List<string>();
        var mitPostfach = liste.Select(x => x.Domain).ToHashSet();

        foreach (var d in liste)
        {
            // Previous entry for this domain, or null for a domain not seen before; its on/off
            // switches are carried over.
            alt.TryGetValue(d.Domain, out var frueher);

            var alteP = (frueher?["p"] as JsonArray ?? new JsonArray())
                .OfType<JsonObject>().ToDictionary(
                    x => (string?)x["n"] ?? "",
                    x => (bool?)x["an"] != false);
            var p = new JsonArray();
            foreach (string pf in d.Postfaecher)
            {
                p.Add(new JsonObject
                {
                    ["n"] = pf,
                    ["an"] = alteP.TryGetValue(pf, out bool x) ? x : true
                });
                // A mailbox counts as new only inside a domain that was already known, so a
                // brand-new domain doesn't list all its mailboxes as well.
                if (frueher is not null && !alteP.ContainsKey(pf))
                    neu.Add($"{pf}@{d.Domain}");
            }
            // Marks a domain as a subdomain when another fetched domain is a suffix of it, e.g.
            // "mail.example.org" against "example.org". The leading dot keeps "badexample.org"
            // from matching.
            bool sub = mitPostfach.Any(o => d.Domain.EndsWith("." + o));

            feld.Add(new JsonObject
            {
                ["d"] = d.Domain,
                ["an"] = frueher is null || ((bool?)frueher["an"]) != false,
                ["sub"] = sub,
                ["p"] = p
            });
            // On the very first fetch the old list is empty, so nothing is reported as new; only
            // later fetches report added domains.
            if (frueher is null && alt.Count > 0) neu.Add(d.Domain);
        }

        K.Mehrere(new Dictionary<string, JsonNode?>
        {
            ["serverDomains"] = feld,
            ["serverDomainsZeit"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["serverDomainsPlesk"] = plesk
        });

        int pz = liste.Sum(x => x.Postfaecher.Count);
        Log(string.Format(En ? "Domains from the server: {0} domain(s) and subdomain(s), {1} mailbox(es)."
            : "Domains vom Server: {0} Domain(s) und Subdomain(s), {1} Postfach/Postfächer.",
            liste.Count, pz)
            + (neu.Count > 0 ? (En ? " New: " : " Neu: ") + string.Join(", ", neu.Take(10)) : ""));
        Melden("domains", null);
        Melden("zustand", ZustandDaten());
        return neu;
        }
        finally { domainsSperre.Release(); }
    }

    object DomainsDaten()
        => new
        {
            eigene = Adressen.EigeneDomains(K.Text("ownDomains", "")).OrderBy(x => x).ToList(),
            server = ServerDomains().Select(d => new
            {
                d = (string?)d["d"],
                an = (bool?)d["an"] != false,   // fehlt der Hebel, gilt die Domain
                sub = (bool?)d["sub"] == true,
                p = (d["p"] is JsonArray a ? a : new JsonArray()).OfType<JsonObject>()
                    .Select(x => new { n = (string?)x["n"],
                        an = (bool?)x["an"] != false }).ToList()
            }).ToList(),
            zeit = K.Text("serverDomainsZeit", ""),
            @plesk = K.Schalter("serverDomainsPlesk", false),
            serverOk = MitServer
        };

    int AliasGrenze => K.Zahl("aliasMaxLen", 14);
    bool MitServer => Server.Eingerichtet(K);
    bool Darf => Lizenz.Darf();

    /// <summary>Die merkbare Sperrliste — nur hier geht sie in die Konfiguration.</summary>
    public List<string> EigeneListe()
        => K.Liste("sperrliste").Select(Adressen.Saeubern).Where(e => e is not null)
            .Select(e => e!).Distinct().OrderBy(e => e).ToList();

    /// <summary>
    /// Nimmt die Neuen in die eigene Liste auf.
    /// <paramref name="quelle"/> und <paramref name="vermerk"/> halten fest,
    /// woher die Sperrung kommt.
    /// </summary>
    List<string> ListeDazu(IEnumerable<string> e, string quelle = "hand", string? vermerk = null)
    {
        var alt = EigeneListe().ToHashSet();
        var neu = e.Select(Adressen.Saeubern).Where(x => x is not null && !alt.Contains(x))
            .Select(x => x!).Distinct().OrderBy(x => x).ToList();
        if (neu.Count > 0)
        {
            var info = K.Knoten("sperrlisteInfo") as JsonObject ?? new JsonObject();
            string z = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every added entry gets one shared timestamp plus its source and note; existing info
            // entries for other addresses stay untouched.
            foreach (string x in neu) info[x] = new JsonObject { ["zeit"] = z, ["quelle"] = quelle, ["vermerk"] = vermerk ?? "" };
            K.Setzen("sperrlisteInfo", info);
            K.Liste("sperrliste", alt.Union(neu).OrderBy(x => x));
            // The UI is notified only when something actually changed.
            Melden("liste", null);
        }
        return neu;
    }

    List<string> ListeWeg(IEnumerable<string> e)
    {
        var alt = EigeneListe().ToHashSet();
        var weg = e.Select(Adressen.Saeubern).Where(x => x is not null && alt.Contains(x))
            .Select(x => x!).Distinct().ToList();
        if (weg.Count > 0)
        {
            // Removed entries keep their record in "sperrlisteInfo"; only the list itself is
            // rewritten.
            K.Liste("sperrliste", alt.Except(weg).OrderBy(x => x));
            Melden("liste", null);
        }
        return weg;
    }

    /// <summary>Eigene Liste + Serverliste: das, was hier wirklich gesperrt ist.</summary>
    (List<string> Liste, bool ServerOk) Gesamt()
    {
        var alle = EigeneListe().ToHashSet();
        bool ok = true;
        if (MitServer)
        {
            try
            {
                var liste = Server.ListeLesen(new Server(K).Bestand()).Item1;
                // Server entries without an @ are bare domains and are stored as "@domain". Any
                // extra leading @ is trimmed so "@@x" and "x" both become "@x".
                foreach (string x in liste) alle.Add(x.Contains('@') ? x : "@" + x.TrimStart('@'));
                ServerStand(true);
            }
            catch (ServerFehler e)
            {
                ok = false;
                ServerStand(false);
                Log((En ? "Server list not readable, only the own list applies: "
                    : "Serverliste nicht lesbar, nur die eigene Liste gilt: ") + Erste(e.Message));
            }
        }
        return (alle.OrderBy(x => x).ToList(), ok);
    }

    static string Erste(string s) => s.Split('\n')[0];

    void ServerStand(bool ok)
    {
        // State events and the host update fire only on an actual change, so repeated successful
        // reads cause no repeated events.
        if (ServerOk != ok)
        {
            ServerOk = ok;
            Melden("zustand", ZustandDaten());
            host.Zustand();
        }
    }

    /// <summary>
    /// Merkt Domains und Adressen vor; eine reine Domain bekommt ein
    /// führendes @.
    /// </summary>
    void Vormerken(IEnumerable<string> d)
    {
        var alt = K.Liste("vorgemerkt").ToHashSet();
        foreach (string x in d)
            if (!string.IsNullOrEmpty(x)) alt.Add(x.StartsWith('@') || x.Contains('@') ? x : "@" + x);
        K.Liste("vorgemerkt", alt.OrderBy(y => y));
        Melden("lizenz", Lizenz.Zustand());
    }

    (string Url, string Benutzer, string Geheimnis)? NcDaten()
    {
        string url = K.Text("ncUrl", "").Trim(), user = K.Text("ncUser", "").Trim();
        string pass = Geheim.Lesen(K.Text("ncPass", ""));
        // Returns null unless URL, user and decrypted password are all non-empty.
        return url != "" && user != "" && pass != "" ? (url, user, pass) : null;
    }

    /// <summary>Die Postfächer des Rechners — leer, wenn keines da ist.</summary>
    JsonArray Konten()
        => K.Knoten("postfaecher") is JsonArray a ? a : new JsonArray();
}
