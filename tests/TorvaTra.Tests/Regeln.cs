using TorvaTra.Kern;
using Xunit;

namespace TorvaTra.Tests;

/// <summary>Die Regeln, auf denen die Aufrufe stehen.</summary>
public class Regeln
{
    [Fact]
    public void Adressen_SRS_Alias_Saeubern_Passt_IstIp()
    {
        // The SRS0 form resolves to the original sender and the forwarding domain, and the two
        // fields after SRS0 are dropped; a plain address comes back with a null forwarder.
        Assert.Equal(("verkauf@spam.example", "weiter.example"), Adressen.SrsAufloesen("SRS0=ab12=XY=spam.example=verkauf@weiter.example"));
        Assert.Equal(("a@b.example", (string?)null), Adressen.SrsAufloesen("a@b.example"));

        // With a limit of 14, a four-letter alias passes and a fifteen-letter one is reported as
        // too long, while a trailing run of digits is refused on its own grounds.
        Assert.True(Adressen.AliasGlaubhaft("info@x.example", 14).Glaubhaft);
        Assert.Equal("Alias endet auf Ziffernfolge", Adressen.AliasGlaubhaft("info123@x.example", 14).Grund);
        Assert.StartsWith("Alias zu lang", Adressen.AliasGlaubhaft("abcdefghijklmno@x.example", 14).Grund);

        // A wildcard or an @-prefixed wildcard both become one whole-domain entry, lowercased;
        // angle brackets are stripped. Comments, a label starting with a hyphen and a domain
        // without a dot give null.
        Assert.Equal("@spam.example", Adressen.Saeubern("*.Spam.example"));
        Assert.Equal("@spam.example", Adressen.Saeubern("@*.spam.example"));
        Assert.Equal("a@spam.example", Adressen.Saeubern("<A@Spam.example>"));
        Assert.Null(Adressen.Saeubern("# kommentar"));
        Assert.Null(Adressen.Saeubern("-bad-.example"));
        Assert.Null(Adressen.Saeubern("a@b"));

        var liste = new[] { "@spam.example", "chef@firma.example" };
        // A domain entry matches subdomains inside a display-name form but not a longer name that
        // merely ends in the same letters ("notspam"). An address entry matches case-insensitively
        // and only that exact address.
        Assert.Equal("@spam.example", Adressen.Passt("X <a@mail.spam.example>", liste));
        Assert.Null(Adressen.Passt("a@notspam.example", liste));
        Assert.Equal("chef@firma.example", Adressen.Passt("Chef@Firma.example", liste));
        Assert.Null(Adressen.Passt("andere@firma.example", liste));

        // A whole-domain entry for gmail.com yields null for the server, while a single address
        // under it is kept.
        Assert.Null(Adressen.FuerServer("@gmail.com"));
        Assert.Equal("name@gmail.com", Adressen.FuerServer("name@gmail.com"));

        Assert.True(Adressen.IstIp("203.0.113.5"));
        Assert.True(Adressen.IstIp("203.0.113.0/24"));
        // An octet of 256 and a prefix of /33 are both out of range.
        Assert.False(Adressen.IstIp("203.0.113.256"));
        Assert.False(Adressen.IstIp("203.0.113.0/33"));
        Assert.False(Adressen.IstIp("spam.example"));
    }

    [Fact]
    public async Task Lizenz_Probezeit_laeuft_und_erlaubt()
    {
        using var p = new Profil();
        var z = (await p.Rufen("lizenz"))!;
        // A fresh profile starts with 14 trial days and is allowed to work.
        Assert.Equal(14, (int)z["probeTage"]!);
        Assert.True((bool)z["darf"]!);
        Assert.True(p.Dienst.Lizenz.Darf());
        // Ein neuer Datenordner mit demselben Registry-Ersatz beginnt die Probezeit nicht neu.
        Assert.True(File.Exists(Lizenz.RegistryErsatz));
        Assert.True(new Lizenz(Path.Combine(p.Ordner, "neu")).Darf());
    }

    [Fact]
    public async Task Lizenz_abgelaufen_sperrt_mit_Server_nur_vorgemerkt()
    {
        // The stored first day lies 15 days back, one past the 14-day trial, so nothing is allowed
        // and zero days remain.
        using var p = new Profil(probeSeitTagen: 15);
        Assert.False(p.Dienst.Lizenz.Darf());
        Assert.Equal(0, (int)(await p.Rufen("lizenz"))!["probeTage"]!);
        // Ein Server ist eingerichtet, wird aber nicht angefasst.
        await p.Rufen("verbindungSpeichern", new { host = "127.0.0.1", port = 1, authMode = "password", password = "x" });
        // "@gmx.de" does not reach the noted list; the other two are kept for later instead of
        // going to the server.
        var r = (await p.Rufen("sperren", new { text = "spam.example\nname@gmail.com\n@gmx.de" }))!;
        Assert.Equal("Nicht gesperrt", (string?)r["titel"]);
        Assert.False((bool)r["ok"]!);
        Assert.Equal(new[] { "@spam.example", "name@gmail.com" }, p.Dienst.K.Liste("vorgemerkt"));
        // Blocking the noted entries is refused silently while the trial is over, so both entries
        // stay noted; the history still records the attempt as counted.
        Assert.Null(await p.Rufen("vorgemerktSperren"));
        Assert.Equal(2, p.Dienst.K.Liste("vorgemerkt").Count);
        Assert.Equal("gezählt", (string?)(await p.Rufen("verlauf"))!["eintraege"]![0]!["art"]);
    }

    [Fact]
    public async Task Lizenz_ohne_erreichbaren_Server_bleibt_bei_der_Probezeit()
    {
        using var p = new Profil();
        // Port 1 on loopback points the licence server at an address nothing answers. The variable
        // is process-wide, so the finally block clears it again.
        Environment.SetEnvironmentVariable("TORVATRA_LIZENZSERVER", "http://127.0.0.1:1");
        try
        {
            var e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("lizenzAktivieren", new { token = "ABCD-1234" }));
            Assert.StartsWith("Der Lizenzserver ist nicht erreichbar", e.Message);
            e = await Assert.ThrowsAsync<Exception>(() => p.Rufen("updatePruefen"));
            Assert.StartsWith("Der Update-Server ist nicht erreichbar", e.Message);
            // The failed activation leaves the state on trial with an empty token.
            var z = (await p.Rufen("lizenz"))!;
            Assert.False((bool)z["lizenz"]!);
            Assert.True((bool)z["probe"]!);
            Assert.Equal("", (string?)z["token"]);
        }
        finally { Environment.SetEnvironmentVariable("TORVATRA_LIZENZSERVER", null); }
    }

    [Fact]
    public void Aktualisierung_Neuer_vergleicht_Teil_fuer_Teil()
    {
        // Parts compare as numbers, not as text: 10 beats 9, and an extra nonzero part makes a
        // version newer. "1.4" against "1.4.0" is not newer.
        Assert.True(Aktualisierung.Neuer("1.10", "1.9"));
        Assert.True(Aktualisierung.Neuer("2", "1.9.9"));
        Assert.True(Aktualisierung.Neuer("1.4.2.1", "1.4.2"));
        Assert.False(Aktualisierung.Neuer("1.4.2", "1.4.2"));
        Assert.False(Aktualisierung.Neuer("1.4", "1.4.0"));
        Assert.False(Aktualisierung.Neuer("1.3.9", "1.4.2"));
    }
}
