/*
 * Tests the sync between the local blocklist and the Mail Guard on a test server, and the
 * hand-over folder read by the minute loop. The Mail Guard's side is a JSON state file: Nextcloud
 * rewrites it with a user, an app switch and a list while keeping the stored passwords, and
 * NextcloudListe reads the list back sorted. Anmelden logs in through the login flow the host
 * opens; after that the sync, test, disconnect and cancel jobs can be called. Background results
 * are observed through host notices polled by Hinweis.
 */
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Der Abgleich mit dem Mail Guard (stubs/mailguard.py der Testhosts) und die Übergabe von LANVEDOR Mail.</summary>
public class MailGuard
{
    /// <summary>
    /// State file of the Mail Guard test server; tests rewrite and read it directly.
    /// </summary>
    private static readonly string Zustand = Path.Combine(Profil.Testhost, "mailguard", "zustand.json");
    private const string Url = "http://127.0.0.1:47850";

    /// <summary>
    /// Replaces the whole state. app says whether the app counts as installed, and each entry with
    /// @ is stored as an address, any other as a domain. The passwords array is deep-cloned because
    /// a JsonNode that already has a parent in the old state cannot be added to a new object.
    /// </summary>
    private static void Nextcloud(bool app, params string[] eintraege)
    {
        var alt = JsonNode.Parse(File.ReadAllText(Zustand))!;
        File.WriteAllText(Zustand, new JsonObject
        {
            ["benutzer"] = "tester", ["app"] = app, ["passwoerter"] = alt["passwoerter"]!.DeepClone(),
            ["sperrliste"] = new JsonArray(eintraege.Select(e => (JsonNode)new JsonObject
                { ["eintrag"] = e, ["art"] = e.Contains('@') ? "adresse" : "domain", ["quelle"] = "hand" }).ToArray()),
        }.ToJsonString());
    }

    /// <summary>
    /// Sorted, so comparisons do not depend on the order the server stores entries in.
    /// </summary>
    private static List<string> NextcloudListe()
        => JsonNode.Parse(File.ReadAllText(Zustand))!["sperrliste"]!.AsArray().Select(x => (string)x!["eintrag"]!).OrderBy(x => x).ToList();

    /// <summary>
    /// Logs in and expects the server's user tester back; the tests that need a connection call it
    /// first.
    /// </summary>
    private static async Task Anmelden(Profil p)
    {
        var r = (await p.Rufen("ncAnmelden", new { url = Url }))!;
        Assert.Equal("tester", (string?)r["benutzer"]);
    }

    [Fact]
    public async Task NcAnmelden_merkt_Adresse_Benutzer_und_App_Passwort()
    {
        using var p = new Profil();
        Nextcloud(true);
        await Anmelden(p);
        // The host was asked to open exactly one page, the server's login flow URL.
        Assert.StartsWith(Url + "/login/v2/flow/", p.Host.Geoeffnet.Single());
        Assert.Equal(Url, p.Dienst.K.Text("ncUrl"));
        Assert.Equal("tester", p.Dienst.K.Text("ncUser"));
        // ncPass is kept in the form Geheim.Ablegen produces; Geheim.Lesen turns it back into one
        // of the server's app passwords.
        Assert.Contains(Geheim.Lesen(p.Dienst.K.Text("ncPass")), JsonNode.Parse(File.ReadAllText(Zustand))!["passwoerter"]!.AsArray().Select(x => (string?)x));
        // Before any sync, zustand reports mg as neu.
        Assert.Equal("neu", (string?)(await p.Rufen("zustand"))!["mg"]);
    }

