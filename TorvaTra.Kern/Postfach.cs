/*
 * Connects to an IMAP account described by a JSON object, scans the inbox and personal folders,
 * and checks each message's envelope sender against a rule list of addresses and domains.
 * Verbinden opens and authenticates the client. Ordner and Korb then build the folder list and
 * find the trash folder, which Aufraeumen skips along with sent, draft and junk folders. In each
 * folder, matches are collected first and then, if requested and a trash folder exists, moved
 * there in one call. Testen runs only the connect and lookup steps, and Suche holds the normalized
 * rules and reports which entry matched.
 */
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace TorvaTra.Kern;

/// <summary>Räumt Spam direkt aus einem Postfach auf – per IMAP.</summary>
/// <remarks>
/// Gelöscht wird nichts – die Treffer wandern in den Papierkorb.
/// </remarks>
public static class Postfach
{
    /// <summary>
    /// Short names, as produced by Kurz, of folders that are never scanned. Contains compares
    /// case-sensitively, so every entry must stay lowercase.
    /// </summary>
    static readonly string[] NieNamen =
    {
        "trash", "papierkorb", "gelöschte elemente", "geloeschte elemente",
        "deleted items", "deleted messages", "gelöscht", "bin",
        "sent", "gesendet", "gesendete elemente", "sent items", "sent messages", "drafts", "entwürfe", "entwuerfe",
        "junk", "spam", "junk-e-mail", "junk e-mail", "spamverdacht",
    };
    /// <summary>
    /// Trash names that Korb falls back to when neither the server's special-use lookup nor the
    /// Trash attribute finds a folder.
    /// </summary>
    static readonly string[] KorbNamen =
        { "trash", "papierkorb", "gelöschte elemente", "deleted items", "deleted messages", "gelöscht", "bin" };

    /// <summary>Ein gefundener Eintrag – für den Bericht.</summary>
    public record Treffer(string Konto, string Ordner, string Absender, string Betreff,
                          string Eintrag, bool Verschoben);

    /// <summary>
    /// Reads host, port (default 993) and "sicher" from the account JSON. Any value other than
    /// "ssl" or "starttls" connects without encryption. Every failure path disposes the client
    /// before throwing PostfachFehler, and the caller owns the authenticated client that is
    /// returned.
    /// </summary>
    static ImapClient Verbinden(JsonObject konto, string kennwort)
    {
        string host = ((string?)konto["host"] ?? "").Trim();
        int port = (int?)konto["port"] ?? 993;
        string sicher = (string?)konto["sicher"] ?? "ssl";
        var c = new ImapClient { Timeout = 20_000 };
        try
        {
            c.Connect(host, port,
                sicher == "ssl" ? MailKit.Security.SecureSocketOptions.SslOnConnect
              : sicher == "starttls" ? MailKit.Security.SecureSocketOptions.StartTls
              : MailKit.Security.SecureSocketOptions.None);
        }
        catch (TimeoutException)
        {
            c.Dispose();
            throw new PostfachFehler($"Zeitüberschreitung: der Server {host} antwortet nicht.");
        }
        catch (MailKit.Security.SslHandshakeException e)
        {
            c.Dispose();
            throw new PostfachFehler($"Verschlüsselung passt nicht ({e.Message}). Stimmen Port und Sicherheit?");
        }
        catch (Exception e)
        {
            c.Dispose();
            throw new PostfachFehler($"Keine Verbindung zu {host}:{port}: {e.Message}");
        }
        // Logs in as "anmeldung" if it is non-empty, otherwise as "email", otherwise with an empty
        // name. On failure it disconnects, ignoring errors, before disposing.
        try { c.Authenticate((string?)konto["anmeldung"] is { Length: > 0 } a ? a : (string?)konto["email"] ?? "", kennwort); }
        catch (Exception e)
        {
            try { c.Disconnect(true); } catch { }
            c.Dispose();
            throw new PostfachFehler($"Anmeldung abgelehnt: {e.Message}");
        }
        return c;
    }

    /// <summary>Ordnerliste – Posteingang zuerst, dann alle persönlichen Ordner.</summary>
    static List<IMailFolder> Ordner(ImapClient c)
    {
        // The inbox goes in first so it is scanned even when a namespace cannot be listed. The
        // FullName check keeps it from being added a second time.
        var alle = new List<IMailFolder> { c.Inbox };
        foreach (var ns in c.PersonalNamespaces)
        {
            try
            {
                // Passing false for subscribedOnly lists all folders, not just the subscribed
                // ones.
                foreach (var f in c.GetFolders(ns, false))
                    if (!alle.Any(x => x.FullName == f.FullName))
                        alle.Add(f);
            }
            catch { /* Namensraum nicht lesbar – egal */ }
        }
        return alle;
    }

