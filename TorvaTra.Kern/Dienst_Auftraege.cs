/*
 * Runs the service's user-facing jobs: unblocking entries, turning the .eml files in the inbox
 * folder into block-list entries, importing JSON drop files from the LANVEDOR Mail folder,
 * clipboard shortcuts, building the report and starting the background timers. Freigeben,
 * EingangAbarbeiten, BerichtErstellen and AbgleichHintergrund first take the semaphore arbeit.
 * They report busy on and off through Melden("arbeit") and release it in a finally block.
 * VonLanvedorMailHolen takes no semaphore. Results travel as a title plus a list of lines, with
 * the headline first. Those lines are returned, or passed to Ergebnis or host.Hinweis. When a
 * server is configured (MitServer), changes go through Server, followed by MailGuardAbgleichen
 * and, when mailboxes exist, a mailbox cleanup or spam check.
 */
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    /// <summary>Entsperren.</summary>
    public async Task<object> Freigeben(List<string> eintraege)
    {
        // Serializes this job with the other jobs. The release is in the finally block, so a
        // rethrown ServerFehler still frees the semaphore and clears the busy indicator.
        await arbeit.WaitAsync();
        try
        {
            Melden("arbeit", new { an = true, was = En ? "Unblocking" : "Freigeben" });
            // The local list is changed before the server is contacted. Its result is only used
            // for the message when the server branch produced no lines.
            var nurLokal = ListeWeg(eintraege);

            var zeilen = new List<string>();
            if (MitServer)
            {
                // Entries for which Saeubern returns null are dropped, and duplicates left after
                // cleaning are removed. An empty result skips the server call entirely.
                var domains = eintraege.Select(Adressen.Saeubern).Where(e => e != null).Select(e => e!).Distinct().ToList();
                if (domains.Count > 0)
                {
                    try
                    {
                        (var tatsaechlich, _) = new Server(K).Weg(domains);
                        // The server is marked reachable only after Weg returned. The reported
                        // count is what the server actually removed, which can be fewer than
                        // requested.
                        ServerStand(true);
                        zeilen.Add(string.Format(En
                            ? "{0} entr(y/ies) unblocked: {1}"
                            : "{0} Eintrag/Einträge freigegeben: {1}",
                            tatsaechlich.Count, Adressen.Nennen(tatsaechlich))); // so viele sind es, nicht alle genannten
                        zeilen.Add(En ? "They are delivered again from now on."
                            : "Sie werden ab sofort wieder zugestellt.");
                    }
                    catch (ServerFehler e)
                    {
                        // Marks the server unreachable, logs the message and rethrows so the
                        // caller sees the failure. The local removal from ListeWeg has already
                        // happened and is not undone.
                        ServerStand(false);
                        FehlerLog("Entfernen", e.Message);
                        throw;
                    }
                }
            }

            if (nurLokal.Count > 0 && zeilen.Count == 0)   // ohne Server ist die Liste die einzige, also die richtige Mitteilung
                zeilen.Add(string.Format(En
                    ? "{0} entr(y/ies) unblocked: {1}"
                    : "{0} Eintrag/Einträge freigegeben: {1}",
                    nurLokal.Count, Adressen.Nennen(nurLokal)));
            // Reached when the server added no lines and nothing was removed locally, for example
            // without a server and with entries that were not in the list.
            if (zeilen.Count == 0)
                zeilen.Add(En ? "None of these entries was blocked."
                    : "Keiner dieser Einträge war gesperrt.");
            // Only the headline goes to the log. The sync messages appended next are not logged
            // here.
            Log(zeilen[0]);

            // MailGuardAbgleichen runs while the semaphore is still held, and its messages follow
            // the headline.
            zeilen.AddRange((await MailGuardAbgleichen(false)).meldungen);
            // Zwischenablage reads titel and zeilen from this anonymous object through dynamic, so
            // these member names must stay as they are.
            return new { titel = En ? "Unblocked" : "Freigegeben", zeilen, ok = true };
        }
        finally { Melden("arbeit", new { an = false }); arbeit.Release(); }
    }


    // ---------------------------------------------------------------- Eingang

    private JsonArray EingangListe()
    {
        Ordner();
        var liste = new JsonArray();
        // One JSON object per file that OrdnerLesen returns. A null address or domain becomes an
        // empty string, so the UI always receives strings.
        foreach (var f in Adressen.OrdnerLesen(Eingang, Eigene, AliasGrenze))
            liste.Add(new JsonObject
            {
                ["datei"] = Path.GetFileName(f.Pfad),
                ["pfad"] = f.Pfad,
                ["adresse"] = f.Adresse ?? "",
                ["domain"] = f.Domain ?? "",
                ["hinweis"] = f.Hinweis,
                ["ok"] = f.Ok,
            });
        return liste;
    }

    /// <summary>.eml-Dateien in den Eingang kopieren</summary>
    private int InEingang(IEnumerable<string> pfade)
    {
        Ordner();
        int n = 0;
        // Only existing files whose name ends in .eml, in any letter case, are copied. Every other
        // path is ignored without a message.
        foreach (var p in pfade.Where(p => p.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) && File.Exists(p)))
        {
            try
            {
                var ziel = Path.Combine(Eingang, Path.GetFileName(p));
                // On a name clash the copy gets the current local time appended, e.g. rechnung.eml
                // becomes rechnung_yyyyMMdd_HHmmss.eml. A second clash within the same second
                // makes File.Copy throw, which the catch logs.
                if (File.Exists(ziel))
                    ziel = Path.Combine(Eingang, Path.GetFileNameWithoutExtension(p) + "_"
                        + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".eml");
                // n counts only copies that succeeded. Files that failed are logged and not
                // counted.
                File.Copy(p, ziel); n++;
            }
            catch (Exception e) { FehlerLog("Kopieren", p + "\n" + e.Message); }
        }
        Log(En ? $"{n} file(s) copied to the inbox." : $"{n} Datei(en) in den Eingang kopiert.");
        // Tells the UI to refresh the inbox listing.
        Melden("eingang", null);
        return n;
    }

    /// <summary>
    /// still marks an automatic run and only affects the history entry and Ergebnis. klein is
    /// passed through to Ergebnis unchanged.
    /// </summary>
    public async Task EingangAbarbeiten(bool still, bool klein = false)
    {
        await arbeit.WaitAsync();
        // titel stays empty only if an exception escapes before a title is set. In that case the
        // finally block shows no result.
        string titel = "";
        var zeilen = new List<string>();
        var ok = true;
        try
        {
            Melden("arbeit", new { an = true, was = En ? "Inbox" : "Eingang" });
            var begann = DateTime.UtcNow;
            Ordner();
            var alle = Adressen.OrdnerLesen(Eingang, Eigene, AliasGrenze);
            var gute = alle.Where(f => f.Ok).ToList();
            var schlechte = alle.Where(f => !f.Ok).ToList();
            // Unreadable files go to the Fehler folder first. A failed move is swallowed, so one
            // locked file does not stop the run.
            foreach (var f in schlechte) { try { Adressen.Verschieben(f.Pfad, Fehler); } catch { } }
            if (schlechte.Count > 0)
            {
                FehlerLog("Uebersprungen", string.Join("\n",
                    schlechte.Select(f => Path.GetFileName(f.Pfad) + " – " + f.Hinweis)));
                Log(string.Format(En
                    ? "{0} file(s) skipped and moved to fehler."
                    : "{0} Datei(en) übersprungen und nach fehler verschoben.",
                    schlechte.Count));
            }

            // With no usable file, only the sync and, if mailboxes exist, the mailbox cleanup run.
            // ok then takes the cleanup's check flag. The title is set before return so the
            // finally block still shows the result.
            if (gute.Count == 0)
            {
                Melden("eingang", null);
                zeilen.AddRange((await MailGuardAbgleichen(false)).meldungen);
                if (AnzahlPostfaecher > 0)
                {
                    (var spam, bool pruefte, _, _) = await PostfaecherAufraeumen();
                    zeilen.AddRange(spam);
                    ok = pruefte;
                }
                else
                    zeilen.Add(En
                        ? "There is no file with a readable sender in the inbox."
                        : "Im Eingang liegt keine Datei mit auswertbarem Absender.");
                titel = AnzahlPostfaecher > 0 ? (En ? "Checked" : "Geprüft") : (En ? "Nothing to do" : "Nichts zu tun");
                return;
            }

            // Distinct, sorted domains. f.Domain can carry a leading '@', which the cross-check
            // below strips.
            var domains = gute.Select(f => f.Domain).Distinct().OrderBy(d => d).ToList();
            int verschoben = 0, offen = 0, gesamt = 0;

            // Without a server, or when Darf is false, the files are moved at once and the domains
            // only go into the local list. With a server but no permission, they are also queued
            // through Vormerken and the run counts as not ok.
            if (!MitServer || !Darf)
            {
                foreach (var f in gute)
                {
                    try { Adressen.Verschieben(f.Pfad, Eingetragen); verschoben++; }
                    catch (Exception e) { FehlerLog("Verschieben", f.Pfad + "\n" + e.Message); }
                }
                ListeDazu(domains, "eingang");
                if (MitServer)
                {
                    Vormerken(domains);
                    titel = En ? "Trial expired, only counted" : "Probezeit abgelaufen, nur gezählt";
                    ok = false;
                    zeilen.Add(string.Format(En
                        ? "{0} domain(s) noted: {1}"
                        : "{0} Domain(s) vorgemerkt: {1}",
                        domains.Count, Adressen.Nennen(domains)));
                }
                else
                {
                    titel = En ? "Inbox processed" : "Eingang abgearbeitet";
                    zeilen.Add(string.Format(En
                        ? "{0} domain(s) in the own list: {1}"
                        : "{0} Domain(s) in die eigene Liste: {1}",
                        domains.Count, Adressen.Nennen(domains)));
                }
            }
            else
            {
            var server = new Server(K);
            int? vorher = null;
            // The count before is optional. If reading fails, vorher stays null and the summary
            // falls back to the total-only line.
            try { vorher = Server.ListeLesen(server.Bestand()).Domains.Count; } catch (ServerFehler) { }

            Log(string.Format(En ? "{0} file(s) read, {1} domain(s), connecting …" : "{0} Datei(en) gelesen, {1} Domain(s), verbinde …", gute.Count, domains.Count));
            // If adding fails, the files stay in the inbox. still is forced to false so even an
            // automatic run shows the error, and the return passes through the finally block,
            // which calls Ergebnis.
            try { server.Dazu(domains); ServerStand(true); }
            catch (ServerFehler e)
            {
                ServerStand(false);
                var log = FehlerLog("Clean-Eintragen", e.Message);
                titel = En ? "Entering failed" : "Eintragen fehlgeschlagen"; zeilen.Add(Erste(e.Message));
                zeilen.Add((En ? "Log: " : "Protokoll: ") + Path.GetFileName(log));
                ok = false; still = false; return;
            }

            HashSet<string> danach;
            // Re-reading the server list is the cross-check: a file is only moved when its domain
            // appears in the list after adding. If reading fails, every file stays in the inbox.
            try { danach = Server.ListeLesen(server.Bestand()).Domains.ToHashSet(); gesamt = danach.Count; }
            catch (ServerFehler) { titel = En ? "Cross-check not possible" : "Gegencheck nicht möglich"; zeilen.Add(En ? "The server list could not be read. The files stay in the inbox." : "Die Serverliste ließ sich nicht lesen. Die Dateien bleiben im Eingang liegen."); ok = false; return; }

            // The comparison drops the leading '@', so a file with domain "@beispiel.de" matches
            // "beispiel.de" in the server list. A missing domain or a failed move counts as offen.
            foreach (var f in gute)
                if (danach.Contains(f.Domain.TrimStart('@')))
                {
                    try { Adressen.Verschieben(f.Pfad, Eingetragen); verschoben++; }
                    catch (Exception e) { FehlerLog("Verschieben", f.Pfad + "\n" + e.Message); offen++; }
                }
                else offen++;

            // The local list receives the domains only after the server step succeeded.
            ListeDazu(domains, "eingang");

            titel = En ? "Inbox processed" : "Eingang abgearbeitet";
            zeilen.Add(string.Format(En ? "{0} mail(s) read" : "{0} E-Mail(s) ausgelesen", alle.Count));
            zeilen.Add(string.Format(En ? "{0} file(s) moved to eingetragen" : "{0} Datei(en) nach eingetragen verschoben", verschoben));
            // The new count is clamped at zero. Before 120 and now 125 shows 5 new; before 120 and
            // now 118, because someone removed entries meanwhile, shows 0 instead of -2.
            zeilen.Add(vorher is int v
                ? string.Format(En ? "List before {0} → now {1} ({2} new)" : "Liste vorher {0} → jetzt {1} ({2} neu)", v, gesamt, Math.Max(0, gesamt - v))
                : string.Format(En ? "{0} domains are blocked in total now." : "Gesperrt sind jetzt insgesamt {0} Domains.", gesamt));
            if (offen > 0) { zeilen.Add(string.Format(En ? "{0} left open, see log" : "{0} offen geblieben, siehe Protokoll", offen)); ok = false; }
            }
            if (schlechte.Count > 0) zeilen.Add(string.Format(En ? "{0} skipped (see folder fehler)" : "{0} übersprungen (siehe Ordner fehler)", schlechte.Count));
            // The duration covers reading, server work and moving. The sync and mailbox cleanup
            // that follow are not included.
            double dauer = (DateTime.UtcNow - begann).TotalSeconds;
            zeilen.Add(string.Format(En ? "Duration: {0:0.0} seconds" : "Dauer: {0:0.0} Sekunden", dauer));

            Melden("eingang", null);
            zeilen.AddRange((await MailGuardAbgleichen(false)).meldungen);
            if (AnzahlPostfaecher > 0)
                zeilen.AddRange((await PostfaecherAufraeumen()).meldungen);
            // History entry. "auto" comes from still, which the server-failure path has already
            // set to false, although that path returns before reaching this line.
            Verlauf.Dazu(new JsonObject
            {
                ["art"] = still ? "auto" : "hand",
                ["mails"] = alle.Count, ["domains"] = domains.Count, ["verschoben"] = verschoben,
                ["offen"] = offen, ["liste"] = gesamt, ["dauer"] = Math.Round(dauer, 1),
            });
            Melden("verlauf", null);
        }
        finally
        {
            Melden("arbeit", new { an = false });
            arbeit.Release();
            // Ergebnis runs after the semaphore is released, so showing the result does not block
            // other jobs.
            if (titel != "") Ergebnis(titel, zeilen, ok, still, klein);
        }
    }

    /// <summary>
    /// Works without the semaphore. Files are handled in name order, and the return value is what
    /// ListeDazu reports as newly added, not the number of entries read.
    /// </summary>
    public async Task<int> VonLanvedorMailHolen()
    {
        string[] dateien;
        // A missing folder or a listing error both yield 0 without any message.
        try { dateien = Directory.Exists(VonLanvedorMail) ? Directory.GetFiles(VonLanvedorMail, "*.json").OrderBy(x => x).ToArray() : Array.Empty<string>(); }
        catch { return 0; }
        if (dateien.Length == 0) return 0;

        var neu = new List<string>();
        var eigene = Eigene;   // bei jeder Datei neu auslesen wäre Unsinn
        foreach (var pfad in dateien)
        {
            string zielOrdner;
            try
            {
                // A leading U+FEFF left in the text is removed before parsing. Any parse error, or
                // a missing dazu array, sends the file to the fehler folder.
                var obj = JsonNode.Parse(File.ReadAllText(pfad).TrimStart('\uFEFF')) as JsonObject;
                var liste = obj?["dazu"] as JsonArray ?? throw new Exception("kein Feld dazu");
                foreach (var v in liste.Take(500))   // keine kaputte Datei soll die ganze Sperrliste sprengen
                {
                    var e = Adressen.Saeubern(v?.ToString());
                    if (e == null) continue;
                    // d is used only for the large-provider check.
                    var d = (Adressen.DomainVon(e) ?? "").TrimStart('@');
                    if (Adressen.IstEigen(e, eigene)) { Log((En ? "LANVEDOR Mail: own domain skipped: " : "LANVEDOR Mail: eigene Domain übersprungen: ") + e); continue; }

                    // Only domain entries (starting with '@') of large providers are skipped.
                    // Single addresses at those providers pass through.
                    if (e.StartsWith('@') && Adressen.GrosseAnbieter.Contains(d))   // ein ganzer Anbieter hat bei uns nichts zu suchen
                    {
                        Log(string.Format(En
                            ? "LANVEDOR Mail: {0} is a large provider, block single addresses only."
                            : "LANVEDOR Mail: {0} ist ein großer Anbieter, nur einzelne Adressen sperren.", e));
                        continue;
                    }
                    neu.Add(e);
                }
                zielOrdner = Path.Combine(VonLanvedorMail, "erledigt");
            }
            catch (Exception e)
            {
                Log((En ? "LANVEDOR Mail: file not readable: " : "LANVEDOR Mail: Datei nicht lesbar: ") + Path.GetFileName(pfad) + ": " + e.Message);
                zielOrdner = Path.Combine(VonLanvedorMail, "fehler");
            }

            try
            {
                Directory.CreateDirectory(zielOrdner);
                // The move target gets a local timestamp prefix and overwrites an existing file.
                // If the move fails, the error is swallowed and the file stays, so the next call
                // reads it again.
                File.Move(pfad, Path.Combine(zielOrdner, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Path.GetFileName(pfad)), true);
            }
            catch { }
        }

        // Removes duplicates across all files, so an entry sent in two files is added once.
        neu = neu.Distinct().OrderBy(x => x).ToList();
        if (neu.Count == 0) return 0;

        var hinzu = ListeDazu(neu, "glxmail");

        // Only domain entries go to the server. Single addresses stay in the local list only.
        var domains = neu.Where(e => e.StartsWith('@')).ToList();
        if (domains.Count > 0 && MitServer)
        {
            // Without permission the domains are queued. A server error is only logged, and the
            // local list keeps the entries already added.
            if (!Darf) Vormerken(domains);
            else try { new Server(K).Dazu(domains, "LANVEDOR-Mail"); }
            catch (ServerFehler e) { Log((En ? "Server not reached: " : "Server nicht erreicht: ") + Erste(e.Message)); }
        }

        var zeile = string.Format(En ? "LANVEDOR Mail added {0}: {1}" : "LANVEDOR Mail hat {0} hinzugefügt: {1}", neu.Count, Adressen.Nennen(neu));
        Log(zeile);
        host.Hinweis(En ? "Taken over from LANVEDOR Mail" : "Aus LANVEDOR Mail übernommen", zeile, true);
        // A spam check follows only when mailboxes are configured.
        if (AnzahlPostfaecher > 0)
            await SpamCheck(false);
        return hinzu.Count;
    }

    /// <summary>
    /// Ohne Bestätigung für einen einzelnen Eintrag aus der Zwischenablage.
    /// </summary>
    public async Task Zwischenablage(string text, bool entsperren)
    {
        (var adresse, var eintrag) = Adressen.AusText(text);
        // AusText yields the full address, when one is found, and the entry to act on. A null
        // entry means nothing usable was on the clipboard.
        if (eintrag == null)
        {
            host.Hinweis(En ? "Nothing found" : "Nichts gefunden",
                En ? "There is no email address on the clipboard. Select it first and copy with Ctrl+C."
                    : "In der Zwischenablage steht keine E-Mail-Adresse. Erst markieren und mit Strg+C kopieren.", false);
            return;
        }
        // The own-domain check applies only to blocking. It tests the address when present,
        // otherwise the entry.
        if (!entsperren && Adressen.IstEigen(adresse ?? eintrag, Eigene))
        {
            host.Hinweis(En ? "Own domain" : "Eigene Domain",
                string.Format(En
                    ? "{0} is one of your own domains. Not entered, otherwise the server rejects its own mail."
                    : "{0} gehört zu den eigenen Domains. Nicht eingetragen, sonst weist der Server seine eigene Post ab.",
                    eintrag.TrimStart('@')), false);
            return;
        }

        try
        {
            // dynamic is used because Freigeben returns object. The Sperren result is read the
            // same way, through titel and zeilen.
            dynamic ergebnis = entsperren ? await Freigeben(new() { eintrag }) : await Sperren(new() { eintrag }, null, "zwischenablage");
            List<string> zeilen = ergebnis.zeilen;
            // Inserting at index 1 keeps the headline first. Only the first three lines reach the
            // notice.
            if (adresse != null)
                zeilen.Insert(1, (En ? "From the clipboard: " : "Aus der Zwischenablage: ") + adresse);
            host.Hinweis(ergebnis.titel, string.Join("\n", zeilen.Take(3)), true);
        }
        catch (Exception e)
        {
            // Any failure, including a ServerFehler rethrown by Freigeben, becomes a notice built
            // from Erste applied to the message.
            host.Hinweis(En ? "Not possible" : "Nicht möglich", Erste(e.Message), false);
        }
    }

    // ----------------------------------------------------------------- Bericht


    /// <summary>
    /// Baut den Bericht und macht auf Wunsch gleich ein Mail daraus.
    /// </summary>
    public async Task<JsonObject> BerichtErstellen(bool senden, bool still = false)
    {
        await arbeit.WaitAsync();
        try
        {
            Melden("arbeit", new { an = true, was = En ? "Mail security report" : "Mail-Security-Bericht" });
            // Thrown inside the try block, so the finally block still releases the semaphore.
            if (!MitServer)
                throw new ServerFehler(En ? "Please set up the mail server connection first." : "Bitte zuerst die Verbindung zum Mailserver einrichten.");

            // Collecting runs on the thread pool. ServerStand(true) is reached only when Sammeln
            // returned without throwing.
            var daten = await Task.Run(() => Bericht.Sammeln(K));
            ServerStand(true);
            // Falls back to design "lanvedor" and language "de" when these settings are absent.
            var html = Bericht.Html(daten, K.Text("design", "lanvedor"), K.Text("sprache", "de"));
            var pfad = Bericht.Speichern(K, html, daten);
            Log((En ? "Mail security report created: " : "Mail-Security-Bericht erstellt: ") + Path.GetFileName(pfad));

            bool verschickt = false;
            if (senden)
            {
                await Task.Run(() => BerichtSenden(daten));
                verschickt = true;
                // berichtZuletzt is stored only after BerichtSenden returned. A sending error
                // skips it and propagates.
                K.Setzen("berichtZuletzt", DateTime.Now.ToString("yyyy-MM-dd"));
                Log((En ? "Report sent to " : "Bericht verschickt an ") + K.Text("berichtEmpfaenger", ""));
            }
            Melden("bericht", null);
            return new JsonObject { ["html"] = html, ["pfad"] = pfad, ["gesendet"] = verschickt };
        }
        finally { Melden("arbeit", new { an = false }); arbeit.Release(); }
    }

    /// <summary>Beim Start und danach alle paar Minuten einmal prüfen.</summary>
    public void TaktStarten()
    {
        // Each call replaces takt, and Ende cancels the current one. Two loops share the token:
        // the Minutenschleife and the five-minute sync below.
        takt = new CancellationTokenSource();
        var tok = takt.Token;
        _ = Task.Run(() => new Minutenschleife(this, tok).ArbeitsschleifeAsync());
        _ = Task.Run(async () =>
        {
            // The work runs before the delay, so the first sync happens right at start. Exceptions
            // are logged and the loop continues.
            while (!tok.IsCancellationRequested)
            {
                try
                {
                    if (MitServer && Darf)
                        await AbgleichHintergrund();   // wartet auf die eigene Warteschlange – damit das Zähler-Update nicht über eine laufende Sperre stolpert
                    else Melden("bericht", null);      // Probezeit vorbei: nur das Zähler-Update, kein Server anfassen
                }
                catch (Exception e) { Log("Sync-Fehler: " + e.GetType().Name + ": " + e.Message); }
                // Cancelling during the wait ends the loop through TaskCanceledException.
                try { await Task.Delay(TimeSpan.FromMinutes(5), tok); } catch (TaskCanceledException) { return; }
            }
        });
    }

    /// <summary>Der stille Lauf zwischendurch: nur melden, wenn der Server tatsächlich etwas geändert hat.</summary>
    private async Task AbgleichHintergrund()
    {
        // The semaphore is held only for the sync. The notice and the spam check run after it is
        // released.
        await arbeit.WaitAsync();
        (List<string> zeilen, bool geaendert, List<string> fremd) ergebnis;
        try
        {
            ergebnis = await MailGuardAbgleichen(false);
        }
        finally { arbeit.Release(); }
        // The notice appears only when the sync reports a change, so quiet runs stay silent.
        if (ergebnis.geaendert)
            host.Hinweis(En ? "Sync with Mail Guard" : "Abgleich mit dem Mail Guard", string.Join("\n", ergebnis.zeilen.Take(3)), true);
        // Entries reported in fremd trigger a spam check, but only when mailboxes exist.
        if (ergebnis.fremd.Count > 0 && AnzahlPostfaecher > 0)
            await SpamCheck(false);
    }

    /// <summary>
    /// Null-conditional calls, so this also works before TaktStarten has run.
    /// </summary>
    public void Ende() { takt?.Cancel(); ncAnmeldung?.Cancel(); }

    /// <summary>
    /// The order of the mg states matters: "aus" when NcDaten is null, then "fehler" whenever an
    /// error text is stored, even with a sync time present, then "ok" once abgleichZeit exists,
    /// otherwise "neu".
    /// </summary>
    public JsonObject ZustandDaten() => new()
    {
        ["server"] = MitServer,
        ["serverOk"] = ServerOk,
        ["host"] = K.Text("host"),
        ["mg"] = NcDaten() == null ? "aus" : K.Text("abgleichFehler") != "" ? "fehler" : K.Hat("abgleichZeit") ? "ok" : "neu",
        ["mgZeit"] = K.Zahl("abgleichZeit"),
        ["mgAnzahl"] = K.Zahl("abgleichAnzahl"),
        ["mgFehler"] = K.Text("abgleichFehler"),
        ["postfaecher"] = AnzahlPostfaecher,
        ["liste"] = EigeneListe().Count,
        ["vorgemerkt"] = K.Liste("vorgemerkt").Count,
        ["check"] = LetzterCheck?.ToString("dd.MM. HH:mm") ?? "",
        ["fund"] = LetzterFund,
    };
}
