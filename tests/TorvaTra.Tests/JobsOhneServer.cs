/*
 * Drives the page's job calls through a Profil helper without a mail server. Each test opens a
 * disposable Profil and sends named calls with anonymous argument objects through Rufen. It then
 * checks the returned JSON nodes, the blocklist read back through Liste, the notices and opened
 * paths recorded on Host, and the files in the profile folder. Several tests first store
 * ownDomains with verbindungSpeichern, because blocking, checking and reading senders treat
 * own-domain addresses differently. Jobs that finish later report through events awaited with
 * Ereignis instead of the call's return value.
 */
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Die Aufrufe der Seite, die ohne Mailserver auskommen.</summary>
public class JobsOhneServer
{
    [Fact]
    public async Task Sperren_und_Freigeben_nur_in_der_eigenen_Liste()
    {
        using var p = new Profil();
        await p.Rufen("verbindungSpeichern", new { ownDomains = "eigene.example" });
        // Three candidates in one text, split by a newline and a semicolon: a bare domain, an
        // own-domain address and a large-provider address.
        var r = await p.Rufen("sperren", new { text = "werbung.example\ninfo@eigene.example; name@gmail.com", vermerk = "Test" });
        Assert.Equal("Gesperrt", (string?)r!["titel"]);
        Assert.True((bool?)r["ok"]);
        // Only two of the three candidates reach the list, so the first result line counts 2.
        Assert.Contains("2 Eintrag/Einträge gesperrt", (string?)r["zeilen"]![0]);
        // Die Adresse beim großen Anbieter bleibt eine Adresse, die eigene Domain bleibt draußen.
        Assert.Equal(new[] { "@werbung.example", "name@gmail.com" }, p.Liste());

        // Unblocking takes the same text form: the domain without @ removes the @werbung.example
        // entry and leaves only the address.
        r = await p.Rufen("freigeben", new { text = "werbung.example" });
        Assert.Equal("Freigegeben", (string?)r!["titel"]);
        Assert.Equal(new[] { "name@gmail.com" }, p.Liste());
        // The liste argument is an alternative to text. A name that was never blocked raises no
        // error, only a first result line saying nothing was unblocked.
        r = await p.Rufen("freigeben", new { liste = new[] { "nie@gesperrt.example" } });
        Assert.Equal("Keiner dieser Einträge war gesperrt.", (string?)r!["zeilen"]![0]);
    }

    [Fact]
    public async Task Sperren_aus_der_Zwischenablage_meldet_dem_Host()
    {
        using var p = new Profil();
        await p.Rufen("verbindungSpeichern", new { ownDomains = "eigene.example" });
        await p.Dienst.Zwischenablage("Von: Werbung <Angebot@Spam.example>", false);
        var (titel, text, ok) = Assert.Single(p.Host.Hinweise);
        Assert.Equal("Gesperrt", titel);
        Assert.Contains("Aus der Zwischenablage: angebot@spam.example", text);
        Assert.True(ok);
        Assert.Equal(new[] { "@spam.example" }, p.Liste());

        // An own-domain address and a text without any address each add one more notice, in that
        // order, and leave the list at its one entry.
        await p.Dienst.Zwischenablage("chef@eigene.example", false);
        Assert.Equal("Eigene Domain", p.Host.Hinweise[1].Titel);
        await p.Dienst.Zwischenablage("nichts hier", false);
        Assert.Equal("Nichts gefunden", p.Host.Hinweise[2].Titel);
        Assert.Equal(new[] { "@spam.example" }, p.Liste());
    }

    [Fact]
    public async Task EintraegePruefen_trennt_eigene_Domains_ab()
    {
        using var p = new Profil();
        await p.Rufen("verbindungSpeichern", new { ownDomains = "eigene.example" });
        var r = await p.Rufen("eintraegePruefen", new { text = "# Kommentar\n*.spam.example, Max <max@shop.eigene.example>\nb@spam.example" });
        Assert.Equal(new[] { "@spam.example", "b@spam.example" }, r!["liste"]!.AsArray().Select(x => (string?)x));
        Assert.Equal("max@shop.eigene.example", (string?)r["uebersprungen"]![0]);
        // eintraegePruefen only reports; nothing is added to the blocklist.
        Assert.Empty(p.Liste());
    }

