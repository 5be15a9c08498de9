/*
 * Exercises every call that reaches the mail server, with this very machine as the SSH host. Each
 * test builds its own Profil and connects it through MitServer on port 47822, usually with the
 * script installed. It then calls the Dienst through Rufen. The Postfix maps, header checks and
 * logs are read straight from the local disk to see what the script changed. Those files outlive a
 * test's temporary profile, so tests use distinct domains and remove the whitelist entries they
 * add.
 */
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Die Aufrufe mit dem Mailserver: dieser Rechner über SSH (tests/host.sh).</summary>
public class ServerJobs
{
    /// <summary>
    /// The rejection text the script writes after REJECT in the sender map; the Postfix log line
    /// and the details call must carry it back.
    /// </summary>
    private const string Text = "Abgewiesen: Absender steht auf der Sperrliste / Rejected: sender is on the block list";
    /// <summary>
    /// Read anew on every access, so each assert sees the file as it is after the last call.
    /// </summary>
    private static string Map => File.ReadAllText("/etc/postfix/sender_access_lanvedor");
    private static string Kopf => File.ReadAllText("/etc/postfix/header_checks_lanvedor");
    private static string Log => File.ReadAllText("/var/log/spam-blacklist.log");
    /// <summary>
    /// Turns a JSON array answer into plain strings so lists compare with Assert.Equal.
    /// </summary>
    private static List<string?> Namen(JsonNode? a) => a!.AsArray().Select(x => (string?)x).ToList();

    [Fact]
    public async Task Verbindung_Schluessel_und_Skript()
    {
        using var p = new Profil();
        // The key is listed for root, but no script is installed yet, so the first connection test
        // runs against a bare server.
        var privat = await p.MitServer(einspielen: false);
        var zeigen = (await p.Rufen("schluesselZeigen"))!;
        Assert.StartsWith("ssh-ed25519 ", (string?)zeigen["oeffentlich"]);
        Assert.Contains((string)zeigen["oeffentlich"]!, (string?)zeigen["befehl"]);
        Assert.Equal(privat, (string?)zeigen["privat"]);
        await p.Rufen("ordnerOeffnen", new { art = "schluessel" });
        // Opening the key folder goes through the host, which records the private key's directory
        // as the last opened target.
        Assert.Equal(Path.GetDirectoryName(privat), p.Host.Geoeffnet.Last());

        await p.Rufen("verbindungTesten");
        var stand = (await p.Rufen("skriptStand"))!;
        Assert.Equal(Server.SkriptVersionHier, (string?)stand["hier"]);
        var r = (await p.Rufen("skriptEinspielen"))!;
        Assert.Equal("Server-Skript eingespielt", (string?)r["titel"]);
        // Only after installing does the test report a script and its "SKRIPT-OK" output, and the
        // state switches to server OK.
        var test = (await p.Rufen("verbindungTesten"))!;
        Assert.True((bool)test["skript"]!);
        Assert.Contains("SKRIPT-OK", (string?)test["testen"]);
        stand = (await p.Rufen("skriptStand"))!;
        // The server now reports version 1.4.2 and is not marked as outdated.
        Assert.Equal("1.4.2", (string?)stand["server"]);
        Assert.False((bool)stand["alt"]!);
        Assert.True(File.Exists("/usr/local/share/lanvedor-spamguard/en.sed"));
        Assert.True((bool)(await p.Rufen("zustand"))!["serverOk"]!);
    }

    [Fact]
    public async Task Sperren_und_Freigeben_auf_dem_Server()
    {
        using var p = new Profil();
        await p.MitServer();
        // shop.kunde.test lies under one of the server's own domains (see the protected list in
        // the next test), so only the first two inputs reach the map.
        var r = (await p.Rufen("sperren", new { text = "werbung1.example\nboese@spam1.example\nverkauf@shop.kunde.test", vermerk = "Testlauf" }))!;
        Assert.Equal("Auf dem Server eingetragen", (string?)r["titel"]);
        Assert.Contains("werbung1.example REJECT " + Text, Map);
        Assert.Contains("boese@spam1.example REJECT " + Text, Map);
        // Unter einer Domain des Servers trägt das Skript nichts ein.
        Assert.DoesNotContain("shop.kunde.test", Map);
        // The header rule matches a From line whose domain is preceded by @ or a dot and followed
        // by ">" or the line's end.
        Assert.Contains(@"/^From:.*[@.]werbung1\.example(>|$)/ REJECT", Kopf);
        Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d \| ADD: werbung1\.example \(reason: Testlauf\)", Log);

        r = (await p.Rufen("freigeben", new { liste = new[] { "werbung1.example" } }))!;
        // Releasing removes the entry from both the map and the header checks and logs REMOVE. The
        // address entry blocked alongside it stays.
        Assert.Contains("1 Eintrag/Einträge freigegeben: werbung1.example", (string?)r["zeilen"]![0]);
        Assert.DoesNotContain("werbung1.example", Map);
        Assert.DoesNotContain("werbung1", Kopf);
        Assert.Contains("| REMOVE: werbung1.example", Log);
        Assert.Contains("boese@spam1.example", Map);
    }

