using System.Text.Json;
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Xunit;

// Hilfen.Daten und Lizenz.RegistryErsatz gelten für den ganzen Prozess: ein Test nach dem anderen.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaTra.Tests;

/// <summary>Test host: records notices and opened targets, answers the file dialogs.</summary>
sealed class TestHost : IHost
{
    public readonly List<(string Titel, string Text, bool Ok)> Hinweise = new();
    public readonly List<string> Geoeffnet = new();
    public string[]? Dateien;
    public string? Ordner, Speichern;

    /// <summary>Opens loopback web addresses like a browser does (the Nextcloud sign-in).</summary>
    public bool Browser = true;
    private static readonly HttpClient Netz = new();

    public void Oeffnen(string ziel)
    {
        Geoeffnet.Add(ziel);
        if (Browser && ziel.StartsWith("http://127.0.0.1:")) _ = Netz.GetAsync(ziel);
    }
    public void Autostart(bool an) => AutostartAn = an;
    public bool AutostartAn { get; private set; }
    public string[] DateienWaehlen(string filter, bool mehrere) => Dateien!;
    public string OrdnerWaehlen(string vorschlag) => Ordner!;
    public string DateiSpeichern(string filter, string name) => Speichern!;
    public string Exe => "";
    public void Hinweis(string titel, string text, bool ok) { lock (Hinweise) Hinweise.Add((titel, text, ok)); }
    public bool Sichtbar => true;
    public void Zustand() { }
}

/// <summary>
/// A fresh TORVATRA_DATEN profile with its own registry stand-in, as the window sets it, and the
/// Dienst on it. <paramref name="probeSeitTagen"/> moves the stored first trial day back.
/// </summary>
sealed class Profil : IDisposable
{
    public string Ordner { get; }
    public TestHost Host { get; } = new();
    public Dienst Dienst { get; }
    private readonly List<JsonNode> ereignisse = new();

    public Profil(int probeSeitTagen = 0)
    {
        Ordner = Directory.CreateTempSubdirectory("torvatra-test-").FullName;
        Environment.SetEnvironmentVariable("TORVATRA_DATEN", Ordner);
        Lizenz.RegistryErsatz = Path.Combine(Ordner, "lizenz-testprofil.json");
        if (probeSeitTagen > 0)
            File.WriteAllText(Lizenz.RegistryErsatz, new JsonObject { ["ersterTag"] = DateTime.Today.AddDays(-probeSeitTagen).ToString("yyyy-MM-dd") }.ToJsonString());
        Dienst = new Dienst(Host);
        Dienst.Ereignis += e => { lock (ereignisse) ereignisse.Add(JsonNode.Parse(e)!); };
    }

    /// <summary>Ein Aufruf wie von der Seite; ein Fehler kommt als Ausnahme mit seinem Text.</summary>
    public async Task<JsonNode?> Rufen(string m, object? p = null)
    {
        var antwort = JsonNode.Parse(await Dienst.Aufruf(JsonSerializer.Serialize(new { id = 7, m, p })))!;
        Assert.Equal(7, (int)antwort["id"]!);
        if ((bool?)antwort["ok"] != true) throw new Exception((string?)antwort["e"]);
        return antwort["r"];
    }

    /// <summary>Waits up to 20 seconds for an event of that name and returns its data.</summary>
    public async Task<JsonNode?> Ereignis(string name)
    {
        for (int i = 0; i < 200; i++)
        {
            lock (ereignisse)
                if (ereignisse.FirstOrDefault(x => (string?)x["e"] == name) is { } e) return e["d"];
            await Task.Delay(100);
        }
        throw new TimeoutException("Kein Ereignis " + name);
    }

    public string Eml(string name, string kopf)
    {
        var pfad = Path.Combine(Ordner, name);
        File.WriteAllText(pfad, kopf + "Subject: Test\r\nMessage-ID: <" + name + "@test>\r\n\r\nInhalt\r\n");
        return pfad;
    }

    public List<string> Liste() => Dienst.EigeneListe();

    /// <summary>The test hosts' folder (tests/host.sh).</summary>
    public static readonly string Testhost = Environment.GetEnvironmentVariable("TORVATRA_TEST_HOST") ?? "/tmp/torvatra-host";

    /// <summary>
    /// Connects the profile with the test host as its user does: a new key, its public part
    /// listed for root there, the connection saved and, unless told otherwise, the script installed.
    /// </summary>
    public async Task<string> MitServer(bool einspielen = true)
    {
        var k = (await Rufen("schluesselErzeugen"))!;
        File.AppendAllText(Path.Combine(Testhost, "ssh", "authorized_keys"), (string)k["oeffentlich"]! + "\n");
        await Rufen("verbindungSpeichern", new { host = "127.0.0.1", port = 47822, user = "root", authMode = "key", keyFile = (string)k["privat"]! });
        if (einspielen) await Rufen("skriptEinspielen");
        return (string)k["privat"]!;
    }

    public void Dispose()
    {
        Dienst.Ende();
        Lizenz.RegistryErsatz = null;
        Environment.SetEnvironmentVariable("TORVATRA_DATEN", null);
        try { Directory.Delete(Ordner, true); } catch { }
    }
}
