/*
 * Turns free text into block-list entries and blocks them in the local list and, when a server is
 * configured and the license allows, on the server. Eintraege splits and cleans the text and keeps
 * own addresses and domains out. Sperren adds the entries to the list, sends the ones suitable for
 * the server and reports how many were really new. It finishes with MailGuardAbgleichen and the
 * mailbox cleanup, all under the arbeit lock.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    /// <summary>
    /// Aus einem Text Adressen und Domains sammeln.
    /// Eigene Domains werden nicht eingetragen, sondern in uebersprungen gemeldet.
    /// </summary>
    private List<string> Eintraege(string text, out List<string> uebersprungen)
    {
        var eigene = Eigene;
        var eintraege = new List<string>();
        uebersprungen = new List<string>();
        // Zeilenende, Komma und ; sind Trenner.
        foreach (var zeile in text.Split('\n', ',', ';'))
        {
            // Trim also removes the '\r' left by Windows line ends; empty pieces and pieces
            // starting with '#' are skipped.
            var z = zeile.Trim();
            if (z == "" || z.StartsWith('#')) continue;
            var a = Adressen.Saeubern(z);
            // If the whole piece isn't usable as it stands, the address found inside the text is
            // tried first, then the domain.
            if (a == null)
            {
                var (adr, d) = Adressen.AusText(z);
                a = Adressen.Saeubern(adr ?? d);
            }
            // Pieces with nothing usable are dropped without being reported.
            if (a == null) continue;
            // Eigene Postfächer und Standorte nicht eintragen
            if (Adressen.IstEigen(a, eigene))
                uebersprungen.Add(a);
            else
                eintraege.Add(a);
        }
        // Duplicates are removed and the result is sorted; the skipped list keeps duplicates and
        // input order.
        return eintraege.Distinct().OrderBy(x => x).ToList();
    }


    // ─── Sperren ───
    // quelle unterscheidet von Hand, aus dem Import oder vom abgefangenen Formular.

    /// <summary>
    /// Einträge in die Liste und, wo möglich, auf den Server eintragen.
    /// </summary>
    public async Task<object?> Sperren(List<string> eintraege, string vermerk, string quelle = "hand")
    {
        // SpamCheck waits on the same lock, so the cleanup below calls PostfaecherAufraeumen
        // directly. That call gets no token, so SpamCheckAbbrechen can't stop it.
        await arbeit.WaitAsync();
        try
        {
            Melden("arbeit", new { an = true, was = En ? "Blocking" : "Sperren" });
            var start = DateTime.UtcNow;
            // The local list is updated in every branch below; neu holds only the entries it
            // didn't have before.
            var neu = ListeDazu(eintraege, quelle, vermerk);
            var zeilen = new List<string>();
            // Einzeladressen großer Anbieter (gmail.com und ähnliche)
            // werden nicht an den Server geschickt.
            var fuerServer = eintraege.Select(Adressen.FuerServer)
                .Where(d => d != null).Select(d => d!).Distinct().OrderBy(d => d).ToList();
            // Without a server, only the local list changes.
            if (!MitServer)
            {
                zeilen.Add(string.Format(
                    En ? "{0} entr(y/ies) blocked: {1}" : "{0} Eintrag/Einträge gesperrt: {1}",
                    eintraege.Count, Adressen.Nennen(eintraege)));
                zeilen.Add(string.Format(En ? "{0} of them new in the list" : "{0} davon neu in der Liste", neu.Count));
                Log(zeilen[0]);
            }
            else if (!Darf)
            {
                // Without a license, the server entries are noted for later and counted in the
                // history as offen.
                Vormerken(fuerServer);
                zeilen.Add(En ? "Trial expired: nothing was blocked on the server." : "Probezeit abgelaufen: auf dem Server wurde nichts gesperrt.");
                zeilen.Add(string.Format(
                    En ? "{0} domain(s) could have been blocked: {1}" : "{0} Domain(s) hätten gesperrt werden können: {1}",
                    fuerServer.Count, Adressen.Nennen(fuerServer)));
                zeilen.Add(En ? "Noted. After activating, one click blocks them." : "Vorgemerkt. Nach dem Freischalten mit einem Klick gesperrt.");
                Verlauf.Dazu(new JsonObject { ["art"] = "gezählt", ["mails"] = 0, ["domains"] = fuerServer.Count,
                    ["verschoben"] = 0, ["offen"] = fuerServer.Count, ["liste"] = "–", ["dauer"] = 0 });
            }
            else if (fuerServer.Count == 0)
            {
                zeilen.Add(En
                    ? "Nothing sent to the server: large providers like gmail.com are only blocked as single addresses."
                    : "Nichts an den Server geschickt: Große Anbieter wie gmail.com werden nur als einzelne Adressen gesperrt.");
            }
            else
            {
                var srv = new Server(K);
                // Den Bestand vor dem Eintragen merken.
                HashSet<string>? vorher = null;
                // If the current server list can't be read, only the before/after count is lost;
                // vorher stays null and the shorter message is used.
                try { vorher = Server.ListeLesen(srv.Bestand()).Domains.ToHashSet(); }
                catch (ServerFehler) { /* Der Zähler ist die Zugabe, nicht der Auftrag. */ }
                List<string> angenommen;
                string antwort;
                try
                {
                    (angenommen, antwort) = srv.Dazu(fuerServer, vermerk);
                    ServerStand(true);
                }
                catch (ServerFehler e) { ServerStand(false); FehlerLog("Eintragen", e.Message); throw; }
                var dauer = (DateTime.UtcNow - start).TotalSeconds;
                Log(string.Format(
                    En ? "{0} domain(s) entered ({1:0.0} s): {2}" : "{0} Domain(s) eingetragen ({1:0.0} s): {2}",
                    angenommen.Count, dauer, Adressen.Nennen(angenommen)));
                // Only the last line of the server reply goes to the log.
                if (antwort.Trim() != "") Log(antwort.Trim().Split('\n').Last());
                if (vorher != null)
                {
                    // Entries are compared without a leading '@'. With vorher {a.example} and
                    // angenommen [@a.example, @b.example], one counts as already present and one
                    // as new, and the list goes from 1 to 2. The new total is computed, not read
                    // back.
                    var diesmal = angenommen.Where(a => vorher.Contains(a.TrimStart('@'))).ToList();
                    var wirklichNeu = angenommen.Except(diesmal).ToList();
                    zeilen.Add(string.Format(
                        En ? "{0} entr(y/ies) sent" : "{0} Eintrag/Einträge übergeben", angenommen.Count));
                    zeilen.Add(wirklichNeu.Count > 0
                        ? string.Format(
                            En ? "{0} newly blocked: {1}" : "{0} neu gesperrt: {1}",
                            wirklichNeu.Count, Adressen.Nennen(wirklichNeu))
                        : En ? "Nothing new, everything was already on the list" : "Nichts neu, alles stand schon auf der Liste");
                    if (diesmal.Count > 0) zeilen.Add(string.Format(
                        En ? "{0} already on the list: {1}" : "{0} standen schon auf der Liste: {1}",
                        diesmal.Count, Adressen.Nennen(diesmal, 4)));
                    zeilen.Add(string.Format(
                        En ? "List before {0} → now {1}" : "Liste vorher {0} → jetzt {1}",
                        vorher.Count, vorher.Count + wirklichNeu.Count));
                }
                else zeilen.Add(string.Format(
                    En ? "{0} entr(y/ies) sent: {1}" : "{0} Eintrag/Einträge übergeben: {1}", angenommen.Count, Adressen.Nennen(angenommen)));
                zeilen.Add(string.Format(En ? "Duration: {0:0.0} seconds" : "Dauer: {0:0.0} Sekunden", dauer));
                // liste records the size before entering, or 0 when it couldn't be read.
                Verlauf.Dazu(new JsonObject { ["art"] = quelle, ["mails"] = 0, ["domains"] = angenommen.Count,
                    ["verschoben"] = 0, ["offen"] = 0, ["liste"] = vorher?.Count ?? 0, ["dauer"] = Math.Round(dauer, 1) });
            }
            Melden("verlauf", null);
            // The sync runs in every branch, also without a server or license.
            zeilen.AddRange((await MailGuardAbgleichen(false)).meldungen);
            // Postfächer gehören zum selben Knopf: wer sperrt, will auch aufräumen.
            if (AnzahlPostfaecher > 0) zeilen.AddRange((await PostfaecherAufraeumen()).meldungen);
            // ok is false only when a server is configured but the license doesn't allow blocking.
            return new
            {
                titel = !MitServer ? (En ? "Blocked" : "Gesperrt")
                    : !Darf ? (En ? "Not blocked" : "Nicht gesperrt")
                    : (En ? "Entered on the server" : "Auf dem Server eingetragen"),
                zeilen, ok = Darf || !MitServer,
            };
        }
        finally { Melden("arbeit", new { an = false }); arbeit.Release(); }
    }

}
