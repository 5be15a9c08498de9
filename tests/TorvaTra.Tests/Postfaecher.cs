/*
 * Tests IMAP accounts, the server's own mailboxes and the spam check by writing mails straight
 * into Maildir folders and then looking where they lie. Mail drops a mail into new/ with a subject
 * carrying a per-test tag, and Wo finds that subject again in the inbox or in .Trash. Konto builds
 * the account arguments for the local IMAP test server. The last test calls Postfach.Suche
 * directly to fix how a sender is matched against list entries.
 */
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>IMAP-Konten (Dovecot der Testhosts), die Postfächer des Servers und der Spam-Check.</summary>
public class Postfaecher
{
    /// <summary>
    /// The test account's Maildir on disk, so moves can be checked without IMAP.
    /// </summary>
    private static readonly string Imap = Path.Combine(Profil.Testhost, "imap", "pruefer@kunde.test", "Maildir");
    /// <summary>
    /// Account arguments as the page sends them: a plain connection and an empty anmeldung, with
    /// only the password varying.
    /// </summary>
    private static object Konto(string kennwort = "geheim123")
        => new { email = "pruefer@kunde.test", host = "127.0.0.1", port = 47843, sicher = "none", anmeldung = "", kennwort };

    /// <summary>Legt eine Mail in ein Maildir (new/) und gibt ihren Dateinamen zurück.</summary>
    private static string Mail(string maildir, string von, string betreff)
    {
        // A random name avoids clashes with mails earlier runs left in the shared Maildir; it also
        // serves as the Message-ID.
        var name = Guid.NewGuid().ToString("N") + ".test";
        File.WriteAllText(Path.Combine(maildir, "new", name), $"From: {von}\r\nTo: info@kunde.test\r\nSubject: {betreff}\r\nMessage-ID: <{name}@test>\r\n\r\nText\r\n");
        return name;
    }

    /// <summary>Where a mail with this subject lies now: "INBOX", "Trash" or null.</summary>
    private static string? Wo(string maildir, string betreff)
    {
        // Checks cur and new in the inbox and in the .Trash subfolder. Carriage returns are
        // dropped so the subject matches with either line ending, and the trailing newline keeps
        // Subject: X from matching Subject: X2.
        foreach (var (ordner, pfad) in new[] { ("INBOX", maildir), ("Trash", Path.Combine(maildir, ".Trash")) })
            foreach (var teil in new[] { "cur", "new" })
                if (Directory.Exists(Path.Combine(pfad, teil)) && Directory.GetFiles(Path.Combine(pfad, teil)).Any(f => File.ReadAllText(f).Replace("\r", "").Contains("Subject: " + betreff + "\n")))
                    return ordner;
        return null;
    }

    [Fact]
    public async Task PostfachTesten_Speichern_Zeigen_Entfernen()
    {
        using var p = new Profil();
        // postfachTesten logs in and counts folders without storing anything, as the empty list
        // afterward shows. A wrong password throws.
        Assert.StartsWith("Angemeldet, 2 Ordner gefunden.", (string?)await p.Rufen("postfachTesten", Konto()));
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("postfachTesten", Konto("falsch")));
        Assert.StartsWith("Anmeldung abgelehnt:", e.Message);
        Assert.Empty((await p.Rufen("postfaecher"))!.AsArray());

        await p.Rufen("postfachSpeichern", Konto());
        var konto = (await p.Rufen("postfaecher"))!.AsArray().Single()!;
        // Stored accounts are listed with the password masked.
        Assert.Equal("***", (string?)konto["kennwort"]);
        Assert.Equal("none", (string?)konto["sicher"]);
        // Mit *** und dem Index gilt das gemerkte Kennwort.
        Assert.StartsWith("Angemeldet", (string?)await p.Rufen("postfachTesten", new { email = "pruefer@kunde.test", host = "127.0.0.1", port = 47843, sicher = "none", kennwort = "***", index = 0 }));
        Assert.Equal(1, (int)(await p.Rufen("zustand"))!["postfaecher"]!);

