/*
 * Tests licence activation, checking and removal, and the update check, download and start,
 * against a licence server set through the TORVATRA_LIZENZSERVER environment variable. The
 * constructor points that variable at a local address and empties the shared server folder before
 * each test, and Dispose clears the variable again. Anbieten writes the version.json and setup
 * script the server offers. A rejected key leaves the 14 trial days, and only a version newer than
 * Programm.Version counts as an update.
 */
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Lizenz und Update gegen den Ersatz-Lizenzserver der Testhosts (tests/host.sh).</summary>
public class LizenzUndUpdate : IDisposable
{
    /// <summary>
    /// Server folder shared with the test host; TORVATRA_TEST_HOST overrides its root.
    /// </summary>
    private static readonly string Ordner = Path.Combine(Environment.GetEnvironmentVariable("TORVATRA_TEST_HOST") ?? "/tmp/torvatra-host", "lizenz");

    public LizenzUndUpdate()
    {
        Environment.SetEnvironmentVariable("TORVATRA_LIZENZSERVER", "http://127.0.0.1:47810");
        // Removes whatever an earlier test offered, so each test starts with no version on offer.
        foreach (var f in Directory.GetFiles(Ordner)) File.Delete(f);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("TORVATRA_LIZENZSERVER", null);

    /// <summary>
    /// Offers version as available, with German and English notes and a setup file named after the
    /// version whose content is setupInhalt.
    /// </summary>
    private static void Anbieten(string version, string setupInhalt = "")
    {
        File.WriteAllText(Path.Combine(Ordner, "version.json"), new JsonObject
        {
            ["version"] = version, ["hinweis"] = "Neu: alles besser", ["hinweisEn"] = "New: all better",
            ["setup"] = "LANVEDOR-SpamGuard-Setup-" + version + ".sh",
        }.ToJsonString());
        File.WriteAllText(Path.Combine(Ordner, "LANVEDOR-SpamGuard-Setup-" + version + ".sh"), setupInhalt);
    }

    [Fact]
    public async Task LizenzAktivieren_wird_abgelehnt_und_die_Probezeit_gilt()
    {
        using var p = new Profil();
        // The key is refused with this message. The state afterward shows no licence, 14 trial
        // days and no token, while Darf still allows use during the trial.
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("lizenzAktivieren", new { token = "TT-1234-5678" }));
        Assert.Equal("Dieser Lizenzschlüssel ist nicht gültig oder nicht für dieses Produkt.", e.Message);
        var z = (await p.Rufen("lizenz"))!;
        Assert.False((bool)z["lizenz"]!);
        Assert.Equal(14, (int)z["probeTage"]!);
        Assert.Equal("", (string?)z["token"]);
        Assert.True(p.Dienst.Lizenz.Darf());
    }

    [Fact]
    public async Task LizenzPruefen_und_Entfernen_lassen_nur_die_Probezeit()
    {
        using var p = new Profil();
        // Eine früher angenommene Lizenz, die der Server jetzt ablehnt: nach der Prüfung zählt sie nicht mehr.
        File.WriteAllText(Path.Combine(p.Ordner, "lizenz.json"), "{\"token\":\"ALT-0001\",\"gueltig\":true}");
        Assert.True((bool)(await p.Rufen("lizenz"))!["lizenz"]!);
        var z = (await p.Rufen("lizenzPruefen"))!;
        Assert.False((bool)z["lizenz"]!);
        Assert.True((bool)z["probe"]!);
        Assert.StartsWith("Dieser Lizenzschlüssel", (string?)z["hinweis"]);
        // The token is shown shortened to its last four characters after an ellipsis: ALT-0001
        // becomes …0001.
        Assert.Equal("…0001", (string?)z["token"]);
        // Removing the licence clears the token, while the trial still allows use.
        z = (await p.Rufen("lizenzEntfernen"))!;
        Assert.Equal("", (string?)z["token"]);
        Assert.True((bool)z["darf"]!);
    }

    [Fact]
    public async Task VorgemerktSperren_waehrend_der_Probezeit()
    {
        using var p = new Profil();
        // Two entries are queued under vorgemerkt. vorgemerktSperren moves them into the list,
        // empties the queue and raises a lizenz event still showing 14 trial days.
        p.Dienst.K.Liste("vorgemerkt", new[] { "@spam.example", "x@werbung.example" });
        var r = (await p.Rufen("vorgemerktSperren"))!;
        Assert.Equal("Gesperrt", (string?)r["titel"]);
        Assert.Equal(new[] { "@spam.example", "x@werbung.example" }, p.Liste());
        Assert.Empty(p.Dienst.K.Liste("vorgemerkt"));
        Assert.Equal(14, (int)(await p.Ereignis("lizenz"))!["probeTage"]!);
    }

    [Fact]
    public async Task UpdatePruefen_findet_nur_eine_neuere_Version()
    {
        using var p = new Profil();
        Anbieten("9.1.0");
        var r = (await p.Rufen("updatePruefen"))!;
        Assert.True((bool)r["eintrag"]!);
        Assert.Equal("9.1.0", (string?)r["version"]);
        Assert.Equal("New: all better", (string?)r["hinweisEn"]);
        // Offering the running version itself is not an update, and updateHolen refuses with no
        // newer version.
        Anbieten(Programm.Version);
        Assert.False((bool)(await p.Rufen("updatePruefen"))!["eintrag"]!);
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("updateHolen"));
        Assert.Equal("Es gibt keine neuere Version.", e.Message);
    }

    [Fact]
    public async Task UpdateHolen_und_Starten_beendet_das_Programm()
    {
        using var p = new Profil();
        var marke = Path.Combine(p.Ordner, "setup-lief");
        // The setup script writes a marker file when run. The long comment line pads it to over
        // 200,000 bytes.
        Anbieten("9.2.0", "echo gestartet > '" + marke + "'\n# " + new string('x', 200_000) + "\n");
        // Starting before any download fails with its own message.
        var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("updateStarten"));
        Assert.Equal("Es wurde noch kein Update geladen.", e.Message);

        Assert.True((bool?)await p.Rufen("updateHolen"));
        var stand = (await p.Ereignis("updateFortschritt"))!;
        Assert.True((long)stand["aktuell"]! > 0);
        // The download lands in the system temp folder under the offered name, exactly as long as
        // the offered file.
        var datei = Path.Combine(Path.GetTempPath(), "LANVEDOR-SpamGuard-Setup-9.2.0.sh");
        Assert.Equal(new FileInfo(Path.Combine(Ordner, "LANVEDOR-SpamGuard-Setup-9.2.0.sh")).Length, new FileInfo(datei).Length);

        // Starting runs the script and sends beenden. The marker is then polled up to 50 times at
        // 100 ms, about five seconds.
        Assert.True((bool?)await p.Rufen("updateStarten"));
        await p.Ereignis("beenden");
        for (int i = 0; i < 50 && !File.Exists(marke); i++) await Task.Delay(100);
        Assert.Equal("gestartet", File.ReadAllText(marke).Trim());
        // The downloaded script lies in the shared temp folder, so the test deletes it itself.
        File.Delete(datei);
    }
}