    [Fact]
    public async Task NcTesten_und_Abgleichen_in_beide_Richtungen()
    {
        using var p = new Profil();
        // Two entries on the server side and one local block, so the first sync has something to
        // carry each way.
        Nextcloud(true, "nc1.example", "x@nc1b.example");
        await p.Rufen("sperren", new { text = "hier1.example" });
        await Anmelden(p);
        var t = (await p.Rufen("ncTesten"))!;
        Assert.Equal("1.2.0", (string?)t["version"]);
        // ncTesten returns the server's version and entry count, 2 here.
        Assert.Equal(2, (int)t["anzahl"]!);

        // Erster Abgleich: beide Seiten bekommen, was ihnen fehlt.
        var r = (await p.Rufen("ncAbgleichen"))!;
        Assert.Contains("Mail Guard hat 2 hinzugefügt: nc1.example, x@nc1b.example", r["meldung"]!.AsArray().Select(x => (string?)x));
        // Local domain entries carry a leading @ and the server's domain entries do not; addresses
        // look the same on both sides.
        Assert.Equal(new[] { "@hier1.example", "@nc1.example", "x@nc1b.example" }, p.Liste());
        Assert.Equal(new[] { "hier1.example", "nc1.example", "x@nc1b.example" }, NextcloudListe());

        // Später: eine Löschung in der Nextcloud kommt hier an, ein neuer Eintrag von hier geht hin (beim Sperren).
        Nextcloud(true, "hier1.example", "x@nc1b.example");
        r = (await p.Rufen("ncAbgleichen"))!;
        // nc1.example is gone from the server since the last sync, so it is removed locally rather
        // than sent back.
        Assert.Contains("Mail Guard hat 1 entfernt: nc1.example", r["meldung"]!.AsArray().Select(x => (string?)x));
        Assert.Equal(new[] { "@hier1.example", "x@nc1b.example" }, p.Liste());
        await p.Rufen("sperren", new { text = "hier2.example" });
        Assert.Equal(new[] { "hier1.example", "hier2.example", "x@nc1b.example" }, NextcloudListe());
        var z = (await p.Rufen("zustand"))!;
        Assert.Equal("ok", (string?)z["mg"]);
        // After the syncs, mg is ok and mgAnzahl counts the three entries on the server.
        Assert.Equal(3, (int)z["mgAnzahl"]!);
    }