    /// <summary>
    /// Lowercases the name and drops a leading "inbox/" or "inbox." (six characters), so
    /// "INBOX.Trash" becomes "trash" and can match the name lists.
    /// </summary>
    static string Kurz(IMailFolder f)
    {
        var n = f.FullName.ToLowerInvariant();
        foreach (char t in new[] { '/', '.' })
            if (n.StartsWith("inbox" + t))
                n = n[6..];
        return n.Trim();
    }

    /// <summary>
    /// Tries the SPECIAL-USE or XLIST trash folder first and swallows any error there. It then
    /// falls back to the first folder with the Trash attribute, then to a name match. A null result
    /// means matches are only reported, never moved.
    /// </summary>
    static IMailFolder? Korb(ImapClient c, List<IMailFolder> liste)
    {
        try
        {
            if ((c.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
            {
                var f = c.GetFolder(SpecialFolder.Trash);
                if (f is not null) return f;
            }
        }
        catch { }
        return liste.FirstOrDefault(f => f.Attributes.HasFlag(FolderAttributes.Trash))
            ?? liste.FirstOrDefault(f => KorbNamen.Contains(Kurz(f)));
    }

    /// <summary>Prüft Anmeldung und zeigt die Ordnerzahl – ohne etwas zu verschieben.</summary>
    public static string Testen(JsonObject konto, string kennwort)
    {
        // Follows the same connect, list and trash-lookup path as a real run but opens no folder.
        using var c = Verbinden(konto, kennwort);
        var liste = Ordner(c);
        var korb = Korb(c, liste);
        try { c.Disconnect(true); } catch { }
        return $"Angemeldet, {liste.Count} Ordner gefunden."
          + (korb is null ? " Kein Papierkorb gefunden: Treffer würden nur gemeldet, nicht verschoben." : "");
    }

    /// <summary>
    /// Spam-Absender heraussuchen. Gelesen wird je Nachricht nur der Umschlag;
    /// der Absender wird mit der Regelliste verglichen und die Treffer werden
    /// auf Wunsch in den Papierkorb verschoben.
    /// </summary>
    public static List<Treffer> Aufraeumen(JsonObject konto, string kennwort, IReadOnlyCollection<string> liste,
                                          bool verschieben, CancellationToken abbruch = default,
                                          Action<string, int, int>? melden = null)
    {
        var treffer = new List<Treffer>();
        // An empty rule list returns before connecting, so the server is never contacted.
        if (liste.Count == 0) return treffer;   // nichts zuzuordnen – nichts anfassen
        var suche = new Suche(liste);

        using var c = Verbinden(konto, kennwort);
        // Bricht der Aufrufer ab (Zeitbegrenzung),
        // reißt das die IMAP-Verbindung ab – der Lauf hängt nicht.
        using var beiAbbruch = abbruch.Register(() => { try { c.Disconnect(false); } catch { } });
        try
        {
            var alle = Ordner(c);
            var korb = Korb(c, alle);
            string kontoName = ((string?)konto["anmeldung"] is { Length: > 0 } a ? a : (string?)konto["email"]) ?? "";

            foreach (var f in alle)
            {
                abbruch.ThrowIfCancellationRequested();
                // Skips folders that cannot be selected and special-use folders such as Sent,
                // Drafts, Junk and Trash.
                if ((f.Attributes & (FolderAttributes.NoSelect | FolderAttributes.NonExistent | FolderAttributes.All
                                   | FolderAttributes.Drafts | FolderAttributes.Flagged | FolderAttributes.Junk
                                   | FolderAttributes.Sent | FolderAttributes.Trash)) != 0) continue;
                if (NieNamen.Contains(Kurz(f))) continue;
                // The trash folder is skipped even when neither its attributes nor its name marked
                // it, so messages moved there are not matched again.
                if (korb is not null && f.FullName == korb.FullName) continue;

                // Write access is needed for the later MoveTo. A folder that refuses it is skipped
                // entirely, even when only reporting.
                try { f.Open(FolderAccess.ReadWrite); }
                catch { continue; }   // nicht beschreibbar – übergehen

                var bekannt = new List<UniqueId>();
                var gefunden = new List<Treffer>();
                // Count is read once after opening, so messages that arrive during the scan are
                // not fetched. Batches go by index in blocks of 500: with 1234 messages the ranges
                // are 0–499, 500–999 and 1000–1233. An empty folder fetches nothing.
                int gesamt = f.Count;
                for (int von = 0; von < gesamt; von += 500)
                {
                    abbruch.ThrowIfCancellationRequested();
                    IList<IMessageSummary> kopfzeilen;
                    // Bricht der Aufrufer ab (Zeitbegrenzung), reißt die Verbindung –
                    // dann melden statt still mit dem Lauf-Stand weitermachen; ebenso bei
                    // einem anderen Fehler, statt den Rest des Ordners zu übergehen.
                    try { kopfzeilen = f.Fetch(von, Math.Min(von + 499, gesamt - 1), MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId, abbruch); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e) { throw new PostfachFehler($"{f.FullName}: ab Mail {von + 1} nicht lesbar ({e.Message})"); }
                    foreach (var m in kopfzeilen)
                    {
                        // The From list is turned into a string here and parsed again inside
                        // Suche.Passt.
                        var abs = m.Envelope?.From?.ToString() ?? "";
                        if (suche.Passt(abs) is { } e)
                        {
                            // Only UniqueIds are collected, and the move happens after the whole
                            // folder is scanned. This way the index ranges used by Fetch never
                            // shift partway through.
                            bekannt.Add(m.UniqueId);
                            gefunden.Add(new Treffer(kontoName, f.FullName, abs,
                                m.Envelope?.Subject ?? "", e, false));
                        }
                    }
                }

                bool verschoben = false;
                if (bekannt.Count > 0 && verschieben && korb is not null)
                {
                    // The move is all or nothing per folder. If it throws, the error is swallowed
                    // and every match in this folder is reported with Verschoben false.
                    try { f.MoveTo(bekannt, korb); verschoben = true; }
                    catch { }
                }
                treffer.AddRange(gefunden.Select(t => t with { Verschoben = verschoben }));
                // Called after each scanned folder with its name, its message count and its number
                // of matches.
                melden?.Invoke(f.FullName, gesamt, gefunden.Count);
                // Closes without expunging.
                try { f.Close(false); } catch { }
            }
        }
        catch (Exception) when (abbruch.IsCancellationRequested)
        {
            // Abbruch reißt die IMAP-Verbindung; das als Abbruch melden, nicht als Server-Fehler.
            throw new OperationCanceledException(abbruch);
        }
        finally { try { if (c.IsConnected) c.Disconnect(true); } catch { } }
        return treffer;
    }

    /// <summary>Vergleich von Absenderadressen mit einer Regelliste.</summary>
    public sealed class Suche
    {
        /// <summary>
        /// Both sets ignore case: one holds exact addresses, the other holds domains stored without
        /// the leading '@'.
        /// </summary>
        readonly HashSet<string> adressen = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> domains = new(StringComparer.OrdinalIgnoreCase);

        public Suche(IEnumerable<string> liste)
        {
            foreach (var raw in liste)
            {
                // "@spam.de" becomes the domain rule "spam.de". Other entries count only if they
                // contain '@', so entries without one are silently dropped.
                var k = raw.Trim().ToLowerInvariant();
                if (k.StartsWith('@')) domains.Add(k[1..]);
                else if (k.Contains('@')) adressen.Add(k);
            }
        }

        /// <summary>Der passende Eintrag der Liste, sonst null.</summary>
        public string? Passt(string absender)
        {
            var mails = new List<string>();
            // A header that cannot be parsed yields no addresses, and Passt returns null.
            // Mailboxes also includes addresses nested inside groups.
            if (InternetAddressList.TryParse(absender ?? "", out var liste))
                mails.AddRange(liste.Mailboxes.Select(x => (x.Address ?? "").ToLowerInvariant().Trim())
                                              .Where(x => x.Contains('@')));
            foreach (var mail in mails)
            {
                // An exact hit returns the lowercased address, which equals the stored rule.
                if (adressen.Contains(mail)) return mail;
                // Domain samt Unterdomains: a.b.spam.de ↦ b.spam.de ↦ spam.de
                var d = mail[(mail.LastIndexOf('@') + 1)..].TrimEnd('.');
                while (d.Length > 0)
                {
                    if (domains.Contains(d)) return "@" + d;
                    int p = d.IndexOf('.');
                    if (p < 0) break;
                    d = d[(p + 1)..];
                }
            }
            // Reached when no mailbox in the header matched any rule.
            return null;
        }
    }
}
