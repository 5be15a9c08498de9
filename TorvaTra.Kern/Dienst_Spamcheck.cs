/*
 * Searches the configured mailboxes for mail from senders on the block list and reports what it
 * found. SpamCheck takes the arbeit lock and runs MailGuardAbgleichen when NcDaten is present. It
 * then calls PostfaecherAufraeumen with a fresh cancellation source that SpamCheckAbbrechen can
 * cancel. PostfaecherAufraeumen searches the IMAP accounts one after another, then sends the
 * remaining server mailboxes to the server in one SSH request, and merges all hits into one list.
 * Hits are appended to a CSV report, and the returned message lines feed the result shown to the
 * user and the history entry.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    /// Postfächer aufräumen.
    private async Task<(List<string> meldungen, bool ok, int treffer, int verschoben)> PostfaecherAufraeumen(
        CancellationToken abbruch = default)
    {
        var konten = Konten().OfType<JsonObject>().ToList();

        // Lowercased mail and login names of all IMAP accounts; server mailboxes matching one of
        // them are skipped below, so no mailbox is searched twice.
        var imapNamen = konten
            .SelectMany(k => new[] { (string?)k["email"], (string?)k["anmeldung"] })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim().ToLowerInvariant()).ToHashSet();
        var serverPf = ServerPostfaecher()
            .Where(x => !imapNamen.Contains(x.Split('/', 2)[1] + "@" + x.Split('/', 2)[0]))
            .ToList();
        // No mailbox at all returns ok with zero counts, because an empty check is not an error.
        if (konten.Count + serverPf.Count == 0)
        {
            return (new List<string> { En ? "No mailbox entered." : "Es ist kein Postfach eingetragen." }, true, 0, 0);
        }

        var (liste, _) = Gesamt();
        // An empty block list also ends early with ok, before any mailbox is opened.
        if (liste.Count == 0)
        {
            return (new List<string>
            {
                En ? "The block list is empty, nothing to search." : "Die Sperrliste ist leer, es gibt nichts zu suchen.",
            }, true, 0, 0);
        }

        var start = DateTime.UtcNow;
        // The license flag is read once, so every account in this run either moves mail or only
        // counts it.
        var darf = Darf;
        var alle = new List<Postfach.Treffer>();
        var fehler = new List<string>();
        Log(string.Format(
            En
                ? "Spam check started: {0} mailbox(es), {1} entries on the block list."
                : "Spam-Check gestartet: {0} Postfach/Postfächer, {1} Einträge auf der Sperrliste.",
            konten.Count + serverPf.Count, liste.Count));
        // Accounts are searched one after another, each on a worker thread; the callback logs the
        // counts for each folder.
        foreach (var k in konten)
        {
            var kn = (string?)k["anmeldung"] is { Length: > 0 } u ? u : ((string?)k["email"] ?? "");
            Log((En ? "Mailbox " : "Postfach ") + kn + (En ? " …" : " wird durchsucht …"));
            // Cancellation propagates and ends the whole run; any other failure is recorded for
            // this account, and the loop goes on with the next one.
            try
            {
                alle.AddRange(await Task.Run(() =>
                    Postfach.Aufraeumen(k, Geheim.Lesen((string?)k["kennwort"]), liste, darf, abbruch,
                        (o, n, t) => Log(string.Format(En
                            ? "   {0} · {1}: {2} mails checked, {3} hits"
                            : "   {0} · {1}: {2} Mails geprüft, {3} Treffer", kn, o, n, t)))));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                fehler.Add(kn + ": " + e.Message);
                Log("   " + kn + ": " + e.Message);
                // PostfachFehler is only logged as a message; other exceptions also go to the
                // error log with their stack trace.
                if (e is not PostfachFehler) FehlerLog("Postfach", kn + "\n" + e);
            }
        }
        if (serverPf.Count > 0)
        {
            // Cancellation is checked only before the server request, and the token isn't passed
            // to the server call, so a started SSH check runs to its end.
            abbruch.ThrowIfCancellationRequested();
            Log(string.Format(
                En
                    ? "Mailboxes on the server: {0}, checked directly via SSH …"
                    : "Postfächer auf dem Server: {0}, werden direkt per SSH durchsucht …", serverPf.Count));
            try
            {
                var einst = new JsonObject
                {
                    ["adressen"] = new JsonArray(liste.Where(e => !e.StartsWith('@') && e.Contains('@')).Select(e => (JsonNode?)e.ToLowerInvariant()).ToArray()),
                    ["domains"] = new JsonArray(liste.Where(e => e.StartsWith('@')).Select(e => (JsonNode?)e[1..].ToLowerInvariant()).ToArray()),
                    ["eigene"] = new JsonArray(Eigene.Select(e => (JsonNode?)e).ToArray()),
                    ["postfaecher"] = new JsonArray(serverPf.Select(e => (JsonNode?)e).ToArray()),
                    ["verschieben"] = darf,
                };
                var antwort = await Task.Run(() => new Server(K).PostfaecherPruefen(einst, 900));
                ServerStand(true);
                // Each result object is one mailbox, and a missing array counts as empty. A
                // mailbox with an error text adds an error and no hits.
                foreach (var r in ((antwort["postfaecher"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
                {
                    var fach = (string?)r["konto"] ?? "";
                    if ((string?)r["fehler"] is { Length: > 0 } fehl)
                    {
                        fehler.Add(fach + ": " + fehl);
                        Log("   " + fach + ": " + fehl);
                        continue;
                    }
                    // Folders with neither mails nor hits are left out of the log.
                    foreach (var o in ((r["ordner"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
                        if (o["treffer"]?.GetValue<int>() is > 0 || o["mails"]?.GetValue<int>() is > 0)
                            Log(string.Format(
                                En
                                    ? "   {0} · {1}: {2} mails checked, {3} hits"
                                    : "   {0} · {1}: {2} Mails geprüft, {3} Treffer",
                                fach, (string?)o["name"], o["mails"]?.GetValue<int>() ?? 0, o["treffer"]?.GetValue<int>() ?? 0));
                    // Server hits become the same Treffer records as IMAP hits; missing fields
                    // become empty strings, and Verschoben is true only when the reply says so.
                    foreach (var t in ((r["treffer"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>())
                        alle.Add(new Postfach.Treffer(fach, (string?)t["ordner"] ?? "", (string?)t["absender"] ?? "",
                            (string?)t["betreff"] ?? "", (string?)t["eintrag"] ?? "",
                            (bool?)t["verschoben"] == true));
                }
            }
            catch (Exception e)
            {
                // Any failure of the server request or of reading its reply counts as one error
                // for all server mailboxes; only exceptions other than ServerFehler go to the
                // error log.
                fehler.Add((En ? "Server mailboxes: " : "Server-Postfächer: ") + e.Message);
                Log("   " + e.Message);
                if (e is not ServerFehler) FehlerLog("Server-Postfächer", e.ToString());
            }
        }
        var verschoben = alle.Count(t => t.Verschoben);
        // LetzterCheck is stored in local time, unlike the UTC start used for the duration.
        LetzterFund = alle.Count;
        LetzterCheck = DateTime.Now;
        Csv(alle);
        Log(string.Format(
            En
                ? "Mailboxes: {0} found, {1} moved to trash ({2:0.0} s)."
                : "Postfächer: {0} gefunden, {1} in den Papierkorb ({2:0.0} s).", alle.Count, verschoben, (DateTime.UtcNow - start).TotalSeconds));
        // Only the first 20 hits are listed in the log.
        foreach (var t in alle.Take(20))
            Log($"   {t.Konto} · {t.Ordner} · {t.Absender} – {t.Betreff}");

        // Line order matters: SpamCheck replaces the second line when nothing was found, so the
        // found/moved line must stay at index 1.
        var meldungen = new List<string>
        {
            string.Format(
                En
                    ? "{0} mailbox(es) searched, {1} entries on the block list"
                    : "{0} Postfach/Postfächer durchsucht, {1} Einträge auf der Sperrliste",
                konten.Count + serverPf.Count, liste.Count),
            darf
                ? string.Format(En ? "{0} mail(s) found, {1} moved to trash" : "{0} Mail(s) gefunden, {1} in den Papierkorb verschoben",
                    alle.Count, verschoben)
                : string.Format(
                    En
                        ? "Trial expired: {0} mail(s) found. With a license they would be in the trash now."
                        : "Probezeit abgelaufen: {0} Mail(s) gefunden. Mit Lizenz wären sie jetzt im Papierkorb.",
                    alle.Count),
        };
        var eintraege = alle.Select(t => t.Eintrag).Distinct().ToList();
        if (eintraege.Count > 0) meldungen.Add((En ? "From: " : "Von: ") + Adressen.Nennen(eintraege));
        // When moving is allowed, the hits left unmoved are those for which no trash folder was
        // found.
        if (darf && alle.Count > verschoben)
            meldungen.Add(string.Format(En ? "{0} not moved, no trash folder found" : "{0} nicht verschoben, kein Papierkorb gefunden", alle.Count - verschoben));
        // At most three errors are added, each cut to 120 characters; ok is false as soon as any
        // mailbox failed.
        meldungen.AddRange(fehler.Take(3).Select(f => f.Length > 120 ? f[..120] : f));
        Melden("zustand", ZustandDaten());
        return (meldungen, fehler.Count == 0, alle.Count, verschoben);
    }

    // ─── Alle Treffer CSV (nur Postfächer) ───
    private void Csv(List<Postfach.Treffer> t)
    {
        // Without hits, the file is neither created nor touched.
        if (t.Count == 0) return;
        var datei = Path.Combine(Arbeitsordner, "postfach-bericht.csv");
        // Write errors are only logged and leave the check result unchanged.
        try
        {
            // The report is appended across runs; the header is written only when the file is new.
            var neu = !File.Exists(datei);
            using var f = new StreamWriter(datei, true, new System.Text.UTF8Encoding(true));
            if (neu) f.Write("Zeit;Postfach;Ordner;Absender;Betreff;Eintrag;Verschoben\r\n");
            // All rows of one run share one timestamp. Semicolons in fields become commas and line
            // breaks become spaces, so each hit stays one row of seven fields.
            var ze = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (var x in t)
                f.Write(string.Join(";", new[] { ze, x.Konto, x.Ordner, x.Absender, x.Betreff, x.Eintrag,
                    x.Verschoben ? "ja" : "nein" }.Select(s => (s ?? "").Replace(";", ",").Replace("\r", " ").Replace("\n", " ")))
                    + "\r\n");
        }
        catch (Exception e) { Log("postfach-bericht.csv: " + e.Message); }
    }

    // ─── Spam-Check: Postfächer aufräumen ───
    public async Task SpamCheck(bool vonHand)
    {
        // arbeit serializes this method with Sperren. The finally block releases it, also on the
        // early returns.
        await arbeit.WaitAsync();
        try
        {
            Melden("arbeit", new { an = true, was = En ? "Spam check" : "Spam-Check" });
            // Erst den Abgleich, dann die Postfächer.
            if (NcDaten() is not null)
            {
                // Sync failures are only logged and don't stop the mailbox check.
                try { await MailGuardAbgleichen(false); }
                catch (Exception e) { FehlerLog("Abgleich", e.ToString()); }
            }
            List<string> meldungen;
            bool ok;
            int gefunden, verschoben;
            if (AnzahlPostfaecher == 0)
            {
                // Automatic runs stay silent when there is no mailbox; only manual runs show the
                // note.
                if (vonHand) Ergebnis(En ? "Spam check" : "Spam-Check", new List<string>
                    { En ? "No mailbox entered." : "Es ist kein Postfach eingetragen." }, true, false, false);
                return;
            }
            // A new source is created for each run. SpamCheckAbbrechen cancels through it, and the
            // finally block disposes and clears it.
            checkAbbruch = new CancellationTokenSource();
            try
            {
                (meldungen, ok, gefunden, verschoben) = await PostfaecherAufraeumen(checkAbbruch.Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled run writes no history entry and shows a result only for manual runs.
                Log(En ? "Spam check cancelled." : "Spam-Check abgebrochen.");
                if (vonHand) Ergebnis(
                    En ? "Spam check cancelled" : "Spam-Check abgebrochen",
                    new List<string> { En ? "The spam check was cancelled. Mails already moved stay in the trash." : "Der Spam-Check wurde abgebrochen. Schon verschobene Mails bleiben im Papierkorb." },
                    true, false, false);
                return;
            }
            catch (Exception e)
            {
                // Other failures become a failed result with zero counts, so the history entry and
                // the message are still written.
                FehlerLog("Postfächer", e.ToString());
                meldungen = new List<string> { e.Message };
                gefunden = verschoben = 0;
                ok = false;
            }
            // For a spam check, the history fields domains, offen and dauer are always zero.
            Verlauf.Dazu(new JsonObject
            {
                ["art"] = vonHand ? "check" : "auto", ["mails"] = gefunden, ["domains"] = 0,
                ["verschoben"] = verschoben, ["offen"] = 0, ["liste"] = "–", ["dauer"] = 0,
            });
            Melden("verlauf", null);
            // Automatic runs show the result only when the switch meldungNachLauf is on; it
            // defaults to true.
            if (!vonHand && !K.Schalter("meldungNachLauf", true)) return;
            var titel = gefunden > 0
                ? string.Format(En ? "Spam check: {0} spam mail(s) found" : "Spam-Check: {0} Spam-Mail(s) gefunden", gefunden)
                : En ? "Spam check: nothing found" : "Spam-Check: nichts gefunden";
            // With no hits, the found line at index 1 is swapped for a plain note: [summary,
            // found, error] becomes [note, summary, error].
            if (gefunden == 0)
                meldungen = new List<string> { En ? "No mail from blocked senders." : "Keine Mail von gesperrten Absendern." }.Concat(meldungen.Take(1)).Concat(meldungen.Skip(2)).ToList();
            Ergebnis(titel, meldungen, ok, false, !vonHand);
        }
        finally { checkAbbruch?.Dispose(); checkAbbruch = null; Melden("arbeit", new { an = false }); arbeit.Release(); }
    }

    /// Anzeigename für eine Quelle.
    private string QuelleText(string q) => q switch
    {
        "hand" => En ? "by hand" : "von Hand",
        "mailguard" => "Mail Guard",
        "glxmail" => "LANVEDOR Mail",
        "eingang" => En ? "inbox folder" : "Eingang",
        "zwischenablage" => En ? "clipboard" : "Zwischenablage",
        "import" => "Import",
        _ => q,
    };


    /// Den laufenden Check ordentlich beenden. Schon verschobene Mails bleiben verschoben.
    public bool SpamCheckAbbrechen()
    {
        // Returns true when a run was in progress. If the finishing run has already disposed the
        // source, Cancel throws and the result is false.
        try { checkAbbruch?.Cancel(); return checkAbbruch != null; }
        catch { return false; }
    }

}