    [Fact]
    public async Task Eingang_abarbeiten_verschiebt_und_traegt_ein()
    {
        using var p = new Profil();
        // Only the first mail has a From line; the second has headers but no sender.
        var gut = p.Eml("gut.eml", "From: Werbung <angebot@spam.example>\r\n");
        var schlecht = p.Eml("leer.eml", "To: niemand\r\n");
        // Three paths are offered, but the one to a missing file is not added, so eingangDazu
        // answers 2. The header-less file is kept but marked ok false.
        Assert.Equal(2, (int)(await p.Rufen("eingangDazu", new { pfade = new[] { gut, schlecht, p.Ordner + "/fehlt.eml" } }))!);
        var eingang = (await p.Rufen("eingang"))!.AsArray();
        Assert.Equal(new[] { true, false }, eingang.Select(x => (bool)x!["ok"]!));

        // The result arrives as a meldung event, so the test waits for it before checking where
        // the files went.
        await p.Rufen("eingangAbarbeiten");
        var meldung = await p.Ereignis("meldung");
        Assert.Equal("Eingang abgearbeitet", (string?)meldung!["titel"]);
        // The usable mail is moved to eingetragen, the unusable one to fehler, and the inbox list
        // is empty afterward.
        Assert.True(File.Exists(Path.Combine(p.Ordner, "eingetragen", "gut.eml")));
        Assert.True(File.Exists(Path.Combine(p.Ordner, "fehler", "leer.eml")));
        Assert.Empty((await p.Rufen("eingang"))!.AsArray());
        Assert.Equal(new[] { "@spam.example" }, p.Liste());

        // Der Lauf steht im Verlauf, mit seinem Monat.
        var verlauf = (await p.Rufen("verlauf"))!;
        // The run's entry counts two mails handled and one domain blocked.
        Assert.Equal(2, (int)verlauf["eintraege"]![0]!["mails"]!);
        Assert.Equal(1, (int)verlauf["eintraege"]![0]!["domains"]!);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM"), (string?)verlauf["monate"]![0]!["monat"]);
        // Ist die Datei gerade halb geschrieben, überschreibt der nächste Lauf sie nicht.
        var datei = Path.Combine(p.Ordner, "verlauf.json");
        // Keeps only the first 20 characters of verlauf.json to imitate a half-written file.
        var halb = File.ReadAllText(datei)[..20];
        File.WriteAllText(datei, halb);
        p.Dienst.Verlauf.Dazu(new JsonObject { ["art"] = "hand" });
        Assert.Equal(halb, File.ReadAllText(datei));
    }

    [Fact]
    public async Task EmlLesen_nennt_Absender_und_Domain()
    {
        using var p = new Profil();
        await p.Rufen("verbindungSpeichern", new { ownDomains = "eigene.example" });
        var weiter = p.Eml("srs.eml", "From: SRS0=ab12=XY=spam.example=verkauf@weiterleiter.example\r\n");
        var eigen = p.Eml("eigen.eml", "From: a1b2c3d4e5f6g7h8i9@eigene.example\r\n");
        // Nur eigene Kopfzeilen: die weitergeleitete Adresse im Kopftext zählt mit ihrer echten Domain.
        var kopf = p.Eml("kopf.eml", "From: info@eigene.example\r\nReceived: from mx (envelope-from <SRS0=ab12=XY=spam.example=verkauf@weiterleiter.example>)\r\n");
        // emlLesen answers with one object per path, in the order given.
        var r = (await p.Rufen("emlLesen", new { pfade = new[] { weiter, eigen, kopf } }))!.AsArray();
        Assert.Equal("verkauf@spam.example", (string?)r[0]!["absender"]);
        Assert.Equal("@spam.example", (string?)r[0]!["domain"]);
        Assert.Contains("weitergeleitet über weiterleiter.example", (string?)r[0]!["grund"]);
        // Eine gefälschte eigene Adresse wird gezeigt, aber nie zum Sperren angeboten.
        Assert.Equal("", (string?)r[1]!["domain"]);
        Assert.Equal("verkauf@spam.example", (string?)r[2]!["absender"]);
    }

    [Fact]
    public async Task Einstellung_nur_fuer_freie_Namen()
    {
        using var p = new Profil();
        // einstellung takes a setting name s and a value w, and answers true for a name it
        // accepts.
        Assert.True((bool?)await p.Rufen("einstellung", new { s = "sprache", w = "en" }));
        Assert.Equal("en", p.Dienst.K.Text("sprache"));
        // An unknown name throws with the name in the message and stores nothing under it.
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("einstellung", new { s = "host", w = "evil.example" }));
        Assert.Equal("Diese Einstellung gibt es nicht: host", e.Message);
        Assert.Equal("", p.Dienst.K.Text("host"));
        // Die Sprache gilt sofort für die Antworten.
        var r = await p.Rufen("freigeben", new { text = "x.example" });
        Assert.Equal("Unblocked", (string?)r!["titel"]);
    }

    [Fact]
    public async Task ServerDateien_legt_die_Dateien_fuer_den_Server_ab()
    {
        using var p = new Profil();
        // serverDateien answers with the folder it filled, the server subfolder of the profile,
        // and opens exactly that folder on the host.
        var ordner = (string?)await p.Rufen("serverDateien");
        Assert.Equal(Path.Combine(p.Ordner, "server"), ordner);
        Assert.Contains("SKRIPT_VERSION=\"1.4.2\"", File.ReadAllText(Path.Combine(ordner!, "spam-blacklist")));
        Assert.True(File.Exists(Path.Combine(ordner!, "spam-blacklist.en.sed")));
        Assert.Equal(ordner, Assert.Single(p.Host.Geoeffnet));
    }
}