    [Fact]
    public async Task Blacklist_mit_Gruenden_Treffern_und_Details()
    {
        using var p = new Profil();
        await p.MitServer();
        await p.Rufen("sperren", new { text = "spam2.example", vermerk = "Grund zwei" });
        // A synthetic Postfix reject line in the mail log gives the block list exactly one hit for
        // spam2.example.
        File.AppendAllText("/var/log/maillog", "Dec 14 03:04:05 mail postfix/smtpd[9]: NOQUEUE: reject: RCPT from x[192.0.2.9]: 554 5.7.1 <a@mx.spam2.example>: Sender address rejected: " + Text + "; from=<a@mx.spam2.example> to=<info@kunde.test>\n");

        var b = (await p.Rufen("blacklist"))!;
        Assert.Contains("spam2.example", Namen(b["eingetragen"]));
        Assert.Equal("Grund zwei", (string?)b["gruende"]!["spam2.example"]);
        // The reason text ends with the note after a dash; what comes before it is not checked.
        Assert.EndsWith(" – Grund zwei", (string?)b["gruendeText"]!["spam2.example"]);
        Assert.Contains(b["treffer"]!.AsArray(), t => (string?)t!["eintrag"] == "spam2.example" && (int)t["anzahl"]! == 1);
        Assert.Equal(new[] { "kunde.test", "shop.kunde.test" }, Namen(b["geschuetzt"]));
        Assert.Contains("@spam2.example", Namen(b["eigene"]));

        // Details take the entry in its own-list form, with the leading @, and combine the local
        // note with the server's map, header, hit count, last sender and log.
        var d = (await p.Rufen("details", new { e = "@spam2.example" }))!;
        Assert.True((bool)d["domain"]!);
        Assert.True((bool)d["eigene"]!);
        Assert.Equal("Grund zwei", (string?)d["lokal"]!["vermerk"]);
        var s = d["server"]!;
        Assert.True((bool)s["sender"]!);
        Assert.Equal(Text, (string?)s["grund"]);
        Assert.True((bool)s["kopf"]!);
        Assert.Equal(1, (int)s["abgewiesen"]!);
        Assert.Equal("a@mx.spam2.example", (string?)s["letzte"]![0]!["von"]);
        Assert.Equal("ADD: spam2.example (reason: Grund zwei)", (string?)s["log"]![0]!["text"]);

        // Ist die Liste nicht lesbar, kommt ihr Fehler als Meldung, und der Zustand zeigt ihn.
        p.Dienst.K.Setzen("remoteCmd", "/usr/local/bin/gibt-es-nicht");
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("blacklist"));
        Assert.StartsWith("Der Server meldet einen Fehler (Code 127)", e.Message);
        Assert.False((bool)(await p.Rufen("zustand"))!["serverOk"]!);
    }

    [Fact]
    public async Task Whitelist_dazu_zeigen_und_weg()
    {
        using var p = new Profil();
        await p.MitServer();
        // The add call echoes all three inputs, but the stored list holds only the two valid ones,
        // with the /24 network listed first.
        var dazu = await p.Rufen("whiteDazu", new { text = "198.51.100.7, 198.51.100.0/24, 999.1.1.1" });
        Assert.Equal(new[] { "198.51.100.7", "198.51.100.0/24", "999.1.1.1" }, Namen(dazu));
        Assert.Equal(new[] { "198.51.100.0/24", "198.51.100.7" }, Namen((await p.Rufen("whitelist"))!["liste"]));
        await p.Rufen("whiteWeg", new { liste = new[] { "198.51.100.7" } });
        Assert.Equal(new[] { "198.51.100.0/24" }, Namen((await p.Rufen("whitelist"))!["liste"]));
        Assert.Contains("198.51.100.0/24 OK", File.ReadAllText("/etc/postfix/client_access_lanvedor"));
        // Removing the network as well leaves the shared client access file as it was before the
        // test.
        await p.Rufen("whiteWeg", new { liste = new[] { "198.51.100.0/24" } });
    }

    [Fact]
    public async Task Export_und_Import_beider_Listen()
    {
        using var p = new Profil();
        await p.MitServer();
        var liste = Path.Combine(p.Ordner, "import.txt");
        File.WriteAllText(liste, "# Liste\nimport1.example\nkunde@import2.example\n");
        // The host answers the file dialog with this path, and the "# Liste" comment line is
        // skipped.
        p.Host.Dateien = new[] { liste };
        var r = (await p.Rufen("import", new { was = "black" }))!;
        Assert.Equal("Auf dem Server eingetragen", (string?)r["titel"]);
        Assert.Contains("kunde@import2.example REJECT", Map);

        p.Host.Speichern = Path.Combine(p.Ordner, "black.csv");
        r = (await p.Rufen("export", new { was = "black" }))!;
        var csv = File.ReadAllLines(p.Host.Speichern);
        // The header may start with a byte-order mark, which is trimmed before comparing.
        Assert.Equal("Eintrag;Art;Liste;Eingetragen;Grund / Vermerk;Quelle", csv[0].TrimStart('\uFEFF'));
        // "@import1.example;" also contains "import1.example;", so this single row proves the
        // server entry and the own entry merge into one row marked "Server + eigene".
        Assert.Single(csv, z => z.Contains("import1.example;"));
        Assert.Contains(csv, z => z.StartsWith("@import1.example;Domain;Server + eigene;") && z.EndsWith(";Import;Import"));

        File.WriteAllText(liste, "203.0.113.9\nkeine ip\n203.0.113.0/28\n");
        r = (await p.Rufen("import", new { was = "white" }))!;
        // "keine ip" is skipped, leaving two imported entries.
        Assert.Equal("2 Einträge aus import.txt", (string?)r["zeilen"]![0]);
        p.Host.Speichern = Path.Combine(p.Ordner, "white.txt");
        r = (await p.Rufen("export", new { was = "white" }))!;
        Assert.Equal(2, (int)r["anzahl"]!);
        // The first line of the text export is skipped; the two addresses follow in sorted order.
        Assert.Equal(new[] { "203.0.113.0/28", "203.0.113.9" }, File.ReadAllLines(p.Host.Speichern).Skip(1));
        await p.Rufen("whiteWeg", new { liste = new[] { "203.0.113.9", "203.0.113.0/28" } });
    }

    [Fact]
    public async Task Domains_holen_und_ein_Postfach_abschalten()
    {
        using var p = new Profil();
        await p.MitServer(einspielen: false);
        // A duplicated domain is stored beforehand; fetching from the server yields just the two
        // server domains.
        p.Dienst.K.Setzen("serverDomains", JsonNode.Parse("[{\"d\":\"kunde.test\"},{\"d\":\"kunde.test\"}]"));
        var r = (await p.Rufen("domainsHolen"))!;
        var server = r["domains"]!["server"]!.AsArray();
        Assert.Equal(new[] { "kunde.test", "shop.kunde.test" }, server.Select(d => (string?)d!["d"]));
        // The first domain's mailboxes come back sorted, and the second domain is flagged as a
        // subdomain.
        Assert.Equal(new[] { "chef", "info" }, server[0]!["p"]!.AsArray().Select(x => (string?)x!["n"]));
        Assert.True((bool)server[1]!["sub"]!);

        // Switching off chef leaves info on. The state's mailbox count stays at 2.
        r = (await p.Rufen("domainSetzen", new { domain = "kunde.test", postfach = "chef", an = false }))!;
        var p0 = r["server"]![0]!["p"]!.AsArray();
        Assert.False((bool)p0[0]!["an"]!);
        Assert.True((bool)p0[1]!["an"]!);
        Assert.Equal(2, (int)(await p.Rufen("zustand"))!["postfaecher"]!);
    }

    [Fact]
    public async Task Eingang_abarbeiten_mit_dem_Server()
    {
        using var p = new Profil();
        await p.MitServer();
        var eml = p.Eml("server.eml", "From: Angebot <x@spam4.example>\r\n");
        await p.Rufen("eingangDazu", new { pfade = new[] { eml } });
        // Processing runs in the background and reports through a "meldung" event, which Ereignis
        // polls for up to 20 seconds.
        await p.Rufen("eingangAbarbeiten");
        var meldung = (await p.Ereignis("meldung"))!;
        Assert.Equal("Eingang abgearbeitet", (string?)meldung["titel"]);
        Assert.Contains("1 Datei(en) nach eingetragen verschoben", Namen(meldung["zeilen"]));
        // The processed file moves into the "eingetragen" folder of the profile, and its sender's
        // domain lands in the map.
        Assert.True(File.Exists(Path.Combine(p.Ordner, "eingetragen", "server.eml")));
        Assert.Contains("spam4.example REJECT", Map);
    }

    [Fact]
    public async Task Anderer_Hostschluessel_und_falsche_Schluesseldatei()
    {
        using var p = new Profil();
        var privat = await p.MitServer(einspielen: false);
        await p.Rufen("verbindungTesten");
        // The first successful connection stores the host key under "host:port".
        Assert.StartsWith("127.0.0.1:47822=ssh-ed25519 ", p.Dienst.K.Text("hostSchluessel"));

        // A differing stored key makes the next connection fail. Forgetting the key lets the
        // following test accept the server again.
        p.Dienst.K.Setzen("hostSchluessel", "127.0.0.1:47822=ssh-ed25519 SHA256:einAndererServer");
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("verbindungTesten"));
        Assert.StartsWith("Der Server meldet sich mit einem anderen Schlüssel als beim ersten Mal.", e.Message);
        await p.Rufen("hostSchluesselVergessen");
        Assert.Contains("---", (string?)(await p.Rufen("verbindungTesten"))!["testen"]);

        // Pointing the key file at the .pub file fails with its own message instead of a generic
        // sign-in error.
        await p.Rufen("verbindungSpeichern", new { host = "127.0.0.1", port = 47822, authMode = "key", keyFile = privat + ".pub" });
        e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("verbindungTesten"));
        Assert.StartsWith("Das ist der ÖFFENTLICHE Schlüssel (.pub).", e.Message);
    }
}
