/*
 * Runs the service's background work and its sync with the Mail Guard. A loop wakes every 60
 * seconds until cancellation and, in each round, pulls mail from LANVEDOR Mail, refreshes the
 * server's domains, works through the inbox, checks mailboxes or syncs with the Mail Guard, writes
 * the daily report and looks for a newer version. Each task keeps its own last-run time in local
 * variables, so intervals restart whenever the loop starts. MailGuardAbgleichen hands the combined
 * list and the stored sync state to MailGuardNc, applies the resulting additions and removals
 * locally and, when a server is used, on the server, then stores the new state and builds the
 * messages it returns.
 */
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

/// <summary>
/// Der dauerhafte Hintergrund-Dienst: holt jede Minute die Mail, ordnet den
/// Eingang, prüft die Postfächer, gleicht mit dem Mail Guard ab und schreibt den
/// täglichen Bericht.
/// </summary>
public sealed partial class Dienst {
    private sealed partial class Minutenschleife {
        public async Task ArbeitsschleifeAsync() {
            DateTime jetzt = DateTime.UtcNow;
            // Starting these at the current time means the first inbox scan, mailbox check and
            // sync wait a full interval after the start.
            DateTime letzterScan = jetzt,
                letztesPostfach = jetzt,
                letzterAbgleich = jetzt;
            DateTime letzteVersion = jetzt.AddHours(-6).AddMinutes(1); // erste Versionsprüfung eine Minute nach dem Start

            // One mail pull runs before the loop, so mail is fetched right away. Failures are
            // logged and do not stop the start.
            try { await dienst.VonLanvedorMailHolen(); }
            catch (Exception err) { dienst.FehlerLog("Übergabe LANVEDOR Mail", err.ToString()); }

            // The initial sync runs only when Nextcloud data exist, and any error it throws is
            // swallowed.
            if (dienst.NcDaten() is not null) {
                try { await dienst.AbgleichHintergrund(); }
                catch { }
            }

            // Domains vom Server: höchstens alle 6 Stunden.
            DateTime domainsZuletzt = DateTime.MinValue;
            // domainsZuletzt starts at MinValue, so the first call fetches immediately. The
            // timestamp is set before the fetch, so a failing fetch also waits six hours before it
            // is tried again.
            async Task DomainsHolen() {
                if (!dienst.MitServer || (DateTime.UtcNow - domainsZuletzt).TotalHours < 6)
                    return;
                domainsZuletzt = DateTime.UtcNow;
                try { await dienst.DomainsAktualisieren(); }
                catch (Exception err) {
                    dienst.Log((dienst.En ? "Domains from the server: " : "Domains vom Server: ") + Dienst.Erste(err.Message));
                }
            }

            await DomainsHolen();

            while (!abbruch.IsCancellationRequested) {
                // Task.Delay throws when the token is cancelled, and that exception ends the loop.
                try { await Task.Delay(60000, abbruch); }
                catch { break; }

                // The time is read once per round, so every interval check below compares against
                // the same instant.
                jetzt = DateTime.UtcNow;
                await DomainsHolen();

                try { await dienst.VonLanvedorMailHolen(); }
                catch (Exception err) { dienst.FehlerLog("Übergabe LANVEDOR Mail", err.ToString()); }

                try {
                    // The scan interval comes from "scanMinutes" (default 5) and is at least 1. A
                    // configured 0 gives a scan every minute. letzterScan is updated before the
                    // inbox is read, so an empty inbox also waits out the interval.
                    if (dienst.K.Schalter("autoScan", true) &&
                        (jetzt - letzterScan).TotalMinutes >= Math.Max(1, dienst.K.Zahl("scanMinutes", 5))) {
                        letzterScan = jetzt;
                        // Processing starts only if at least one file read from the inbox is
                        // marked Ok.
                        bool hatArbeit = Adressen.OrdnerLesen(dienst.Eingang, dienst.Eigene, dienst.AliasGrenze).Any(f => f.Ok);
                        if (hatArbeit) {
                            dienst.Log(dienst.En ? "Self check: new files in the inbox." : "Selbstprüfung: neue Dateien im Eingang.");
                            await dienst.EingangAbarbeiten(true, false);
                        }
                    }

                    // The mailbox interval defaults to 30 minutes and is at least 15, so a
                    // configured 10 still gives 15. The check is skipped when there are no
                    // mailboxes.
                    if (dienst.K.Schalter("autoPostfach", true) &&
                        dienst.AnzahlPostfaecher > 0 &&
                        (jetzt - letztesPostfach).TotalMinutes >= Math.Max(15, dienst.K.Zahl("postfachMinuten", 30))) {
                        // Die Postfachprüfung zählt auch als Abgleich.
                        letztesPostfach = letzterAbgleich = jetzt;
                        await dienst.SpamCheck(false);
                    }
                    else if (dienst.NcDaten() is not null && (jetzt - letzterAbgleich).TotalMinutes >= 15) {
                        // A standalone sync runs every 15 minutes, and only in rounds where no
                        // mailbox check ran.
                        letzterAbgleich = jetzt;
                        await dienst.AbgleichHintergrund();
                    }

                    // The report schedule is checked against local time, while all intervals above
                    // use UTC.
                    if (Bericht.Faellig(dienst.K, DateTime.Now)) {
                        try { await dienst.BerichtErstellen(true, true); }
                        catch (Exception err) {
                            // Für heute als erledigt vermerken, sonst käme der Fehler jede Minute.
                            dienst.K.Setzen("berichtZuletzt", DateTime.Now.ToString("yyyy-MM-dd"));
                            dienst.Log((dienst.En ? "Daily report failed: " : "Täglicher Bericht fehlgeschlagen: ") + Dienst.Erste(err.Message));
                            dienst.host.Hinweis(dienst.En ? "Mail security report" : "Mail-Security-Bericht", Dienst.Erste(err.Message), false);
                        }
                    }

                    // The version check runs every six hours. Its timestamp is set first, so a
                    // failed check is not retried for six hours, and its errors are dropped
                    // silently.
                    if (dienst.K.Schalter("autoUpdate", true) && (jetzt - letzteVersion).TotalHours >= 6) {
                        letzteVersion = jetzt;
                        try {
                            await dienst.Lizenz.VersionHolen();
                            // VersionHolen is awaited first so that the license state holds the
                            // server's version when it is read here.
                            string neu = (string?)dienst.Lizenz.Zustand()["serverVersion"] ?? "";
                            // A notice is sent only when the server reports a version newer than
                            // this one. An empty or missing value is ignored.
                            if (neu != "" && Aktualisierung.Neuer(neu, Programm.Version))
                                dienst.Melden("updateDa", new { version = neu });
                        }
                        catch { }
                    }
                } catch (Exception err) {
                    // Any other error in a round is logged, and the loop carries on at the next
                    // minute.
                    dienst.FehlerLog("Hintergrund", err.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Abgleich mit dem Mail Guard in der Nextcloud: übernimmt dessen Änderungen
    /// in die eigene Liste und auf den Server und liefert die Meldungen, ob sich
    /// etwas geändert hat, und die neu hinzugekommenen Adressen.
    /// </summary>
    public async Task<(List<string> meldungen, bool geaendert, List<string> dazu)> MailGuardAbgleichen(bool immerSagen) {
        var nc = NcDaten();
        // Without Nextcloud data, the method returns empty lists and no change, and it adds a
        // message only when immerSagen is set.
        if (nc is null) {
            var leer = new List<string>();
            if (immerSagen)
                leer.Add(En ? "No Nextcloud entered." : "Es ist keine Nextcloud eingetragen.");
            return (leer, false, new List<string>());
        }

        var (gesamt, lesbar) = Gesamt();
        // When the combined list could not be read, the method stops before the Mail Guard is
        // contacted.
        if (!lesbar)
            return (new List<string> {
                En ? "Mail Guard sync skipped: the server list was not readable."
                   : "Abgleich mit dem Mail Guard ausgelassen: die Serverliste war nicht lesbar."
            }, false, new List<string>());

        // The stored state is passed as null when the key "abgleichStand" does not exist yet.
        HashSet<string>? stand = K.Hat("abgleichStand") ? K.Liste("abgleichStand").ToHashSet() : null;

        MailGuardNc.Ergebnis erg;
        try {
            erg = await new MailGuardNc(nc.Value.Item1, nc.Value.Item2, nc.Value.Item3)
                .Abgleichen(gesamt.ToHashSet(), stand);
        } catch (MailGuardFehler err) {
            Log((En ? "Mail Guard sync not possible: " : "Abgleich mit dem Mail Guard nicht möglich: ") + err.Message);
            K.Mehrere(new Dictionary<string, JsonNode?> {
                ["abgleichFehler"] = err.Message,
                ["abgleichVersuch"] = DateTimeOffset.Now.ToUnixTimeSeconds(),
            });
            Melden("zustand", ZustandDaten());
            return (new List<string> {
                (En ? "Mail Guard not reachable: " : "Mail Guard nicht erreichbar: ") + err.Message
            }, false, new List<string>());
        }

        // Changes reported by the Mail Guard are applied to the local list, and additions are
        // tagged with "mailguard".
        if (erg.DazuHier.Count > 0)
            ListeDazu(erg.DazuHier, "mailguard", null);
        if (erg.WegHier.Count > 0)
            ListeWeg(erg.WegHier);

        if (MitServer) {
            try {
                var server = new Server(K);
                // Only additions for which FuerServer returns a value go to the server, and
                // removals are sent in full.
                var dazu = erg.DazuHier.Where(d => Adressen.FuerServer(d) != null).ToList();
                var weg = erg.WegHier.ToList();
                // When Darf is false, additions are queued with Vormerken instead of being sent,
                // but removals are still sent.
                if (dazu.Count > 0 && !Darf) {
                    Vormerken(dazu);
                    dazu.Clear();
                }
                var vonMail = erg.VonLanvedorMail.ToHashSet();
                // Additions are tagged by origin. Those that came through LANVEDOR Mail are tagged
                // differently from those added by the Mail Guard.
                if (dazu.Any(vonMail.Contains))
                    server.Dazu(dazu.Where(vonMail.Contains), "LANVEDOR-Mail");
                if (dazu.Any(d => !vonMail.Contains(d)))
                    server.Dazu(dazu.Where(d => !vonMail.Contains(d)), "LANVEDOR-MailGuard");
                if (weg.Count > 0)
                    server.Weg(weg);
            } catch (ServerFehler err) {
                Log((En ? "Server not reached during sync: " : "Server beim Abgleich nicht erreicht: ") + Dienst.Erste(err.Message));
            }
        }

        // The stored state is replaced by erg.Stand, which the next sync passes back as its
        // previous state.
        var standListe = new JsonArray();
        foreach (var eintrag in erg.Stand)
            standListe.Add(eintrag);
        K.Mehrere(new Dictionary<string, JsonNode?> {
            ["abgleichStand"] = standListe,
            ["abgleichZeit"] = DateTimeOffset.Now.ToUnixTimeSeconds(),
            ["abgleichAnzahl"] = erg.Stand.Count,
            ["abgleichFehler"] = null,
        });
        K.Weg("abgleichFehler");
        Melden("zustand", ZustandDaten());
        Melden("liste", null);
        Log(string.Format(En ? "Mail Guard sync: {0} entries on both sides." : "Abgleich mit dem Mail Guard: {0} Einträge auf beiden Seiten.", erg.Stand.Count));
        if (erg.GesendetDazu.Count + erg.GesendetWeg.Count > 0)
            Log(string.Format(En ? "To Mail Guard: {0} added, {1} removed." : "An den Mail Guard: {0} dazu, {1} entfernt.", erg.GesendetDazu.Count, erg.GesendetWeg.Count));

        var meldungen = new List<string>();
        // Additions are split by origin. For example, with DazuHier {a, b, c} and VonLanvedorMail
        // {b}, vonLanvedor is [b] and vomGuard is [a, c].
        var vonLanvedor = erg.DazuHier.Where(erg.VonLanvedorMail.Contains).ToList();
        var vomGuard = erg.DazuHier.Except(vonLanvedor).ToList();
        if (vonLanvedor.Count > 0)
            meldungen.Add(string.Format(En ? "LANVEDOR Mail added {0}: {1}" : "LANVEDOR Mail hat {0} hinzugefügt: {1}", vonLanvedor.Count, Adressen.Nennen(vonLanvedor, 6)));
        if (vomGuard.Count > 0)
            meldungen.Add(string.Format(En ? "Mail Guard added {0}: {1}" : "Mail Guard hat {0} hinzugefügt: {1}", vomGuard.Count, Adressen.Nennen(vomGuard, 6)));
        if (erg.WegHier.Count > 0)
            meldungen.Add(string.Format(En ? "Mail Guard removed {0}: {1}" : "Mail Guard hat {0} entfernt: {1}", erg.WegHier.Count, Adressen.Nennen(erg.WegHier, 6)));
        // Only these change messages are logged. The summary lines added below for immerSagen are
        // returned but never logged.
        foreach (var zeile in meldungen)
            Log(zeile);

        if (immerSagen) {
            meldungen.Add(string.Format(En ? "Sent to Mail Guard: {0} added, {1} removed." : "An den Mail Guard geschickt: {0} dazu, {1} entfernt.", erg.GesendetDazu.Count, erg.GesendetWeg.Count));
            if (erg.DazuHier.Count + erg.WegHier.Count == 0)
                meldungen.Insert(0, En ? "Nothing new from Mail Guard." : "Vom Mail Guard kam nichts Neues.");
        }

        // geaendert is true when anything was added or removed locally. dazu holds all local
        // additions, including those not sent to the server.
        return (meldungen, erg.DazuHier.Count + erg.WegHier.Count > 0, erg.DazuHier);
    }
}
