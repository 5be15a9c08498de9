using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Der Mail-Security-Bericht: collector.py auf dem Testhost, Speichern, Zeigen, Senden.</summary>
public class BerichtJobs
{
    private const string Dmarc = "/var/qmail/mailnames/kunde.test/dmarc";

    /// <summary>Ein Mail-Log der letzten Stunde, wie Postfix und spamd es schreiben.</summary>
    private static void Maillog()
    {
        var t = DateTime.Now.AddHours(-1).ToString("MMM d HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        string abw(string grund, string von) => $"{t} mail postfix/smtpd[7]: NOQUEUE: reject: RCPT from x[192.0.2.1]: 554 5.7.1 {grund}; from=<{von}> to=<info@kunde.test> proto=ESMTP\n";
        File.WriteAllText("/var/log/maillog",
            abw("<a@spam10.example>: Sender address rejected: Abgewiesen: Absender steht auf der Sperrliste / Rejected: sender is on the block list", "a@spam10.example")
            + abw("<b@spam10.example>: Sender address rejected: Abgewiesen: Absender steht auf der Sperrliste / Rejected: sender is on the block list", "b@spam10.example")
            + abw("<x@kunde.test>: Relay access denied", "c@fremd.example")
            + abw("<nix@kunde.test>: Recipient address rejected: User unknown in local recipient table", "d@fremd.example")
            + abw("Service unavailable; Client host [192.0.2.1] blocked using zen.spamhaus.org", "e@fremd.example")
            + $"{t} mail postfix/cleanup[8]: 4F2A: milter-reject: END-OF-MESSAGE from x[192.0.2.1]: 5.7.1 Spam; from=<f@fremd.example>\n"
            + abw("<g@fremd.example>: Helo command rejected: need fully-qualified hostname", "g@fremd.example")
            + $"{t} mail spamd[9]: spamd: result: Y 15 - BAYES_99 scantime=0.5\n{t} mail spamd[9]: spamd: result: Y 9 - X scantime=0.5\n{t} mail spamd[9]: spamd: result: . 0 - X scantime=0.5\n");
    }

    /// <summary>Ein DMARC-Postfach mit einem Aggregat-Report (3 bestanden, 1 fehlgeschlagen).</summary>
    private static void DmarcPostfach()
    {
        const string xml = "<feedback><report_metadata><org_name>google.com</org_name></report_metadata>"
            + "<record><row><count>3</count><policy_evaluated><dkim>pass</dkim><spf>fail</spf></policy_evaluated></row></record>"
            + "<record><row><count>1</count><policy_evaluated><dkim>fail</dkim><spf>fail</spf></policy_evaluated></row></record></feedback>";
        using var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest)) z.Write(Encoding.UTF8.GetBytes(xml));
        foreach (var d in new[] { "cur", "new", "tmp" }) Directory.CreateDirectory(Path.Combine(Dmarc, "Maildir", d));
        File.WriteAllText(Path.Combine(Dmarc, "Maildir", "new", "r1.test"),
            "From: noreply-dmarc@google.com\r\nSubject: Report domain: kunde.test\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"G\"\r\n\r\n"
            + "--G\r\nContent-Type: application/gzip\r\nContent-Disposition: attachment; filename=\"google.com!kunde.test!1!2.xml.gz\"\r\nContent-Transfer-Encoding: base64\r\n\r\n"
            + Convert.ToBase64String(gz.ToArray()) + "\r\n--G--\r\n");
    }

    private static int Zugestellt() => File.Exists("/var/mail/root") ? File.ReadAllText("/var/mail/root").Split("Subject: Mail-Security-Bericht").Length - 1 : 0;

    [Fact]
    public async Task BerichtErstellen_zaehlt_was_der_Server_hat()
    {
        using var p = new Profil();
        await p.MitServer();
        await p.Rufen("einstellung", new { s = "berichtDmarc", w = "dmarc@kunde.test" });
        await p.Rufen("einstellung", new { s = "berichtDomains", w = "kunde.test shop.kunde.test" });
        await p.Rufen("sperren", new { text = "bericht1.example" });
        // Eine Domain, die doppelt in der Liste des Servers steht, zählt mit ihrem ersten Eintrag.
        p.Dienst.K.Setzen("serverDomains", JsonNode.Parse("[{\"d\":\"kunde.test\",\"p\":[{\"n\":\"info\"}]},{\"d\":\"kunde.test\"}]"));
        Maillog();
        try
        {
            DmarcPostfach();
            var r = (await p.Rufen("berichtErstellen", new { senden = false }))!;
            Assert.False((bool)r["gesendet"]!);
            Assert.True(File.Exists((string)r["pfad"]!));
            Assert.Contains("Mail-Security-Bericht", (string?)r["html"]);
            var d = JsonNode.Parse(File.ReadAllText(Path.Combine(p.Ordner, "berichte", "letzter.json")))!;
            Assert.Equal(1, (int)d["schema"]!);
            Assert.Equal(3, (int)d["sa"]!["gescannt"]!);
            Assert.Equal(66.7, (double)d["sa"]!["quote"]!);
            var pf = d["postfix"]!;
            Assert.Equal(new[] { 1, 1, 1, 2, 1, 1, 7 }, new[] { "milter", "unbekannt", "relay", "blacklist", "spamhaus", "sonstige", "gesamt" }.Select(k => (int)pf[k]!));
            var bl = d["blacklist"]!;
            Assert.Equal(File.ReadAllLines("/etc/postfix/sender_access_lanvedor").Count(z => z.Trim() != ""), (int)bl["domains_gesamt"]!);
            Assert.Equal("[[\"spam10.example\",2]]", bl["top"]!.ToJsonString());
            Assert.Equal(2, bl["letzte"]!.AsArray().Count);
            Assert.Equal("[{\"domain\":\"kunde.test\",\"spf\":true,\"dkim\":true,\"dmarc\":true,\"policy\":\"p=quarantine\",\"postfaecher\":1,\"sub\":false},"
                + "{\"domain\":\"shop.kunde.test\",\"spf\":false,\"dkim\":false,\"dmarc\":false,\"policy\":\"\"}]", d["dns"]!.ToJsonString());
            Assert.Equal("{\"eingerichtet\":true,\"heute\":1,\"gesamt\":1}", d["dmarc"]!.ToJsonString());
            Assert.Equal("{\"reports\":1,\"mails\":4,\"ok\":3,\"fail\":1,\"reporter\":[\"google.com\"]}", d["dmarc_xml"]!.ToJsonString());
            Assert.Equal(new[] { "postfix", "amavis", "spamassassin", "clamav", "fail2ban" }, d["dienste"]!["dienste"]!.AsArray().Select(x => (string?)x!["key"]));
            Assert.True((bool)d["dienste"]!["dienste"]![0]!["ok"]!);
            Assert.Equal(-1, (int)d["dienste"]!["signatur_tage"]!);

            var letzter = (await p.Rufen("berichtLetzter"))!;
            Assert.Equal((string?)r["pfad"], (string?)letzter["datei"]);
            Assert.Contains("google.com", (string?)letzter["html"]);
            await p.Rufen("berichtImBrowser");
            Assert.Equal((string?)r["pfad"], p.Host.Geoeffnet.Last());
        }
        finally { Directory.Delete(Dmarc, true); }
    }

    [Fact]
    public async Task Bericht_per_Mail_senden()
    {
        using var p = new Profil();
        await p.MitServer();
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("berichtSenden"));
        Assert.Equal("Bitte zuerst einen Bericht erstellen.", e.Message);
        e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("berichtErstellen", new { senden = true }));
        Assert.Equal("Keine gültige Empfängeradresse für den Bericht eingetragen.", e.Message);

        int vorher = Zugestellt();
        await p.Rufen("einstellung", new { s = "berichtEmpfaenger", w = "root@mail.torvatra.test" });
        Assert.True((bool)(await p.Rufen("berichtErstellen", new { senden = true }))!["gesendet"]!);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), p.Dienst.K.Text("berichtZuletzt"));
        Assert.True((bool?)await p.Rufen("berichtSenden"));
        for (int i = 0; i < 50 && Zugestellt() < vorher + 2; i++) await Task.Delay(200);
        Assert.Equal(vorher + 2, Zugestellt());
    }

    [Fact]
    public async Task Ohne_Marke_oder_mit_anderem_Schema_kommt_eine_Meldung()
    {
        using var p = new Profil();
        await p.MitServer(einspielen: false);
        // Ein python3 im ersten Ordner des Suchpfads der SSH-Sitzung, das anderes antwortet als der Sammler.
        var ordner = new Server(p.Dienst.K).Lauf("echo \"${PATH%%:*}\"").Ausgabe.Trim();
        var python = Path.Combine(Directory.CreateDirectory(ordner).FullName, "python3");
        try
        {
            File.WriteAllText(python, "#!/bin/sh\ncat >/dev/null\necho 'Traceback: kaputt' >&2\n");
            File.SetUnixFileMode(python, (UnixFileMode)0b111_101_101);
            var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("berichtErstellen", new { senden = false }));
            Assert.Equal("Der Mailserver hat keinen Bericht geliefert. Traceback: kaputt", e.Message);
            File.WriteAllText(python, "#!/bin/sh\ncat >/dev/null\necho 'LANVEDOR-BERICHT {\"schema\": 2}'\n");
            e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("berichtErstellen", new { senden = false }));
            Assert.Equal("Die Antwort des Mailservers ist ungültig.", e.Message);
        }
        finally { File.Delete(python); }
        var b = await Assert.ThrowsAsync<Exception>(() => p.Rufen("berichtImBrowser"));
        Assert.Equal("Es gibt noch keinen gespeicherten Bericht.", b.Message);
    }

    [Fact]
    public void Faellig_zur_Stunde_einmal_am_Tag()
    {
        var k = new Konfig(Directory.CreateTempSubdirectory("torvatra-konfig-").FullName);
        var acht = new DateTime(2026, 12, 14, 8, 0, 0);
        k.Mehrere(new Dictionary<string, JsonNode?> { ["berichtTaeglich"] = true, ["berichtEmpfaenger"] = "a@b.example", ["berichtStunde"] = 8 });
        Assert.False(Bericht.Faellig(k, acht));                  // kein Server
        k.Mehrere(new Dictionary<string, JsonNode?> { ["host"] = "mail.example", ["authMode"] = "password", ["password"] = "x" });
        Assert.True(Bericht.Faellig(k, acht));
        Assert.False(Bericht.Faellig(k, acht.AddHours(-1)));     // vor der Stunde
        k.Setzen("berichtZuletzt", "2026-12-14");
        Assert.False(Bericht.Faellig(k, acht));                  // heute schon verschickt
        Assert.True(Bericht.Faellig(k, acht.AddDays(1)));
        k.Setzen("berichtEmpfaenger", "");
        Assert.False(Bericht.Faellig(k, acht.AddDays(1)));       // kein Empfänger
    }
}
