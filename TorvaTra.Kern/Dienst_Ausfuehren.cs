/*
 * Ausfuehren dispatches each call from the page by its method name to one action and returns that
 * action's result. The result is an anonymous object, a JSON node, a list, true or null, and a
 * name it does not know throws. The actions cover start-up data, the SSH server connection and its
 * keys, the domain and mailbox selection, export and import of block and allow lists, email files
 * in the inbox, mailbox accounts, the spam check, the cloud sign-in and sync, reports, licence and
 * updates. Slow server or network work is started with Task.Run or awaited, so the calling thread
 * is not blocked. After a change, many branches push fresh state through Melden so the page can
 * redraw. The branches share ServerOk, ncAnmeldung and updateDatei, and updateHolen must succeed
 * before updateStarten can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TorvaTra.Kern;

// ------------------------------------------------------------------------
//  Dienst
// ------------------------------------------------------------------------
public sealed partial class Dienst
{
    /// <summary>Führt einen Aufruf der Seite aus und gibt das Ergebnis zurück.</summary>
    private async Task<object?> Ausfuehren(string methode, JsonObject p)
    {
        // Each case either returns its result or throws an exception whose message is shown text.
        // No branch falls through to another.
        switch (methode)
        {
            // ------------------------------------------------- Ausgangslage

            case "start":
                // Gathers in one call everything the page needs on first load: product data,
                // settings, licence, autostart flag, news text, current state and folders.
                return new
                {
                    version = Programm.Version,
                    name = Programm.Produkt,
                    seite = "https://lanvedor.example/product/lanvedor-spamguard/",
                    feedback = "https://lanvedor.example/lanvedor-spamguard-feedback/",
                    einst = StartEinst(),
                    lizenz = Lizenz.Zustand(),
                    autostart = host.AutostartAn,
                    zeit = Texte.WasIstNeu,
                    zustand = ZustandDaten(),
                    hilfen = Hilfen.Daten,
                    arbeit = Arbeitsordner,
                };

            case "zustand":
                return ZustandDaten();

            case "protokoll":
                return Protokoll();

            case "autostart":
                // A missing or null "an" counts as false. The reply reads host.AutostartAn back
                // after the call, so it shows the state that actually took effect rather than the
                // requested one.
                host.Autostart(((bool?)p["an"]).GetValueOrDefault());
                return host.AutostartAn;

            case "einstellung":
            {
                string name = Tx(p, "s");
                // Only names contained in Frei can be written. Any other name throws before
                // K.Setzen runs, and the name is included in the message.
                if (!Frei.Contains(name)) throw new Exception("Diese Einstellung gibt es nicht: " + name);
                K.Setzen(name, p["w"]);
                return true;
            }

            case "link":
            {
                string link = Tx(p, "url");
                // Opens a link only when it begins with one of the two fixed prefixes. Any other
                // URL throws before host.Oeffnen is called.
                if (!link.StartsWith("https://lanvedor.example/") && !link.StartsWith("mailto:info@lanvedor.example")) throw new Exception("Diese Adresse öffnet TorvaTra nicht.");
                host.Oeffnen(link);
                return true;
            }

            case "ordnerOeffnen":
            {
                // Maps the requested folder kind to a path. An unknown or empty value opens
                // Arbeitsordner.
                string ziel = Tx(p, "art") switch
                {
                    "eingang" => Eingang,
                    "eingetragen" => Eingetragen,
                    "fehler" => Fehler,
                    "berichte" => Bericht.Ordner(K),
                    "schluessel" => Hilfen.Ordner(Path.Combine(Hilfen.Daten, "schluessel")),
                    _ => Arbeitsordner,
                };
                // Creates the folder first, so opening it works even before anything has been
                // written there. If the folder already exists, nothing changes.
                Directory.CreateDirectory(ziel);
                host.Oeffnen(ziel);
                return true;
            }

            // -------------------------------------------------------- Server

            case "verbindungSpeichern":
            {
                // Normalises every field before storing it. The port falls back to 22 when it is
                // not a number and is clamped to 1..65535, so "70000" becomes 65535. An empty user
                // becomes "root", and any authMode other than "password" becomes "key".
                // aliasMaxLen defaults to 14 and is clamped to 4..64, so "2" becomes 4.
                var werte = new Dictionary<string, JsonNode?>
                {
                    ["host"] = Tx(p, "host").Trim(),
                    ["port"] = int.TryParse(Tx(p, "port"), out int port) ? Math.Clamp(port, 1, 65535) : 22,
                    ["user"] = Tx(p, "user").Trim() is { Length: > 0 } u ? u : "root",
                    ["authMode"] = Tx(p, "authMode") == "password" ? "password" : "key",
                    ["keyFile"] = Tx(p, "keyFile").Trim(),
                    ["remoteCmd"] = Tx(p, "remoteCmd").Trim() is { Length: > 0 } c ? c : "/usr/local/bin/spam-blacklist",
                    ["ownDomains"] = Tx(p, "ownDomains").Trim(),
                    ["aliasMaxLen"] = int.TryParse(Tx(p, "aliasMaxLen"), out int aml) ? Math.Clamp(aml, 4, 64) : 14,
                };
                // A secret is replaced only when the request carries it as a plain value that is
                // not "***". The "***" value leaves the stored secret untouched, so saving an
                // unchanged form does not overwrite it.
                if (p["password"] is JsonValue && Tx(p, "password") != "***") werte["password"] = Geheim.Ablegen(Tx(p, "password"));
                if (p["keyPassphrase"] is JsonValue && Tx(p, "keyPassphrase") != "***") werte["keyPassphrase"] = Geheim.Ablegen(Tx(p, "keyPassphrase"));
                // Compares against the stored values before K.Mehrere writes the new ones; the
                // order matters for this reason. When host or port differ, hostSchluessel is
                // removed because it was stored for the earlier endpoint.
                if (K.Text("host", "") != (string)werte["host"]! || K.Zahl("port", 0) != (int)werte["port"]!)
                    K.Weg("hostSchluessel");
                K.Mehrere(werte);
                // null marks the server state as unknown until the next contact sets it through
                // ServerStand.
                ServerOk = null;
                Melden("zustand", ZustandDaten());
                host.Zustand();
                return StartEinst();
            }

            case "verbindungTesten":
            {
                // If Verbindungstest throws, the exception goes to the caller and neither
                // ServerStand(true) nor the log line runs.
                string ergebnis = await Task.Run(Verbindungstest);
                ServerStand(true);
                Log((En ? "Connection OK: " : "Verbindung in Ordnung: ") + ergebnis.Split('\n')[0]);
                // DomainsLaden runs as a discarded task. The reply does not wait for it, and
                // errors it raises do not reach this call.
                _ = Task.Run(DomainsLaden);
                // The skript flag is true when the test output anywhere contains the text
                // "SKRIPT-OK".
                return new { testen = ergebnis, skript = ergebnis.Contains("SKRIPT-OK") };
            }

            case "hostSchluesselVergessen":
                new Server(K).SchluesselVergessen();
                return true;

            case "schluesselErzeugen":
            {
                // Key generation runs off the calling thread. The new private key path becomes
                // keyFile, authMode is forced to "key", and the stored passphrase is emptied so an
                // earlier one is not kept with the new file.
                var (privat, oeffentlich) = await Task.Run(() => Server.SchluesselErzeugen(Hilfen.Daten));
                K.Mehrere(new Dictionary<string, JsonNode?>
                {
                    ["keyFile"] = privat,
                    ["authMode"] = "key",
                    ["keyPassphrase"] = "",
                });
                Log((En ? "New key created: " : "Neuer Schlüssel erzeugt: ") + privat);
                return new { privat, oeffentlich, befehl = Befehl(oeffentlich) };
            }

            case "schluesselZeigen":
            {
                string? oeffentlich = Server.Oeffentlich(K.Text("keyFile", ""));
                // Returns null when Server.Oeffentlich finds no public key for the stored keyFile.
                return oeffentlich is null ? null : new { privat = K.Text("keyFile", ""), oeffentlich, befehl = Befehl(oeffentlich) };
            }

            case "domains":
                return DomainsDaten();

            case "domainHandWeg":
            {
                // The domain is trimmed and lowercased before it is compared.
                string domain = Tx(p, "domain").Trim().ToLowerInvariant();
                // Keeps every own domain that differs from the given one. The rest is stored
                // sorted and joined with ", ".
                var rest = Adressen.EigeneDomains(K.Text("ownDomains", "")).Where(d => d != domain).OrderBy(d => d);
                K.Setzen("ownDomains", string.Join(", ", rest));
                Log((En ? "Own domain removed: " : "Eigene Domain entfernt: ") + domain);
                return DomainsDaten();
            }

            case "domainsHolen":
            {
                // Besides the refreshed domain data, the reply carries whatever
                // DomainsAktualisieren reports as unknown.
                var unbekannt = await DomainsAktualisieren();
                return new { domains = DomainsDaten(), unbekannt };
            }

            case "domainSetzen":
            {
                string domain = Tx(p, "domain"), postfach = Tx(p, "postfach");
                // A missing "an" means switching on.
                bool an = (bool?)p["an"] ?? true;
                // Uses an empty array when serverDomains is missing. In that case the loop does
                // nothing and an empty array is stored.
                var liste = K.Knoten("serverDomains") as JsonArray ?? [];
                foreach (var d in liste.OfType<JsonObject>().Where(x => (string?)x["d"] == domain))
                {
                    // An empty postfach means the whole domain: the domain flag and every mailbox
                    // under it get the same value.
                    if (postfach == "")
                    {
                        d["an"] = an;
                        foreach (var pf in (d["p"] as JsonArray ?? []).OfType<JsonObject>()) pf["an"] = an;
                        continue;
                    }
                    // Otherwise only the named mailbox changes. Switching a mailbox on also
                    // switches its domain on, while switching one off leaves the domain flag as it
                    // was.
                    foreach (var pf in (d["p"] as JsonArray ?? []).OfType<JsonObject>().Where(x => (string?)x["n"] == postfach)) pf["an"] = an;
                    if (an) d["an"] = true;
                }
                // The nodes were changed in place inside liste, so the whole array is written
                // back.
                K.Setzen("serverDomains", liste);
                Melden("zustand", ZustandDaten());
                return DomainsDaten();
            }

            case "skriptStand":
            {
                // Without a server connection there is nothing to compare, and the reply is null.
                if (!MitServer) return null;
                string vorher = Server.SkriptVersionHier;
                string? gefunden = await Task.Run(VersionServer);
                // fehlt is true when no version was found on the server. alt is true for any
                // version text that differs, so with a local "1.4" both "1.3" and "1.5" give alt =
                // true.
                return new { hier = vorher, server = gefunden, fehlt = gefunden is null, alt = gefunden is not null && gefunden != vorher };
            }

            case "skriptEinspielen":
                // If Einspielen throws, the exception propagates before ServerStand and the log
                // entry.
                await Task.Run(Einspielen);
                ServerStand(true);
                Log((En ? "spam-blacklist updated on the server to " : "spam-blacklist auf dem Server eingespielt: ") + Server.SkriptVersionHier);
                return new
                {
                    titel = En ? "Server script updated" : "Server-Skript eingespielt",
                    zeilen = new[]
                    {
                        string.Format(En ? "spam-blacklist {0} is now on the server." : "spam-blacklist {0} liegt jetzt auf dem Server.", Server.SkriptVersionHier),
                        En ? "The previous version was kept as /usr/local/bin/spam-blacklist.vor-<date>." : "Die alte Fassung liegt als /usr/local/bin/spam-blacklist.vor-<Datum> daneben.",
                    },
                    bericht = true,
                };

            case "details":
            {
                // The entry is normalised with Trim and ToLowerInvariant, so the lookups below
                // match regardless of case or surrounding spaces.
                var eintrag = Tx(p, "e").Trim().ToLowerInvariant();
                var antwort = new JsonObject
                {
                    ["eintrag"] = eintrag,
                    ["domain"] = !eintrag.Contains('@') || eintrag.StartsWith('@'),
                    ["eigene"] = EigeneListe().Contains(eintrag),
                };
                // DeepClone is required because a System.Text.Json node can belong to only one
                // parent. Adding l itself would throw while it still sits in sperrlisteInfo.
                if (K.Knoten("sperrlisteInfo") is JsonObject lokal && lokal[eintrag] is JsonObject l) antwort["lokal"] = l.DeepClone();
                // The vorgemerkt list is checked both with and without a leading '@'.
                if (K.Liste("vorgemerkt").Contains(eintrag) || K.Liste("vorgemerkt").Contains(eintrag.TrimStart('@'))) antwort["vorgemerkt"] = true;
                if (K.Liste("abgleichStand").Contains(eintrag)) antwort["mailguard"] = true;
                // A server failure does not fail the whole call. The text from Erste is returned
                // as serverFehler next to the local details.
                if (MitServer)
                    try
                    {
                        antwort["server"] = await Task.Run(() => new Server(K).Details(eintrag));
                        ServerStand(true);
                    }
                    catch (Exception ex) { antwort["serverFehler"] = Erste(ex.Message); }
                return antwort;
            }

            case "export":
            {
                var art = Tx(p, "was");
                // The suggested file name carries today's date, for example
                // LANVEDOR-SpamGuard-Blacklist-2025-03-07.csv.
                var vorschlag = (art == "white" ? "LANVEDOR-SpamGuard-Whitelist-" : "LANVEDOR-SpamGuard-Blacklist-") + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                // When the save dialog returns null, the export ends with a null reply and nothing
                // is written.
                var ziel = host.DateiSpeichern(En ? "CSV for Excel|*.csv|Text file|*.txt" : "CSV für Excel|*.csv|Textdatei|*.txt", vorschlag);
                if (ziel is null) return null;
                // The format follows the extension of the chosen file, not the selected filter.
                // Any name not ending in ".csv" gets plain lines with a '#' header.
                bool csv = ziel.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);
                var zeilen = new StringBuilder();
                int anzahl = 0;

                if (art == "white")
                {
                    if (!MitServer) throw new ServerFehler(En ? "The whitelist lives on the mail server. Please set up the connection first." : "Die Whitelist liegt auf dem Mailserver. Bitte zuerst die Verbindung einrichten.");
                    // The allow list is read from the server text through Nachsehen and parsed by
                    // Server.WhiteLesen.
                    var gelesen = Server.WhiteLesen(await Task.Run(Nachsehen));
                    if (csv) zeilen.Append(CsvZeile(En ? "IP address or network" : "IP-Adresse oder Netz")).Append("\r\n");
                    else zeilen.Append("# TorvaTra – Whitelist " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\r\n");
                    foreach (var eintrag in gelesen) { zeilen.Append(eintrag).Append("\r\n"); anzahl++; }
                }
                else
                {
                    var eigene = EigeneListe();
                    var infos = K.Knoten("sperrlisteInfo") as JsonObject;
                    var eingetragen = new List<string>();
                    var datum = new Dictionary<string, (string Zeit, string Vermerk)>();
                    // Without a server connection, eingetragen and datum stay empty, so only the
                    // own list is exported.
                    if (MitServer)
                    {
                        var s = new Server(K);
                        eingetragen = await Task.Run(() => Server.ListeLesen(s.Bestand()).Domains);
                        try
                        {
                            // A ServerFehler while reading the entry dates is swallowed. Dates and
                            // notes then come from sperrlisteInfo alone, while other exceptions
                            // still propagate.
                            datum = await Task.Run(() => s.Eintragungen());
                        }
                        catch (ServerFehler) { }
                    }
                    if (csv) zeilen.Append(CsvZeile(En ? "Entry" : "Eintrag", En ? "Type" : "Art", En ? "List" : "Liste", En ? "Added" : "Eingetragen", En ? "Reason / note" : "Grund / Vermerk", En ? "Source" : "Quelle")).Append("\r\n");
                    else zeilen.Append("# TorvaTra – Blacklist " + DateTime.Now.ToString("dd.MM.yyyy HH:mm") + "\r\n");

                    // Server entries may start with '!'. That marker is stripped and bare domains get
                    // their '@', so they line up with the own list. The merged set has no duplicates and is sorted, so every
                    // entry is written and counted once.
                    foreach (var eintrag in eingetragen.Select(e => e.StartsWith('!') ? e[1..] : e).Select(e => e.Contains('@') ? e : "@" + e).Union(eigene).Distinct().OrderBy(x => x).ToList())
                    {
                        // Counts every merged entry in both formats, so anzahl equals the number
                        // of written data lines.
                        anzahl++;
                        if (!csv) { zeilen.Append(eintrag).Append("\r\n"); continue; }
                        // Server lookups use the form without a leading '@', with or without the
                        // server's '!'. The own list and the local info are looked up with the
                        // entry exactly as written.
                        var klein = eintrag.TrimStart('@');
                        bool aufServer = eingetragen.Contains(klein) || eingetragen.Contains("!" + klein), bei = eigene.Contains(eintrag);
                        var info = infos?[eintrag] as JsonObject;
                        // Prefers the server date, then the local "zeit", then an empty string.
                        string zeit = datum.TryGetValue(klein, out var z) ? z.Zeit : (string?)info?["zeit"] ?? "";
                        // Uses the server note only when it is not empty. Otherwise it falls back
                        // to the local "vermerk" or an empty string.
                        string vermerk = datum.TryGetValue(klein, out var z2) && z2.Vermerk != "" ? z2.Vermerk : (string?)info?["vermerk"] ?? "";
                        // The list column reads "server + own" when the entry is on both the
                        // server and the own list, "Server" when only the server has it, and "own"
                        // otherwise.
                        zeilen.Append(CsvZeile(eintrag, eintrag.StartsWith('@') ? (En ? "domain" : "Domain") : (En ? "address" : "Adresse"), aufServer && bei ? (En ? "server + own" : "Server + eigene") : aufServer ? "Server" : (En ? "own" : "eigene"), zeit, vermerk, QuelleText((string?)info?["quelle"] ?? ""))).Append("\r\n");
                    }
                }
                // UTF8Encoding(true) writes a byte order mark, which lets programs that open the
                // file detect UTF-8 and show umlauts correctly.
                File.WriteAllText(ziel, zeilen.ToString(), new UTF8Encoding(true));
                Log(string.Format(En ? "Exported {0} entries to {1}" : "{0} Einträge exportiert nach {1}", anzahl, ziel));
                return new { datei = ziel, anzahl };
            }

            case "import":
            {
                var art = Tx(p, "was");
                // Only one file can be picked, and only wahl[0] is used.
                var wahl = host.DateienWaehlen(En ? "Lists|*.txt;*.csv|All files|*.*" : "Listen|*.txt;*.csv|Alle Dateien|*.*", false);
                if (wahl is null || wahl.Length == 0) return null;
                // Stray '\r' is removed and blank lines are dropped before any parsing.
                var zeilen = File.ReadAllLines(wahl[0]).Select(z => z.TrimEnd('\r')).Where(z => z.Trim() != "").ToList();

                if (art == "white")
                {
                    // Keeps only lines that Adressen.IstIp accepts after trimming, with duplicates
                    // removed.
                    var ips = zeilen.Where(z => Adressen.IstIp(z.Trim())).Distinct().ToList();
                    // The file content is checked before the server check, so a file without IP
                    // addresses is reported even without a connection.
                    if (ips.Count == 0) throw new Exception(En ? "No IP addresses or networks found in the file." : "In der Datei stehen keine IP-Adressen oder Netze.");
                    if (!MitServer) throw new ServerFehler(En ? "The whitelist lives on the mail server. Please set up the connection first." : "Die Whitelist liegt auf dem Mailserver. Bitte zuerst die Verbindung einrichten.");
                    await Task.Run(() => new Server(K).WhiteDazu(ips));
                    Log((En ? "Whitelist imported: " : "Whitelist importiert: ") + ips.Count);
                    return new { titel = En ? "Whitelist imported" : "Whitelist importiert", zeilen = new[] { string.Format(En ? "{0} entries from {1}" : "{0} Einträge aus {1}", ips.Count, Path.GetFileName(wahl[0])) }, bericht = true };
                }

                // The lines are joined again with '\n' and parsed by Eintraege; the skipped
                // entries are discarded. The result is blocked through Sperren with the note
                // "Import" and the source "import".
                var liste = Eintraege(string.Join("\n", zeilen), out _);
                if (liste.Count == 0) throw new Exception(En ? "No addresses or domains found in the file." : "In der Datei stehen keine Adressen oder Domains.");
                return await Sperren(liste, "Import", "import");
            }

            case "dateienWaehlen":
                // A missing "mehrere" allows picking several files.
                return host.DateienWaehlen(Tx(p, "filter"), (bool?)p["mehrere"] ?? true);

            case "ordnerWaehlen":
                return host.OrdnerWaehlen(Tx(p, "vorschlag"));

            case "serverDateien":
            {
                var voll = Hilfen.Ordner(Path.Combine(Arbeitsordner, "server"));
                // Walks every embedded resource whose name starts with "server/" and writes it
                // into the "server" subfolder of Arbeitsordner.
                foreach (var eintrag in typeof(Dienst).Assembly.GetManifestResourceNames().Where(n => n.StartsWith("server/")))
                {
                    // The resource names start with "server/" (7 characters). Cutting that prefix
                    // leaves the file name used in the folder.
                    string name = eintrag[7..];
                    string ziel = Path.Combine(voll, name);
                    // An existing file is copied to a ".alt" copy first, replacing any earlier
                    // copy. A failing copy is ignored, so writing the new file still goes ahead.
                    if (File.Exists(ziel) && !ziel.EndsWith(".alt")) { try { File.Copy(ziel, ziel + ".alt", true); } catch { } }
                    using var q = typeof(Dienst).Assembly.GetManifestResourceStream(eintrag)!;
                    // File.Create truncates an existing file, so the embedded content fully
                    // replaces it.
                    using var datei = File.Create(ziel);
                    q.CopyTo(datei);
                }
                host.Oeffnen(voll);
                return voll;
            }

            case "blacklist":
            {
                // Without a server connection, the reply has ok = false and carries only the local
                // lists.
                if (!MitServer) return new { ok = false, liste = EigeneListe(), vorgemerkt = K.Liste("vorgemerkt") };

                var server = new Server(K);
                var (eingetragen, gruende, gruendeText, fehler) = await Task.Run(() => server.BlacklistMitGruenden());
                // A non-empty fehler marks the server as unreachable and is thrown as a
                // ServerFehler. The statistics are then not read.
                if (fehler != "")
                {
                    ServerStand(false);
                    throw new ServerFehler(fehler);
                }
                ServerStand(true);
                var (treffer, zeiten) = await Task.Run(() => Server.StatistikLesen(server.Statistik()));
                var geschuetzt = await Task.Run(() => server.Geschuetzt());
                return new
                {
                    ok = true,
                    eingetragen,
                    geschuetzt,
                    gruende,
                    gruendeText,
                    treffer = treffer.Select(t => new { eintrag = t.Item1, anzahl = t.Item2 }),
                    zeiten,
                    eigene = EigeneListe(),
                    vorgemerkt = K.Liste("vorgemerkt"),
                };
            }

            case "whitelist":
            {
                if (!MitServer) throw new ServerFehler(En ? "The whitelist lives on the mail server. Please set up the connection first." : "Die Whitelist liegt auf dem Mailserver. Bitte zuerst die Verbindung einrichten.");
                var text = await Task.Run(Nachsehen);
                ServerStand(true);
                return new { liste = Server.WhiteLesen(text), text };
            }

            case "whiteDazu":
            {
                var ips = Tx(p, "text").Split('\n', ',', ';', ' ').Select(z => z.Trim()).Where(z => z != "").ToList();
                if (ips.Count == 0) throw new Exception(En ? "Please enter IP addresses or networks, e.g. 203.0.113.5 or 203.0.113.0/24." : "Bitte IP-Adressen oder Netze eintragen, z. B. 203.0.113.5 oder 203.0.113.0/24.");
                // The list that is logged and returned is the one in the WhiteDazu result, not the
                // raw input.
                ips = (await Task.Run(() => new Server(K).WhiteDazu(ips))).Eintraege;
                Log((En ? "Whitelist added: " : "Whitelist dazu: ") + string.Join(", ", ips));
                return ips;
            }

            case "whiteWeg":
            {
                var ips = L(p, "liste");
                // As with whiteDazu, the reply is the Eintraege list from the server result.
                ips = (await Task.Run(() => new Server(K).WhiteWeg(ips))).Eintraege;
                Log((En ? "Whitelist removed: " : "Whitelist entfernt: ") + string.Join(", ", ips));
                return ips;
            }

            case "eintraegePruefen":
            {
                var text = Tx(p, "text");
                // Only parses and previews the text. Nothing is stored or sent.
                return new { liste = Eintraege(text, out var uebersprungen), uebersprungen };
            }

            case "sperren":
            {
                var text = Tx(p, "text");
                var roh = Eintraege(text, out var uebersprungen);
                // Entries that Eintraege skipped as own domains are logged, but they do not stop
                // the blocking.
                if (uebersprungen.Count > 0) Log((En ? "Skipped (own domain): " : "Übersprungen (eigene Domain): ") + string.Join(", ", uebersprungen));
                if (roh.Count == 0) throw new Exception(En ? "The list is empty." : "Die Liste ist leer.");
                // An empty note is passed as null, and the source is "hand".
                return await Sperren(roh, Tx(p, "vermerk") is { Length: > 0 } v ? v : null, "hand");
            }

            case "freigeben":
            {
                // A given array is cleaned entry by entry, so "!Foo.Example" becomes
                // "foo.example". Otherwise the text is parsed with Eintraege.
                var liste = p["liste"] is JsonArray ? L(p, "liste").Select(x => x.TrimStart('!').Trim().ToLowerInvariant()).ToList() : Eintraege(Tx(p, "text"), out _);
                if (liste.Count == 0) throw new Exception(En ? "The list is empty." : "Die Liste ist leer.");
                return await Freigeben(liste);
            }

            case "emlLesen":
            {
                var eigene = Eigene;
                var funde = new List<object>();
                // Paths that no longer exist are skipped, and Eigene is read once for the whole
                // loop.
                foreach (var pfad in L(p, "pfade").Where(f => File.Exists(f)))
                {
                    var (absender, grund) = Adressen.AusEml(pfad, eigene, AliasGrenze);
                    string? domain = Adressen.DomainVon(absender);
                    // The domain column stays empty when no sender was found or when the sender
                    // counts as one of the own addresses.
                    funde.Add(new { datei = Path.GetFileName(pfad), absender = absender ?? "", domain = domain is not null && !Adressen.IstEigen(absender, eigene) ? domain : "", grund });
                }
                return funde;
            }

            case "ordnerLesen":
            {
                string? ordner = host.OrdnerWaehlen("");
                if (ordner is null) return null;
                // Select is deferred, so the files are read only when the returned sequence is
                // enumerated.
                return Adressen.OrdnerLesen(ordner, Eigene, AliasGrenze).Select(f => new { datei = Path.GetFileName(f.Pfad), absender = f.Adresse, domain = f.Domain, grund = f.Hinweis });
            }

            case "vorgemerktSperren":
            {
                var vorgemerkt = K.Liste("vorgemerkt");
                // Returns null when nothing is marked or Darf is false.
                if (vorgemerkt.Count == 0 || !Darf) return null;
                var ergebnis = await Sperren(vorgemerkt, "vorgemerkt", "hand");
                // The marks are cleared only after Sperren returned. If it throws, they stay for a
                // later try.
                K.Liste("vorgemerkt", Array.Empty<string>());
                Melden("lizenz", Lizenz.Zustand());
                return ergebnis;
            }

            case "eingang":
                return EingangListe();

            case "eingangDazu":
                return InEingang(L(p, "pfade"));

            case "eingangWaehlen":
            {
                var pfade = host.DateienWaehlen(En ? "Email files|*.eml|All files|*.*" : "E-Mail-Dateien|*.eml|Alle Dateien|*.*", true);
                // A cancelled dialog returns 0 instead of null.
                return pfade is null ? 0 : InEingang(pfade);
            }

            case "eingangAbarbeiten":
                EingangAbarbeiten(false, false);
                return true;

            // --------------------------------------------------- Postfächer

            case "postfaecher":
            {
                var liste = new JsonArray();
                foreach (var konto in Konten().OfType<JsonObject>())
                {
                    // The copy is masked, not the stored account: a set password becomes "***" and
                    // a missing one becomes an empty string.
                    var ohneKennwort = (JsonObject)konto.DeepClone();
                    ohneKennwort["kennwort"] = ((string?)konto["kennwort"] ?? "") != "" ? "***" : "";
                    liste.Add(ohneKennwort);
                }
                return liste;
            }

            case "postfachTesten":
            {
                var (konto, pw) = KontoAus(p);
                return await Task.Run(() => Postfach.Testen(konto, pw));
            }

            case "postfachSpeichern":
            {
                var (konto, pw) = KontoAus(p);
                // The account is tested first. If Postfach.Testen throws, nothing is saved.
                string? anzeige = await Task.Run(() => Postfach.Testen(konto, pw));
                konto["kennwort"] = Geheim.Ablegen(pw);
                var konten = Konten();
                int index = (int?)p["index"] ?? -1;
                // An index inside the list replaces that account. A missing, negative or too large
                // index appends a new one.
                if (index >= 0 && index < konten.Count) konten[index] = konto; else konten.Add(konto);
                K.Setzen("postfaecher", konten);
                Melden("zustand", ZustandDaten());
                Log((En ? "Mailbox saved: " : "Postfach gespeichert: ") + (string?)konto["email"]);
                return anzeige;
            }

            case "postfachEntfernen":
            {
                var konten = Konten();
                int index = (int?)p["index"] ?? -1;
                // An index outside the list changes nothing, but the state is still pushed and the
                // reply is still true.
                if (index >= 0 && index < konten.Count)
                {
                    Log((En ? "Mailbox removed: " : "Postfach entfernt: ") + (string?)konten[index]?["email"]);
                    konten.RemoveAt(index);
                    K.Setzen("postfaecher", konten);
                }
                Melden("zustand", ZustandDaten());
                return true;
            }

            // ---------------------------------------------------- Spam-Check

            case "spamCheck":
                // The task from SpamCheck is discarded, so the call returns true at once and the
                // check's outcome is not part of this reply.
                _ = SpamCheck(true);
                return true;

            case "abbrechen":
                return SpamCheckAbbrechen();

            // ----------------------------------------------------- Nextcloud

            case "ncAnmelden":
            {
                // The address is passed through MailGuardNc.Url first. An empty result throws
                // before any network call.
                string url = MailGuardNc.Url(Tx(p, "url"));
                if (url == "") throw new Exception(En ? "Please enter the Nextcloud address." : "Bitte die Adresse der Nextcloud eintragen.");
                var (anzeige, neu, kuerzel) = await MailGuardNc.AnmeldungStarten(url);
                // Cancels a sign-in that may still be waiting, then creates the source that
                // ncAbbrechen can cancel.
                ncAnmeldung?.Cancel();
                ncAnmeldung = new CancellationTokenSource();
                host.Oeffnen(anzeige);
                Log(En ? "Browser opened, please sign in there and allow access." : "Browser geöffnet, bitte dort anmelden und den Zugriff erlauben.");
                // Waits until the sign-in finishes or ncAnmeldung is cancelled.
                var (server, benutzer, geheim) = await MailGuardNc.AnmeldungAbwarten(neu, kuerzel, ncAnmeldung.Token);
                K.Mehrere(new Dictionary<string, JsonNode?>
                {
                    ["ncUrl"] = server != "" ? server : url,
                    ["ncUser"] = benutzer,
                    ["ncPass"] = Geheim.Ablegen(geheim),
                });
                // abgleichStand is removed so the new account does not inherit the sync state of
                // the previous one.
                K.Weg("abgleichStand");
                Melden("zustand", ZustandDaten());
                return new { url = K.Text("ncUrl", ""), benutzer };
            }

            case "ncAbbrechen":
                ncAnmeldung?.Cancel();
                return true;

            case "ncTesten":
            {
                // NcDaten returning null means no account is stored, which throws.
                var (url, benutzer, geheim) = NcDaten() ?? throw new Exception(En ? "No Nextcloud entered." : "Es ist keine Nextcloud eingetragen.");
                var nc = new MailGuardNc(url, benutzer, geheim);
                var anlage = await nc.Hallo();
                var liste = await nc.Liste();
                return new { version = (string?)anlage?["version"] ?? "", anzahl = liste.Count };
            }

            case "ncAbgleichen":
                // Holds the arbeit semaphore for the whole sync. It is released in finally, even
                // when the sync throws.
                await arbeit.WaitAsync();
                try { return new { meldung = (await MailGuardAbgleichen(true)).meldungen }; }
                finally { arbeit.Release(); }

            case "ncTrennen":
                // Removes the account data and all sync bookkeeping, leaving no cloud setting
                // behind.
                foreach (var schluessel in new[] { "ncUrl", "ncUser", "ncPass", "abgleichStand", "abgleichZeit", "abgleichAnzahl", "abgleichFehler" })
                    K.Weg(schluessel);
                Melden("zustand", ZustandDaten());
                return true;

            case "verlauf":
            {
                var alle = Verlauf.Laden();
                var neueste = new JsonArray();
                // Sends the newest 300 entries first. Each one is deep-cloned because it still
                // belongs to the loaded collection.
                foreach (var eintrag in alle.Reverse().Take(300)) neueste.Add(eintrag?.DeepClone());
                return new { eintraege = neueste, monate = Verlauf.Monate(12) };
            }

            case "berichtErstellen":
                // A missing "senden" means the report is created without sending it.
                return await BerichtErstellen((bool?)p["senden"] ?? false, false);

            case "berichtLetzter":
            {
                var letzter = Bericht.Letzter(K);
                var gespeichert = Bericht.Liste(K);
                // Without a last report, the newest saved file is returned as HTML, or null when
                // none exists.
                if (letzter is null) return gespeichert.Count == 0 ? null : new { html = File.ReadAllText(gespeichert[0]), datei = gespeichert[0] };
                // Renders the report with the stored design and language, using the defaults
                // "lanvedor" and "de".
                return new { html = Bericht.Html(letzter, K.Text("design", "lanvedor"), K.Text("sprache", "de")), datei = gespeichert.FirstOrDefault() ?? "" };
            }

            case "berichtSenden":
            {
                var letzter = Bericht.Letzter(K) ?? throw new Exception(En ? "Please create a report first." : "Bitte zuerst einen Bericht erstellen.");
                // The date is stamped only after BerichtSenden returned without an exception.
                await Task.Run(() => BerichtSenden(letzter));
                K.Setzen("berichtZuletzt", DateTime.Now.ToString("yyyy-MM-dd"));
                Log((En ? "Report sent to " : "Bericht verschickt an ") + K.Text("berichtEmpfaenger", ""));
                return true;
            }

            case "berichtImBrowser":
            {
                var gespeichert = Bericht.Liste(K);
                if (gespeichert.Count == 0) throw new Exception(En ? "There is no saved report yet." : "Es gibt noch keinen gespeicherten Bericht.");
                // Opens gespeichert[0], the same file that berichtLetzter uses.
                host.Oeffnen(gespeichert[0]);
                return true;
            }

            // -------------------------------------------------------- Lizenz

            case "lizenz":
                return Lizenz.Zustand();

            case "lizenzAktivieren":
            {
                var (ok, hinweis) = await Lizenz.Aktivieren(Tx(p, "token"));
                // A failed activation throws with the returned hint as its message, and nothing is
                // pushed.
                if (!ok) throw new Exception(hinweis);
                var zustand = Lizenz.Zustand();
                Melden("lizenz", zustand);
                return zustand;
            }

            case "lizenzEntfernen":
            {
                Lizenz.TokenEntfernen();
                var leer = Lizenz.Zustand();
                Melden("lizenz", leer);
                return leer;
            }

            case "lizenzPruefen":
            {
                // The rechecked state is pushed through Melden and also returned.
                var nachher = await Lizenz.Nachpruefen();
                Melden("lizenz", nachher);
                return nachher;
            }

            case "updatePruefen":
            {
                await Lizenz.VersionHolen();
                var aufDemServer = Lizenz.Zustand();
                string neue = (string?)aufDemServer["serverVersion"] ?? "";
                return new
                {
                    eintrag = neue != "" && Aktualisierung.Neuer(neue, Programm.Version),
                    version = neue,
                    hinweis = (string?)aufDemServer["versionHinweis"] ?? "",
                    hinweisEn = (string?)aufDemServer["versionHinweisEn"] ?? "",
                };
            }

            case "updateHolen":
            {
                var (gefunden, hinweis, pfad) = await Update.Holen(UpdFortschritt);
                if (!gefunden) throw new Exception(hinweis!);
                // The downloaded path is kept in updateDatei for a later updateStarten.
                updateDatei = pfad;
                return true;
            }

            case "updateStarten":
            {
                // updateStarten requires a successful updateHolen first.
                if (updateDatei is null) throw new Exception("Es wurde noch kein Update geladen.");
                var (gestartet, hinweis) = Update.Starten(updateDatei);
                if (!gestartet) throw new Exception(hinweis!);
                // "beenden" is sent only after the installer started successfully.
                Melden("beenden", null);
                return true;
            }

            default:
                // Any method name not matched above ends up here, and the name is included in the
                // message.
                throw new Exception("Unbekannter Aufruf: " + methode);
        }
    }
}
