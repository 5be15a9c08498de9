/*
 * Connects to a mail server over SSH with SSH.NET, logging in with a password or a private key
 * taken from the configuration, runs shell commands there and turns their printed text into lists,
 * dictionaries and JSON. Every remote call goes through Lauf, which opens a fresh connection via
 * Verbinden, runs one command with optional standard input and disconnects; Skript builds on Lauf
 * for calls to the blacklist script and turns a nonzero exit code into a ServerFehler. The host
 * key seen on the first successful connection is stored in the configuration per host and port,
 * and later connections are refused while it differs, until SchluesselVergessen clears it. Static
 * parsers read the script's report text, and further static helpers create or read local key
 * files.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TorvaTra.Kern;

/// <summary>
/// Verbindung zum Mailserver über SSH. Anmeldung mit Kennwort oder mit einem vorhandenen Schlüssel.
/// </summary>
public sealed class Server
{
    /// <summary>
    /// Configuration store read on each property access, so changed host, port or credentials take
    /// effect at the next connection; Verbinden also writes the remembered host key back into it.
    /// </summary>
    private readonly Konfig k;

    public Server(Konfig k) => this.k = k;

    /// <summary>Ist ausreichend hinterlegt, um sich zu verbinden?</summary>
    public static bool Eingerichtet(Konfig k)
    {
        // A blank host means not set up; with key login only a key file path is needed, otherwise
        // the stored password text must be non-empty, checked as stored and not through
        // Geheim.Lesen.
        if (k.Text("host").Trim() == "") return false;
        return k.Text("authMode") == "key" ? k.Text("keyFile") != "" : k.Text("password") != "";
    }

    /// <summary>Farbcodes aus der Ausgabe von Skripten entfernen, damit nichts Kryptisches im Bericht landet.</summary>
    public static string OhneFarben(string s) => Ansi.Replace(s ?? "", "");

    private string Host => k.Text("host").Trim();
    /// <summary>
    /// Defaults to 22 and is clamped into the valid port range, e.g. 0 becomes 1 and 70000 becomes
    /// 65535.
    /// </summary>
    private int Port => Math.Clamp(k.Zahl("port", 22), 1, 65535);
    /// <summary>Eindeutige Kennung des Servers, damit ein gemerkter Schlüssel sich bei einem anderen Server nicht einmischt.</summary>
    private string Kennung => Host + ":" + Port;

    /// <summary>Den privaten Schlüssel aus der hinterlegten Datei laden.</summary>
    private PrivateKeyFile Schluessel()
    {
        // Missing path and missing file both stop here with the path or "(leer)" in the message.
        string pfad = k.Text("keyFile");
        if (pfad == "" || !File.Exists(pfad))
            throw new ServerFehler("Die Schlüsseldatei wurde nicht gefunden: " + (pfad == "" ? "(leer)" : pfad));

        string anfang;
        // Reads at most the first 200 characters; Read returns -1 at the end of the file, and
        // TakeWhile stops there, so short files give a shorter string.
        try { using var r = new StreamReader(pfad); anfang = new string(Enumerable.Range(0, 200).Select(_ => r.Read()).TakeWhile(c => c >= 0).Select(c => (char)c).ToArray()); }
        catch (Exception e) { throw new ServerFehler("Die Schlüsseldatei ließ sich nicht öffnen: " + e.Message); }
        // Public keys are recognised by a PEM header naming a public key or by the one-line
        // OpenSSH form that starts with the key type.
        if (anfang.Contains("PUBLIC KEY") || anfang.StartsWith("ssh-") || anfang.StartsWith("ecdsa-"))
            throw new ServerFehler("Das ist der ÖFFENTLICHE Schlüssel (.pub). Gebraucht wird die Datei OHNE die Endung .pub, die bleibt auf deinem Rechner.");

        // An empty passphrase means the key is opened without one.
        string kennwort = Geheim.Lesen(k.Text("keyPassphrase"));

        try
        {
            // A protected key opened without passphrase raises SshPassPhraseNullOrEmptyException,
            // which the first catch turns into a hint about the passphrase field.
            return kennwort == "" ? new PrivateKeyFile(pfad) : new PrivateKeyFile(pfad, kennwort);
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            throw new ServerFehler("Der Schlüssel ist mit einem Kennwort geschützt. Trag es im Feld „Kennwort des Schlüssels“ ein.");
        }
        catch (Exception e)
        {
            // The header read above is reused: a file that declares itself a PuTTY key gets
            // conversion advice instead of the raw library message.
            if (anfang.Contains("PuTTY-User-Key-File"))
                throw new ServerFehler("Diese PuTTY-Datei (.ppk) ließ sich nicht lesen. In PuTTYgen öffnen und über Conversions > Export OpenSSH key speichern.");
            throw new ServerFehler("Der Schlüssel konnte nicht gelesen werden: " + e.Message);
        }
    }

    /// <summary>
    /// Builds the login method, connects and applies host key pinning; the connected client goes to
    /// the caller, who must dispose it.
    /// </summary>
    private SshClient Verbinden()
    {
        if (Host == "") throw new ServerFehler("Es ist keine Server-Adresse eingetragen.");
        string benutzer = k.Text("user", "root").Trim();
        // Falls back to root both when no user is configured and when it is only whitespace.
        if (benutzer == "") benutzer = "root";

        AuthenticationMethod anmeldung;
        if (k.Text("authMode") == "key")
        {
            anmeldung = new PrivateKeyAuthenticationMethod(benutzer, Schluessel());
        }
        else
        {
            string kennwort = Geheim.Lesen(k.Text("password"));
            if (kennwort == "") throw new ServerFehler("Es ist kein Kennwort hinterlegt.");
            anmeldung = new PasswordAuthenticationMethod(benutzer, kennwort);
        }

        // The 12-second timeout applies to establishing the connection, not to commands run later.
        var client = new SshClient(new ConnectionInfo(Host, Port, benutzer, anmeldung) { Timeout = TimeSpan.FromSeconds(12) });
        string? gesehen = null;
        string gespeichert = k.Text("hostSchluessel");
        // The stored value has the form "host:port=<key name> <SHA256 fingerprint>" and holds one
        // server only; for another host or port, e.g. stored "h:22=…" while connecting to h:2222,
        // gemerkt is empty and the entry is replaced after connecting.
        string gemerkt = gespeichert.StartsWith(Kennung + "=") ? gespeichert[(Kennung.Length + 1)..] : "";
        // Trust on first use: with nothing remembered any key is accepted, otherwise only an exact
        // match of name and fingerprint. Refusing makes Connect throw SshConnectionException,
        // which the filtered catch below recognises by comparing gesehen with gemerkt.
        client.HostKeyReceived += (_, e) =>
        {
            gesehen = e.HostKeyName + " " + e.FingerPrintSHA256;
            e.CanTrust = gemerkt == "" || gemerkt == gesehen;
        };
        // The filtered catch must stay before the general ones; each failure path disposes the
        // client before throwing so no half-open connection is left.
        try
        { client.Connect(); }
        catch (SshConnectionException) when (gemerkt != "" && gesehen != null && gesehen != gemerkt)
        {
            client.Dispose();
            throw new ServerFehler("Der Server meldet sich mit einem anderen Schlüssel als beim ersten Mal. Das passiert nach einer Neuinstallation des Servers, kann aber auch ein Angriff sein. Wenn du den Server neu aufgesetzt hast: Verbindung > „Neuem Server-Schlüssel vertrauen“.\n\nGemerkt: " + gemerkt + "\nJetzt: " + gesehen);
        }
        catch (SshAuthenticationException)
        { client.Dispose(); throw new ServerFehler("Anmeldung abgelehnt: Benutzername, Kennwort oder Schlüssel stimmen nicht."); }
        catch (SshOperationTimeoutException)
        { client.Dispose(); throw new ServerFehler("Zeitüberschreitung: der Server antwortet nicht."); }
        catch (SocketException e)
        { client.Dispose(); throw new ServerFehler($"Keine Verbindung zu {Host}:{Port}: {e.Message}"); }
        catch (ServerFehler) { client.Dispose(); throw; }
        catch (Exception e) { client.Dispose(); throw new ServerFehler("Verbindung fehlgeschlagen: " + e.Message); }

        // Only reached after a successful connect, so a key is remembered only when the login
        // itself worked.
        if (gemerkt == "" && gesehen != null)
            k.Setzen("hostSchluessel", Kennung + "=" + gesehen); // einmal gemerkt, von da an wird jede Abweichung erkannt
        return client;
    }

    /// <summary>Den beim ersten Mal gemerkten Schlüssel verwerfen, wenn der Server neu aufgesetzt wurde.</summary>
    public void SchluesselVergessen() => k.Weg("hostSchluessel");

    /// <summary>Einen Befehl auf dem Mailserver ausführen. Liefert Statuscode, Ausgabe und Fehlerausgabe.</summary>
    public (int Code, string Ausgabe, string Fehler) Lauf(string befehl, int sekunden = 60, byte[]? eingabe = null)
    {
        // Each call pays a full SSH handshake but shares no connection state with other calls.
        using var ssh = Verbinden();
        try
        {
            using var cmd = ssh.CreateCommand(befehl);
            // When the command runs longer, EndExecute throws SshOperationTimeoutException, caught
            // below.
            cmd.CommandTimeout = TimeSpan.FromSeconds(sekunden);
            // The command must be started before its input is written; disposing the input stream
            // at the end of the using block ends the remote input, so commands such as cat know
            // the data is complete. Without this, EndExecute would wait for a command still
            // reading input.
            var async = cmd.BeginExecute();
            if (eingabe is not null)
            {
                using var stream = cmd.CreateInputStream();
                stream.Write(eingabe, 0, eingabe.Length);
            }
            cmd.EndExecute(async);
            // A missing exit status becomes -1, so callers testing for 0 treat it as failure;
            // colour codes are stripped from both output streams.
            return (Convert.ToInt32(cmd.ExitStatus ?? -1), OhneFarben(cmd.Result), OhneFarben(cmd.Error));
        }
        catch (SshOperationTimeoutException) { throw new ServerFehler("Der Server hat nicht rechtzeitig geantwortet."); }
        finally { try { ssh.Disconnect(); } catch { } }
    }

    private string Skript(string args, int sekunden)
    {
        // Only exactly "en" selects English; any other value, including blank, gives "de".
        string sprache = k.Text("sprache", "de") == "en" ? "en" : "de";
        string skript = k.Text("remoteCmd", "/usr/local/bin/spam-blacklist").Trim();
        // The script path is placed unquoted into the command line, so a path with spaces, quotes,
        // backslashes, line breaks or shell operators is replaced by the default.
        if (skript == "" || skript.Any(ch => " ;&|`$<>\"'\\\n\r".Contains(ch))) skript = "/usr/local/bin/spam-blacklist";
        // LANVEDOR_LANG is always "de" or "en", whatever the configured value is.
        var (code, ausgabe, fehler) = Lauf($"LANVEDOR_LANG={sprache} {skript} {args}", sekunden);
        // The error text prefers standard error and falls back to standard output when that is
        // blank.
        if (code != 0)
            throw new ServerFehler($"Der Server meldet einen Fehler (Code {code}): " + (fehler.Trim() != "" ? fehler.Trim() : ausgabe.Trim()));
        return ausgabe;
    }

    /// <summary>
    /// Matches terminal escape sequences such as ESC[1;31m.
    /// </summary>
    private static readonly Regex Ansi = new(@"\x1b\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
    /// <summary>
    /// Characters allowed in an entry sent to the script; it excludes spaces, quotes, backticks,
    /// dollar and semicolon, and the semicolon then serves as separator in Liste.
    /// </summary>
    private static readonly Regex Sicher = new(@"^[@A-Za-z0-9._%+\-/:]+$", RegexOptions.Compiled);
    private static readonly Regex Punkt = new(@"^\s*[•*\-]\s*(?<domain>[@A-Za-z0-9._%+-]+)\s*$");
    /// <summary>
    /// A "Key: value" line whose key has only letters, umlauts, hyphens and spaces, e.g. "Einträge
    /// gesamt: 12" gives key "Einträge gesamt" and value "12"; dots in the key, as in domains, make
    /// it fail.
    /// </summary>
    private static readonly Regex Zustand = new(@"^\s*(?<key>[A-Za-zÄÖÜäöü\- ]+):\s+(?<value>.+?)\s*$");
    /// <summary>
    /// A domain with an alphabetic top-level part followed later by a trailing number, e.g.
    /// "spam.example.com ..... 17 Treffer" gives domain "spam.example.com" and count "17".
    /// </summary>
    private static readonly Regex Treffer = new(@"(?<domain>[A-Za-z0-9._-]+\.[A-Za-z]{2,}).*?(?<count>\d+)\s*(?:Treffer|hits)?\s*$", RegexOptions.IgnoreCase);
    /// <summary>
    /// An IPv4 address with optional /prefix and optional bullet; octet ranges are not checked.
    /// </summary>
    private static readonly Regex IpZeile = new(@"^\s*[•*-]?\s*(?<ip>\d{1,3}(?:\.\d{1,3}){3}(?:/\d{1,2})?)\s*$");

    /// <summary>
    /// Entries failing Sicher are dropped without notice; the rest are joined with ";" into one
    /// script argument, and an empty result is an error.
    /// </summary>
    private static string Liste(IEnumerable<string> l)
    {
        var saubere = l.Where(e => Sicher.IsMatch(e)).ToList();
        if (saubere.Count == 0) throw new ServerFehler("Es wurden keine gültigen Einträge übergeben.");
        return string.Join(";", saubere);
    }

    /// <summary>Verbindung prüfen, ohne am Bestand etwas zu ändern.</summary>
    public string Test()
    {
        // Same path check as in Skript, so the tested path is the one Skript would call.
        string skript = k.Text("remoteCmd", "/usr/local/bin/spam-blacklist").Trim();
        if (skript == "" || skript.Any(ch => " ;&|`$<>\"'\\\n\r".Contains(ch))) skript = "/usr/local/bin/spam-blacklist";
        // The output holds the uname line, a separator and SKRIPT-OK or SKRIPT-FEHLT; the exit
        // code comes from the last echo, so a missing script does not make it nonzero.
        var (code, ausgabe, fehler) = Lauf($"uname -a; echo ---; test -x {skript} && echo SKRIPT-OK || echo SKRIPT-FEHLT");
        if (code != 0) throw new ServerFehler(fehler.Trim() is { Length: > 0 } f ? f : "Unbekannter Fehler beim Verbindungstest.");
        return ausgabe.Trim();
    }

    /// <summary>Domains eintragen. <paramref name="domains"/> sind einzelne Domains oder einzelne Adressen.</summary>
    public (List<string> Domains, string Bericht) Dazu(IEnumerable<string> domains, string? vermerk = null)
    {
        // Entries are normalised by Adressen.FuerServer, those giving null are dropped, then
        // deduplicated and sorted so the returned list is stable.
        var l = domains.Select(Adressen.FuerServer).Where(d => d is not null).Select(d => d!).Distinct().OrderBy(d => d).ToList();
        if (l.Count == 0) throw new ServerFehler("Es wurden keine gültigen Einträge übergeben.");
        // The note goes into single quotes, so everything except letters, digits, space and ". _ :
        // + -" is removed, e.g. "Kunde #42!" becomes "Kunde 42"; if nothing remains, the default
        // note is used.
        string v = Regex.Replace(vermerk ?? k.Text("defaultComment", "LANVEDOR-SpamGuard"), @"[^A-Za-z0-9 ._:+-]", "");
        if (v.Trim() == "") v = "LANVEDOR-SpamGuard";
        return (l, Skript($"add '{Liste(l)}' '{v}'", 120));
    }

    /// <summary>Domains wieder austragen.</summary>
    public (List<string> Domains, string Bericht) Weg(IEnumerable<string> domains)
    {
        // Removal normalises with Adressen.Saeubern instead of FuerServer.
        var l = domains.Select(Adressen.Saeubern).Where(d => d is not null).Select(d => d!).Distinct().OrderBy(d => d).ToList();
        if (l.Count == 0) throw new ServerFehler("Es wurden keine gültigen Einträge übergeben.");
        return (l, Skript("remove \"" + Liste(l) + "\"", 120));
    }

    /// <summary>Rohfassung des Bestands.</summary>
    public string Bestand() => Skript("list", 90);

    /// <summary>
    /// Alle Domains auf dem Mailserver holen – die aus dem Verzeichnis der eingerichteten E-Mail-Adressen und
    /// zusätzlich die aus Plesk selbst. Letztere erfasst auch Domains, auf denen noch keine Adresse liegt.
    /// </summary>
    public (List<DomainInfo> Domains, bool Plesk) DomainsHolen()
    {
        // Prints #PLESK and the panel's site list only when the plesk command exists, then #POST
        // with each directory under /var/qmail/mailnames and a "domain mailbox" line per
        // subdirectory holding a Maildir, then #ENDE. The exit code is ignored; completeness is
        // judged by the #ENDE marker.
        var (_, ausgabe, fehler) = Lauf(@"M=/var/qmail/mailnames; if command -v plesk >/dev/null 2>&1; then echo '#PLESK'; plesk bin site --list 2>/dev/null || plesk bin domain --list 2>/dev/null; fi; echo '#POST'; if [ -d ""$M"" ]; then for d in ""$M""/*/; do n=$(basename ""$d""); echo ""$n""; for u in ""$d""*/; do [ -d ""${u}Maildir"" ] && echo ""$n $(basename ""$u"")""; done; done; fi; echo '#ENDE'", 90);
        if (!ausgabe.Contains("#ENDE"))
            throw new ServerFehler("Die Domains ließen sich nicht lesen. " + fehler.Trim());

        // Lines are lowercased first, so this pattern only needs lowercase letters.
        var gueltig = new Regex(@"^[a-z0-9][a-z0-9.-]*\.[a-z0-9-]{2,}$");
        // Ordinal sorting gives a stable order and merges domains that appear in both sections.
        var domains = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        string teil = "";
        bool plesk = false;
        foreach (var roh in ausgabe.Replace("\r", "").Split('\n'))
        {
            string zeile = roh.Trim().ToLowerInvariant();
            // The plesk flag is set when the panel command exists, even if it lists nothing.
            if (zeile == "#plesk") { teil = "p"; plesk = true; }
            else if (zeile == "#post") teil = "m";
            else if (zeile == "#ende") break;
            else if (zeile == "") continue;
            else if (teil == "p" && gueltig.IsMatch(zeile))
            {
                if (!domains.ContainsKey(zeile)) domains[zeile] = new SortedSet<string>(StringComparer.Ordinal);
            }
            else if (teil == "m")
            {
                // A line such as "example.org info" gives domain "example.org" and mailbox "info";
                // a mailbox name with other characters is skipped but its domain is still kept.
                var felder = zeile.Split(' ', 2);
                if (!gueltig.IsMatch(felder[0])) continue;
                if (!domains.ContainsKey(felder[0])) domains[felder[0]] = new SortedSet<string>(StringComparer.Ordinal);
                if (felder.Length == 2 && Regex.IsMatch(felder[1], @"^[a-z0-9._%+-]+$")) domains[felder[0]].Add(felder[1]);
            }
        }
        return (domains.Select(x => new DomainInfo(x.Key, x.Value.ToList())).ToList(), plesk);
    }

    /// <summary>
    /// Prüfung der Postfächer auf dem Server. Das Prüfskript läuft dort mit Python, die Einstellungen gehen mit.
    /// </summary>
    public JsonObject PostfaecherPruefen(JsonObject einstellungen, int sekunden = 900)
    {
        // The settings travel base64-encoded inside the Python source, so quotes or line breaks in
        // the JSON cannot break the string literal; the embedded script follows and reads
        // EINSTELLUNGEN.
        var daten = Convert.ToBase64String(Encoding.UTF8.GetBytes(einstellungen.ToJsonString()));
        var skript = "import base64, json\n"
            + $"EINSTELLUNGEN = json.loads(base64.b64decode(\"{daten}\").decode(\"utf-8\"))\n"
            + Hilfen.Ressource("bericht/maildir.py");

        // The program is sent on standard input; "python -" is tried when "python3 -" exits
        // non-zero.
        var (_, ausgabe, fehler) = Lauf("python3 - || python -", sekunden, Encoding.UTF8.GetBytes(skript));
        const string markierung = "LANVEDOR-POSTFAECHER ";
        // Only the last marker counts and the rest of its line must be JSON; earlier output is
        // ignored. The error text carries at most 300 characters of standard error.
        int treffer = ausgabe.LastIndexOf(markierung, StringComparison.Ordinal);
        if (treffer < 0)
            throw new ServerFehler("Der Mailserver hat beim Spam-Check nichts geliefert. " + fehler.Trim()[..Math.Min(300, fehler.Trim().Length)]);
        string zeile = ausgabe[(treffer + markierung.Length)..].Split('\n')[0];
        // JSON that is valid but not an object becomes a ServerFehler; invalid JSON makes
        // JsonNode.Parse throw.
        return JsonNode.Parse(zeile) as JsonObject ?? throw new ServerFehler("Antwort des Mailservers ungültig.");
    }

    /// <summary>Version des eingebetteten Skripts (auf diesem Computer) und des installierten auf dem Mailserver.</summary>
    public static string SkriptVersionHier
    {
        get
        {
            // The embedded script resource must exist; without a version line the result is an
            // empty string.
            using var s = typeof(Server).Assembly.GetManifestResourceStream("server/spam-blacklist")!;
            var m = Regex.Match(new StreamReader(s).ReadToEnd(), @"SKRIPT_VERSION=""([^""]+)""");
            return m.Success ? m.Groups[1].Value : "";
        }
    }

    public string? SkriptVersionServer()
    {
        // FEHLT means not installed and gives null; KEINE or any other text without a version line
        // gives "", so callers can tell a missing script from one of unknown version.
        var g = Lauf(@"if [ -f /usr/local/bin/spam-blacklist ]; then grep -m1 -o 'SKRIPT_VERSION=""[^""]*""' /usr/local/bin/spam-blacklist || echo KEINE; else echo FEHLT; fi", 30).Ausgabe.Trim();
        if (g == "FEHLT") return null;
        var m = Regex.Match(g, @"SKRIPT_VERSION=""([^""]*)""");
        return m.Success ? m.Groups[1].Value : "";
    }

    public string SkriptEinspielen()
    {
        // Reads an embedded resource completely into memory.
        byte[] Lesen(string n)
        {
            using var s = typeof(Server).Assembly.GetManifestResourceStream(n)!;
            using var b = new MemoryStream(); s.CopyTo(b); return b.ToArray();
        }
        byte[] inhalt = Lesen("server/spam-blacklist");
        // The script is piped into a temporary file, line endings are converted to LF and the
        // syntax is checked with bash -n before anything is replaced; set -e stops at the first
        // failing step. An existing script is copied aside with a timestamp suffix and the new one
        // installed with mode 755, then EINGESPIELT and its version line are printed.
        var (code, ausgabe, fehler) = Lauf(@"set -e; T=$(mktemp); cat > ""$T""; sed -i 's/\r$//' ""$T""; bash -n ""$T""; if [ -f /usr/local/bin/spam-blacklist ]; then cp -a /usr/local/bin/spam-blacklist /usr/local/bin/spam-blacklist.vor-$(date +%Y%m%d-%H%M); fi; install -m 755 ""$T"" /usr/local/bin/spam-blacklist; rm -f ""$T""; echo EINGESPIELT; grep -m1 -o 'SKRIPT_VERSION=""[^""]*""' /usr/local/bin/spam-blacklist", 60, inhalt);
        if (code != 0 || !ausgabe.Contains("EINGESPIELT"))
            throw new ServerFehler("Das Skript ließ sich nicht einspielen: " + (fehler.Trim() != "" ? fehler.Trim() : ausgabe.Trim()));

        // Die englischen Texte für das Skript ablegen; schlägt das fehl, bleibt es bei der deutschen Fassung.
        try
        {
            var sed = Lesen("server/spam-blacklist.en.sed");
            // The exit code of this upload is not checked; only exceptions end up in the empty
            // catch.
            Lauf("mkdir -p /usr/local/share/lanvedor-spamguard && cat > /usr/local/share/lanvedor-spamguard/en.sed", 30, sed);
        }
        catch { }

        // Returns EINGESPIELT and the installed version line.
        return ausgabe.Trim();
    }

    public string Global() => Skript("global", 120);
    public string Whitelist() => Skript("whitelist", 90);

    public (List<string> Eintraege, string Bericht) WhiteDazu(IEnumerable<string> l)
    {
        // Entries are trimmed and filtered by Sicher, which keeps quote, dollar and backtick
        // characters out of the double-quoted argument; the returned list is what was actually
        // sent.
        var saubere = l.Select(x => x.Trim()).Where(x => Sicher.IsMatch(x)).ToList();
        return (saubere, Skript("white-add \"" + Liste(saubere) + "\"", 120));
    }

    public (List<string> Eintraege, string Bericht) WhiteWeg(IEnumerable<string> l)
    {
        // Same filtering as WhiteDazu; Liste throws when nothing valid remains.
        var saubere = l.Select(x => x.Trim()).Where(x => Sicher.IsMatch(x)).ToList();
        return (saubere, Skript("white-remove \"" + Liste(saubere) + "\"", 120));
    }
    public string Statistik() => Skript("stats", 90);

    /// <summary>Die Domains, die der Server schützt: seine eigenen.</summary>
    public List<string> Geschuetzt() => DomainsHolen().Domains.Select(d => d.Domain).ToList();

    /// <summary>
    /// Die Liste des Servers und je Eintrag der Grund aus dem Protokoll (als Text mit Zeitpunkt).
    /// Ist die Liste nicht lesbar, steht der Grund in Fehler statt einer Ausnahme.
    /// </summary>
    public (List<string> Eingetragen, Dictionary<string, string> Gruende, Dictionary<string, string> GruendeText, string Fehler) BlacklistMitGruenden()
    {
        List<string> liste;
        // An unreadable list is returned as its message with empty collections instead of
        // throwing.
        try { liste = ListeLesen(Bestand()).Domains; }
        catch (ServerFehler e) { return (new(), new(), new(), e.Message); }
        // Without a readable log the list still counts, only without reasons.
        var info = new Dictionary<string, (string Zeit, string Grund)>();
        try { info = Eintragungen(); } catch (ServerFehler) { }
        // Only entries found in the log get a reason; GruendeText is the time, followed by " – "
        // and the reason only when a reason was logged.
        var bekannt = liste.Where(info.ContainsKey).ToList();
        return (liste, bekannt.ToDictionary(e => e, e => info[e].Grund),
            bekannt.ToDictionary(e => e, e => info[e].Zeit + (info[e].Grund != "" ? " – " + info[e].Grund : "")), "");
    }

    /// <summary>
    /// Alle jemals per Blacklist eingetragenen Domains mit Zeitpunkt und Grund, aus dem Protokoll des
    /// Servers. Wer einen Kunden mit einer längst vergessenen Eintragung nicht wiederfindet, lebt ohne das.
    /// </summary>
    public Dictionary<string, (string Zeit, string Grund)> Eintragungen()
    {
        // Reads all rotated logs oldest first; zcat -f handles compressed and plain files alike,
        // and only ADD lines are kept.
        var text = Lauf("for f in $(ls -tr /var/log/spam-blacklist.log* 2>/dev/null); do zcat -f \"$f\" 2>/dev/null; done | grep -F '| ADD: '", 90).Ausgabe;
        var bereinigt = new Dictionary<string, (string Zeit, string Grund)>(StringComparer.OrdinalIgnoreCase);
        foreach (var zeile in text.Split('\n'))
        {
            // Expects "<time> | ADD: <entry>" with an optional " (reason: …)". Files come oldest
            // first, so a later line for the same entry overwrites the earlier one and the newest
            // addition wins; keys ignore case and lose a leading @.
            var m = Regex.Match(zeile.Trim(), @"^(?<zeit>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d) \| ADD: (?<d>\S+)(?: \(reason: (?<g>.*)\))?$");
            if (m.Success) bereinigt[m.Groups["d"].Value.TrimStart('@')] = (m.Groups["zeit"].Value, m.Groups["g"].Value);
        }
        return bereinigt;
    }

    /// <summary>
    /// Verlauf und Lage einer Eintragung: warum, und was versucht dieser Absender unterdessen.
    /// </summary>
    public JsonObject Details(string eintrag)
    {
        var a = eintrag.Trim().TrimStart('@').ToLowerInvariant();
        bool adressweise = a.Contains('@');
        // Only letters, digits, "._%+-" and one @ pass, which is what gets placed inside single
        // quotes in the shell command below.
        if (!Regex.IsMatch(a, @"^([a-z0-9._%+-]+@)?[a-z0-9][a-z0-9.-]*\.[a-z0-9-]{2,}$"))
            throw new ServerFehler("Ungültiger Eintrag.");

        string punkt = a.Replace(".", @"\.").Replace("+", @"\+");
        // In reject lines an address follows "<" or ":", while a domain follows "@" or "." so
        // subdomains of sender addresses match too.
        string anfang = adressweise ? @"[<:]" : @"[@.]";
        string kopfMuster = adressweise ? @"\]" : @"(\]|\.\*@)";

        // E2 allows an optional backslash before each dot to match header rules written with
        // escaped dots. Sections printed: #LOG with the last 30 log lines naming the entry, #MAP
        // with up to 3 matching map lines, #KOPF with the count of header rules, #REJ with the
        // reject count from the newest four mail logs and up to five latest lines, each cut to 400
        // characters, via an awk ring buffer.
        var befehl = "D='" + a + "'; E='" + punkt + "'; E2='" + a.Replace(".", @"\\?\.").Replace("+", @"\+") + "'\n"
          + "LANVEDOR_MAP_FILE=''; LANVEDOR_HEADER_FILE=''; [ -r /usr/local/share/lanvedor-spamguard/config ] && . /usr/local/share/lanvedor-spamguard/config 2>/dev/null\n"
          + "M=\"${LANVEDOR_MAP_FILE:-/etc/postfix/sender_access_lanvedor}\"; H=\"${LANVEDOR_HEADER_FILE:-/etc/postfix/header_checks_lanvedor}\"\n"
          + "echo '#LOG'; for f in $(ls -tr /var/log/spam-blacklist.log* 2>/dev/null); do zcat -f \"$f\" 2>/dev/null; done | grep -E \"(: |;)$E( |;|,|\\)|$)\" | tail -n 30\n"
          + "echo '#MAP'; grep -E \"^$E[[:space:]]\" \"$M\" 2>/dev/null | head -n 3\n"
          + "echo '#KOPF'; grep -cE \"" + kopfMuster + "$E2[(>]\" \"$H\" 2>/dev/null\n"
          + "echo '#REJ'; for f in $(ls -tr /var/log/maillog* 2>/dev/null | tail -n 4); do zcat -f \"$f\" 2>/dev/null; done | grep -i 'reject' | grep -iE \"" + anfang + "$E>\" | awk '{n++; z[n%5]=$0} END {print n+0; for(i=n-4;i<=n;i++) if(i>0) print substr(z[i%5],1,400)}'";

        // The exit code is ignored; a missing section just yields an empty list.
        var ausgabe = Lauf(befehl).Ausgabe;

        var teile = new Dictionary<string, List<string>>();
        string? aktuell = null;
        foreach (var zeile in ausgabe.Replace("\r", "").Split('\n'))
        {
            // Nur kurze Zeilen wie „#LOG“ ohne Leerraum beginnen einen Abschnitt; alles andere gehört zum Inhalt.
            if (zeile.StartsWith('#') && zeile.Length < 8 && zeile == zeile.Trim()) teile[aktuell = zeile[1..]] = new List<string>();
            else if (aktuell != null && zeile.Trim() != "") teile[aktuell].Add(zeile);
        }
        // Missing sections read as empty lists.
        List<string> T(string k) => teile.TryGetValue(k, out var v) ? v : new List<string>();

        var log = new JsonArray();
        foreach (var zeile in T("LOG"))
        {
            var m = Regex.Match(zeile, @"^(?<zeit>\d{4}-\d\d-\d\d \d\d:\d\d:\d\d) \| (?<text>.*)$");
            if (m.Success) log.Add(new JsonObject { ["zeit"] = m.Groups["zeit"].Value, ["text"] = m.Groups["text"].Value });
        }

        var map = T("MAP").FirstOrDefault();
        var mapText = "";
        if (map != null)
        {
            // A map line is entry, action and optional text, e.g. "x.org REJECT spam wave" gives
            // "spam wave".
            var felder = Regex.Split(map.Trim(), @"\s+");
            if (felder.Length > 2) mapText = string.Join(" ", felder.Skip(2));
        }

        var zeilen = T("REJ");
        // The first REJ line is the count; an unparsable value leaves 0.
        int.TryParse(zeilen.FirstOrDefault()?.Trim(), out int anzahl);
        var letzte = new JsonArray();
        foreach (var z in zeilen.Skip(1))
        {
            // Accepts syslog style "Mon dd hh:mm:ss" or ISO "yyyy-mm-ddThh:mm:ss" times.
            var zeit = Regex.Match(z, @"^(\w{3}\s+\d+\s+[\d:]+|\d{4}-\d\d-\d\dT[\d:]+)");
            var von = Regex.Match(z, @"from=<([^>]*)>");
            letzte.Add(new JsonObject { ["zeit"] = zeit.Success ? zeit.Value : "", ["von"] = von.Success ? von.Groups[1].Value : "" });
        }

        // grep -c count of header rules; a missing or unparsable value counts as 0.
        int.TryParse(T("KOPF").FirstOrDefault()?.Trim(), out int kopf);
        return new JsonObject
        {
            ["domain"] = a,
            ["log"] = log,
            ["sender"] = map != null,                         // ist die Sender-Sperre wirklich aktiv?
            ["grund"] = mapText,
            ["kopf"] = kopf > 0,                              // greift auch der Kopf-Filter?
            ["abgewiesen"] = anzahl,                          // laufen versuchte Nachrichten auf?
            ["letzte"] = letzte,                              // und zu wann zuletzt
        };
    }

    /// <summary>
    /// Liest einen u. a. vom Server gelieferten Bericht für die Anzeige: die eigentliche Liste der
    /// Domains und den übrigen Text getrennt, damit der Zähler stimmt und nichts doppelt steht.
    /// </summary>
    public static (List<string> Domains, Dictionary<string, string> Zustand) ListeLesen(string text)
    {
        // Sorted and unique, so duplicates in the report count once; entries are lowercased and
        // lose a leading @.
        var domains = new SortedSet<string>();
        var zustand = new Dictionary<string, string>();
        foreach (var zeile in text.Split('\n'))
        {
            var m = Punkt.Match(zeile);
            if (m.Success) { domains.Add(m.Groups["domain"].Value.TrimStart('@').ToLowerInvariant()); continue; }
            // Zustandszeilen haben keinen Listenpunkt. So bleiben die Treffer einer einzelnen Domain
            // (ebenfalls „Name: Zahl“) außen vor und tauchen nicht doppelt an zwei Stellen auf.
            m = Zustand.Match(zeile);
            if (m.Success && !zeile.Trim().StartsWith('•')) zustand[m.Groups["key"].Value.Trim()] = m.Groups["value"].Value.Trim();
        }
        return (domains.ToList(), zustand);
    }

    /// <summary>
    /// Liest den Ausgabetext der Statistik: je Domain die Zahl der geblockten Nachrichten, dazu die
    /// Zustandszeilen mit Zahlenwerten.
    /// </summary>
    public static (List<(string Domain, int Treffer)> Liste, Dictionary<string, string> Zustand) StatistikLesen(string text)
    {
        var treffer = new List<(string Domain, int Treffer)>();
        var zustand = new Dictionary<string, string>();
        foreach (var raw in text.Split('\n'))
        {
            var zeile = raw.Trim();
            if (zeile == "") continue;
            // The raw line is matched so leading space is allowed. A line counts as a status only
            // if its key does not end in digits and its value consists of digits, dots and commas,
            // e.g. "Geblockt gesamt: 1.234"; "spam.example.com: 17" fails the key pattern and goes
            // to Treffer.
            var m = Zustand.Match(raw);
            // als Zustand zählt nur, was auch wie einer aussieht – eine Treffernummer am Ende könnte sonst in die falsche Zeile geraten
            if (m.Success && !Regex.IsMatch(m.Groups["key"].Value, @"\d+\s*$") && Regex.IsMatch(m.Groups["value"].Value.Trim(), @"^[\d.,]+$"))
                zustand[m.Groups["key"].Value.Trim()] = m.Groups["value"].Value.Trim();
            else if ((m = Treffer.Match(zeile)).Success)
                treffer.Add((m.Groups["domain"].Value.ToLowerInvariant(), int.Parse(m.Groups["count"].Value)));
        }
        // Highest counts first; equal counts keep their order from the text.
        return (treffer.OrderByDescending(x => x.Treffer).ToList(), zustand);
    }

    /// <summary>
    /// Liest die Whitelist-Liste. Einträge sind IP-Adressen, auch mit Netzmaske.
    /// </summary>
    public static List<string> WhiteLesen(string text)
        => text.Split('\n').Select(z => IpZeile.Match(z)).Where(m => m.Success).Select(m => m.Groups["ip"].Value).OrderBy(x => x).Distinct().ToList();

    /// <summary>Erstellt einen neuen Schlüssel auf dem Rechner. Ordner und zurückgegebener Pfad gehören zusammen.</summary>
    public static (string PrivatePfad, string Oeffentlich) SchluesselErzeugen(string ordner)
    {
        // Keys go into the "schluessel" subfolder of the given folder.
        var datei = Path.Combine(Hilfen.Ordner(Path.Combine(ordner, "schluessel")), "spamguard_ed25519");
        // An existing key is never overwritten; the new file gets a timestamp suffix instead.
        if (File.Exists(datei)) datei += "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

        // Prefers the OpenSSH client in the Windows system folder and otherwise relies on a PATH
        // lookup.
        string programm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh-keygen.exe");
        if (!File.Exists(programm)) programm = "ssh-keygen";
        var start = new ProcessStartInfo(programm) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // Ed25519 with an empty passphrase; ArgumentList passes each argument separately, so the
        // empty passphrase and spaces in the path survive.
        foreach (var arg in new[] { "-q", "-t", "ed25519", "-N", "", "-C", "lanvedor-spamguard", "-f", datei })
            start.ArgumentList.Add(arg);
        try
        {
            using var p = Process.Start(start)!;
            p.StandardOutput.ReadToEnd();
            string fehler = p.StandardError.ReadToEnd();
            // Success needs an exit within 30 seconds, exit code 0 and the .pub file next to the
            // key.
            if (!p.WaitForExit(30000) || p.ExitCode != 0 || !File.Exists(datei + ".pub"))
                throw new ServerFehler("ssh-keygen ist fehlgeschlagen. " + fehler.Trim());
        }
        catch (Win32Exception)
        {
            // Raised when the program cannot be started at all.
            throw new ServerFehler("Windows hat kein ssh-keygen. Unter Einstellungen > Apps > Optionale Features den „OpenSSH-Client“ hinzufügen.");
        }
        return (datei, File.ReadAllText(datei + ".pub").Trim());
    }

    /// <summary>Öffentlicher Teil zu einem vorhandenen Schlüssel.</summary>
    public static string? Oeffentlich(string privat)
    {
        try
        {
            // The public key is expected beside the private one with ".pub" appended; any read
            // error gives null.
            string pub = privat + ".pub";
            return File.Exists(pub) ? File.ReadAllText(pub).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Eine Domain auf dem Mailserver mit ihren Postfächern.</summary>
    public sealed record DomainInfo(string Domain, List<string> Postfaecher);
}