        await p.Rufen("postfachEntfernen", new { index = 0 });
        Assert.Empty((await p.Rufen("postfaecher"))!.AsArray());
    }

    [Fact]
    public async Task SpamCheck_verschiebt_Treffer_im_IMAP_Konto()
    {
        using var p = new Profil();
        await p.Rufen("sperren", new { text = "spam5.example\nchef@werbung5.example" });
        await p.Rufen("postfachSpeichern", Konto());
        // Eight hex characters of a new GUID make this run's subjects unique in the shared
        // Maildir.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // One sender under a subdomain of a blocked domain, one blocked address and one unblocked
        // sender; only the first two should move.
        Mail(Imap, "Angebot <x@mx.spam5.example>", "Domain " + tag);
        Mail(Imap, "Chef <chef@werbung5.example>", "Adresse " + tag);
        Mail(Imap, "Kunde <kunde@gut.example>", "Gut " + tag);

        // The check reports its counts through a meldung event.
        await p.Rufen("spamCheck");
        var m = (await p.Ereignis("meldung"))!;
        Assert.Equal("Spam-Check: 2 Spam-Mail(s) gefunden", (string?)m["titel"]);
        Assert.Contains("2 Mail(s) gefunden, 2 in den Papierkorb verschoben", m["zeilen"]!.AsArray().Select(x => (string?)x));
        Assert.Equal("Trash", Wo(Imap, "Domain " + tag));
        Assert.Equal("Trash", Wo(Imap, "Adresse " + tag));
        Assert.Equal("INBOX", Wo(Imap, "Gut " + tag));

        // The report is a semicolon-separated CSV in the profile folder. Its first line may start
        // with a byte order mark, which is trimmed before comparing the header.
        var csv = File.ReadAllLines(Path.Combine(p.Ordner, "postfach-bericht.csv"));
        Assert.Equal("Zeit;Postfach;Ordner;Absender;Betreff;Eintrag;Verschoben", csv[0].TrimStart('\uFEFF'));
        // A hit row ends with folder, sender as shown, subject, the matching list entry and
        // whether it was moved; here the address entry matched.
        Assert.Contains(csv, z => z.EndsWith(";INBOX;\"Chef\" <chef@werbung5.example>;Adresse " + tag + ";chef@werbung5.example;ja"));
        // The check is logged in verlauf with art check and two mails.
        var lauf = (await p.Rufen("verlauf"))!["eintraege"]![0]!;
        Assert.Equal("check", (string?)lauf["art"]);
        Assert.Equal(2, (int)lauf["mails"]!);
    }

    [Fact]
    public async Task SpamCheck_in_den_Postfaechern_des_Servers()
    {
        using var p = new Profil();
        // After connecting to the server, domainsHolen loads its domains so domainSetzen can
        // switch off the chef mailbox of kunde.test.
        await p.MitServer();
        await p.Rufen("domainsHolen");
        await p.Rufen("domainSetzen", new { domain = "kunde.test", postfach = "chef", an = false });
        await p.Rufen("sperren", new { text = "spam6.example\nboss@werbung6.example" });
        // Each server mailbox under this root has its own Maildir, written to directly below.
        const string wurzel = "/var/qmail/mailnames/kunde.test/";
        Mail(wurzel + "info/Maildir", "x@spam6.example", "Server Domain");
        Mail(wurzel + "info/Maildir", "boss@werbung6.example", "Server Adresse");
        Mail(wurzel + "info/Maildir", "freund@gut.example", "Server Gut");
        // A blocked sender in the switched-off mailbox must stay in its inbox.
        Mail(wurzel + "chef/Maildir", "y@spam6.example", "Chef aus");

        await p.Rufen("spamCheck");
        var m = (await p.Ereignis("meldung"))!;
        Assert.Equal("Spam-Check: 2 Spam-Mail(s) gefunden", (string?)m["titel"]);
        Assert.StartsWith("2 Postfach/Postfächer durchsucht", (string?)m["zeilen"]![0]);
        Assert.Equal("Trash", Wo(wurzel + "info/Maildir", "Server Domain"));
        Assert.Equal("Trash", Wo(wurzel + "info/Maildir", "Server Adresse"));
        Assert.Equal("INBOX", Wo(wurzel + "info/Maildir", "Server Gut"));
        Assert.Equal("INBOX", Wo(wurzel + "chef/Maildir", "Chef aus"));
        // For server mailboxes the row names the full mailbox address and the domain entry
        // @spam6.example as the match.
        Assert.Contains(File.ReadAllLines(Path.Combine(p.Ordner, "postfach-bericht.csv")), z => z.Contains(";info@kunde.test;INBOX;x@spam6.example;Server Domain;@spam6.example;ja"));
    }

    [Fact]
    public async Task Abbrechen_beendet_den_laufenden_Check()
    {
        using var p = new Profil();
        await p.Rufen("sperren", new { text = "spam7.example" });
        await p.Rufen("postfachSpeichern", Konto());
        Mail(Imap, "x@spam7.example", "Abbruch");
        // Set once from the event handler; it stays null if the trigger text never appears.
        bool? abgebrochen = null;
        // Abgebrochen wird, sobald das Konto an der Reihe ist – wie ein Klick während des Laufs.
        p.Dienst.Ereignis += e =>
        {
            // Runs during the check. When a status text names the account, abbrechen is sent as a
            // raw JSON call with id 7, and its r field is read; .Result waits for the answer
            // inside the handler.
            if (abgebrochen == null && e.Contains("wird durchsucht"))
                abgebrochen = JsonNode.Parse(p.Dienst.Aufruf("{\"id\":7,\"m\":\"abbrechen\"}").Result)!["r"]!.GetValue<bool>();
        };
        await p.Rufen("spamCheck");
        var m = (await p.Ereignis("meldung"))!;
        // The cancelled check ends with its own title and moves nothing. Once it is over,
        // abbrechen answers false.
        Assert.True(abgebrochen);
        Assert.Equal("Spam-Check abgebrochen", (string?)m["titel"]);
        Assert.Equal("INBOX", Wo(Imap, "Abbruch"));
        Assert.False((bool)(await p.Rufen("abbrechen"))!);
    }

    [Fact]
    public async Task Ohne_Lizenz_wird_gefunden_aber_nicht_verschoben()
    {
        // A trial begun 15 days ago is one day past the 14 trial days.
        using var p = new Profil(probeSeitTagen: 15);
        await p.Rufen("sperren", new { text = "spam8.example" });
        await p.Rufen("postfachSpeichern", Konto());
        Mail(Imap, "x@spam8.example", "Ohne Lizenz");
        await p.Rufen("spamCheck");
        var m = (await p.Ereignis("meldung"))!;
        // Hits are still counted and reported, but the mail stays in the inbox.
        Assert.Contains("Probezeit abgelaufen: 1 Mail(s) gefunden. Mit Lizenz wären sie jetzt im Papierkorb.", m["zeilen"]!.AsArray().Select(x => (string?)x));
        Assert.Equal("INBOX", Wo(Imap, "Ohne Lizenz"));
    }

    [Fact]
    public async Task OrdnerLesen_nennt_die_Absender_eines_Ordners()
    {
        using var p = new Profil();
        var ordner = Directory.CreateDirectory(Path.Combine(p.Ordner, "mails")).FullName;
        File.WriteAllText(Path.Combine(ordner, "a.eml"), "From: Werbung <info@spam9.example>\r\nSubject: x\r\n\r\nx\r\n");
        File.WriteAllText(Path.Combine(ordner, "b.eml"), "Subject: leer\r\n\r\nnichts\r\n");
        // ordnerLesen reads the folder set on the host as Ordner.
        p.Host.Ordner = ordner;
        var r = (await p.Rufen("ordnerLesen"))!.AsArray();
        // Results follow the files a.eml then b.eml; a mail without From gets a reason instead of
        // a sender.
        Assert.Equal("a.eml", (string?)r[0]!["datei"]);
        Assert.Equal("info@spam9.example", (string?)r[0]!["absender"]);
        Assert.Equal("@spam9.example", (string?)r[0]!["domain"]);
        Assert.Equal("kein Absender gefunden", (string?)r[1]!["grund"]);
    }

    [Fact]
    public void Suche_Adresse_vor_Domain_Subdomains_und_Unlesbares()
    {
        // The entry without @ is kept but never matches, not even identical text.
        var s = new Postfach.Suche(new[] { "@spam.example", "chef@spam.example", "ohne-at" });
        Assert.Equal("chef@spam.example", s.Passt("Chef <Chef@Spam.example>"));
        // A domain entry also covers deeper subdomains such as b.c.spam.example, but not
        // notspam.example, whose name only ends in the same letters.
        Assert.Equal("@spam.example", s.Passt("a@b.c.spam.example"));
        Assert.Null(s.Passt("a@notspam.example"));
        // An unparsable sender gives null rather than an error.
        Assert.Null(s.Passt("<<kaputt"));
        Assert.Null(s.Passt("ohne-at"));
    }
}
