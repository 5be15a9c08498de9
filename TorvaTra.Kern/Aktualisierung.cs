using System.Diagnostics;
using System.Net.Http;

namespace TorvaTra.Kern;

/// <summary>Lädt die neuere Version, die der Lizenzserver anbietet, und startet ihr Setup.</summary>
public sealed class Aktualisierung
{
    private readonly Lizenz lizenz;

    public Aktualisierung(Lizenz lizenz) => this.lizenz = lizenz;

    /// <summary>
    /// Is version a newer than b? Compared part by part as numbers; a missing or unreadable part
    /// counts as 0, so "1.10" is newer than "1.9" and "1.4" equals "1.4.0".
    /// </summary>
    public static bool Neuer(string a, string b)
    {
        int[] Teile(string v) => (v ?? "").Trim().Split('.').Select(t => int.TryParse(t, out var z) ? z : 0).ToArray();
        var x = Teile(a);
        var y = Teile(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            int m = i < x.Length ? x[i] : 0, n = i < y.Length ? y[i] : 0;
            if (m != n) return m > n;
        }
        return false;
    }

    /// <summary>
    /// Downloads the offered setup into the temp folder, reporting bytes read and the total (-1
    /// when the server names none).
    /// </summary>
    public async Task<(bool gefunden, string? hinweis, string? pfad)> Holen(Action<long, long> fortschritt)
    {
        try { await lizenz.VersionHolen(); }
        catch (Exception e) { return (false, e.Message, null); }
        var z = lizenz.Zustand();
        string version = (string?)z["serverVersion"] ?? "", setup = (string?)z["setup"] ?? "";
        if (version == "" || setup == "" || !Neuer(version, Programm.Version))
            return (false, "Es gibt keine neuere Version.", null);

        var adresse = new Uri(new Uri(Lizenz.Basis + "/"), setup);
        var pfad = Path.Combine(Path.GetTempPath(), "LANVEDOR-SpamGuard-Setup-" + version + Path.GetExtension(adresse.AbsolutePath));
        try
        {
            using var antwort = await Lizenz.Netz.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead);
            if (!antwort.IsSuccessStatusCode)
                return (false, $"Das Update ließ sich nicht laden (Code {(int)antwort.StatusCode}).", null);
            long gesamt = antwort.Content.Headers.ContentLength ?? -1, gelesen = 0;
            using (var quelle = await antwort.Content.ReadAsStreamAsync())
            using (var ziel = File.Create(pfad))
            {
                var puffer = new byte[81920];
                int n;
                while ((n = await quelle.ReadAsync(puffer, 0, puffer.Length)) > 0)
                {
                    await ziel.WriteAsync(puffer, 0, n);
                    gelesen += n;
                    fortschritt(gelesen, gesamt);
                }
            }
            return (true, null, pfad);
        }
        catch (Exception e)
        {
            Hilfen.Weg(pfad);
            return (false, "Das Update ließ sich nicht laden: " + e.Message, null);
        }
    }

    /// <summary>Startet das geladene Setup; danach soll sich das Programm beenden.</summary>
    public (bool gestartet, string? hinweis) Starten(string datei)
    {
        try
        {
            // Off Windows (Mono) the downloaded setup carries no execute bit, so the shell runs it.
            Process.Start(OperatingSystem.IsWindows() ? new ProcessStartInfo(datei) { UseShellExecute = true }
                : new ProcessStartInfo("/bin/sh", "\"" + datei + "\"") { UseShellExecute = false });
            return (true, null);
        }
        catch (Exception e) { return (false, "Das Update ließ sich nicht starten: " + e.Message); }
    }
}