    [Fact]
    public async Task NcTrennen_vergisst_die_Nextcloud()
    {
        using var p = new Profil();
        Nextcloud(true);
        await Anmelden(p);
        await p.Rufen("ncAbgleichen");
        // ncTrennen drops the stored password and the sync state, so the next ncTesten fails with
        // no server entered.
        Assert.True((bool?)await p.Rufen("ncTrennen"));
        Assert.Equal("aus", (string?)(await p.Rufen("zustand"))!["mg"]);
        Assert.False(p.Dienst.K.Hat("ncPass") || p.Dienst.K.Hat("abgleichStand"));
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("ncTesten"));
        Assert.Equal("Es ist keine Nextcloud eingetragen.", e.Message);
    }

    [Fact]
    public async Task Falsches_App_Passwort_und_fehlende_App()
    {
        using var p = new Profil();
        Nextcloud(true);
        await Anmelden(p);
        // Overwrites the stored password with a wrong one in the same Geheim form, so the server
        // refuses the login.
        p.Dienst.K.Setzen("ncPass", Geheim.Ablegen("falsch"));
        // A refused login does not throw: ncAbgleichen returns the message, and zustand turns mg
        // to fehler with the reason in mgFehler.
        var r = (await p.Rufen("ncAbgleichen"))!;
        Assert.Equal("Mail Guard nicht erreichbar: Die Nextcloud lehnt die Anmeldung ab. Ist das App-Passwort noch gültig?", (string?)r["meldung"]![0]);
        var z = (await p.Rufen("zustand"))!;
        Assert.Equal("fehler", (string?)z["mg"]);
        Assert.StartsWith("Die Nextcloud lehnt", (string?)z["mgFehler"]);

        // Logs in again for a valid password, then switches the app off, so ncTesten now throws
        // the missing-app message.
        await Anmelden(p);
        Nextcloud(false);
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("ncTesten"));
        Assert.Equal("Auf dieser Nextcloud ist der LANVEDOR Mail Guard nicht installiert oder nicht eingeschaltet.", e.Message);
    }

    [Fact]
    public async Task NcAbbrechen_beendet_eine_wartende_Anmeldung()
    {
        using var p = new Profil();
        // With Browser set to false, the login stays open until it is cancelled.
        p.Host.Browser = false;
        // Started without await; the log event shows the call is under way before it is cancelled.
        var anmeldung = p.Rufen("ncAnmelden", new { url = Url });
        await p.Ereignis("log");
        Assert.True((bool?)await p.Rufen("ncAbbrechen"));
        // The pending call ends with an error, and no ncUrl is stored.
        var e = await Assert.ThrowsAsync<Exception>(() => anmeldung);
        Assert.Equal("Die Anmeldung im Browser wurde nicht abgeschlossen.", e.Message);
        Assert.False(p.Dienst.K.Hat("ncUrl"));
    }

    [Fact]
    public async Task Uebergabe_von_LANVEDOR_Mail()
    {
        using var p = new Profil();
        await p.Rufen("verbindungSpeichern", new { ownDomains = "eigene.example" });
        // VonLanvedorMail is the hand-over folder. a.json adds names, while b.json only has an
        // empty weg list.
        var ordner = Directory.CreateDirectory(p.Dienst.VonLanvedorMail).FullName;
        // The names include the own domain, a subdomain of it, a large provider's bare domain and
        // an address there. Expected: the two foreign entries are blocked (the domain with @, the
        // address lower-cased), as is the provider address. The own domain and the provider's bare
        // domain are not blocked.
        File.WriteAllText(Path.Combine(ordner, "a.json"), "{\"dazu\": [\"lm1.example\", \"Chef@LM2.example\", \"mail.eigene.example\", \"eigene.example\", \"gmail.com\", \"x@gmail.com\"]}");
        File.WriteAllText(Path.Combine(ordner, "b.json"), "{\"weg\": []}");
        // Die Minutenschleife liest den Ordner gleich beim Start.
        p.Dienst.TaktStarten();
        // Waits for the notice that the hand-over was taken in.
        await Hinweis(p, "Aus LANVEDOR Mail übernommen");
        // Entries containing eigene are left out of this comparison; @eigene.example is checked
        // separately.
        Assert.Equal(new[] { "@lm1.example", "chef@lm2.example", "x@gmail.com" }, p.Liste().Where(e => !e.Contains("eigene")));
        Assert.DoesNotContain("@eigene.example", p.Liste());
        Assert.DoesNotContain("@gmail.com", p.Liste());
        // a.json ends up in erledigt and b.json in fehler, both matched by a pattern that allows a
        // prefix before the name. No file remains in the folder itself.
        Assert.Single(Directory.GetFiles(Path.Combine(ordner, "erledigt"), "*a.json"));
        Assert.Single(Directory.GetFiles(Path.Combine(ordner, "fehler"), "*b.json"));
        Assert.Empty(Directory.GetFiles(ordner));
    }

    [Fact]
    public async Task Abgleich_im_Hintergrund_meldet_Aenderungen()
    {
        using var p = new Profil();
        Nextcloud(true, "hintergrund.example");
        await Anmelden(p);
        // Starting the clock runs a sync against the server's one entry, reported as a notice.
        p.Dienst.TaktStarten();
        var (_, text, _) = await Hinweis(p, "Abgleich mit dem Mail Guard");
        Assert.Equal("Mail Guard hat 1 hinzugefügt: hintergrund.example", text);
        Assert.Equal(new[] { "@hintergrund.example" }, p.Liste());
    }

    /// <summary>
    /// Polls the host notices up to 100 times at 100 ms, about ten seconds, and returns the first
    /// with the given title. The list is locked while searched because notices from the started
    /// clock may arrive meanwhile. The not-null title pattern tells a found tuple from the default
    /// tuple FirstOrDefault returns when nothing matches.
    /// </summary>
    private static async Task<(string Titel, string Text, bool Ok)> Hinweis(Profil p, string titel)
    {
        for (int i = 0; i < 100; i++)
        {
            lock (p.Host.Hinweise)
                if (p.Host.Hinweise.FirstOrDefault(h => h.Titel == titel) is { Titel: not null } h) return h;
            await Task.Delay(100);
        }
        throw new TimeoutException("Kein Hinweis " + titel);
    }
}
