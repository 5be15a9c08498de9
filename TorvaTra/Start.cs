using TorvaTra.Kern;

namespace TorvaTra;

/// <summary>Der Programmstart: ein Programm je Benutzer, ein zweiter Start holt das erste nach vorn.</summary>
internal static class Start
{
    /// <summary>Hier legt ein zweiter Start seine Aufträge ab; Hauptfenster sieht hinein.</summary>
    public static string Aufrufordner => Path.Combine(Hilfen.Lokal, "aufrufe");

    [STAThread]
    private static void Main(string[] args)
    {
        bool imTray = args.Contains("--tray");
        Directory.CreateDirectory(Hilfen.Lokal);
        // A byte-range lock on a file of the local folder: it reaches other processes under Mono
        // (where named mutexes don't) as well as on Windows, and ends with the process.
        var sperre = new FileStream(Path.Combine(Hilfen.Lokal, "laeuft.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try { sperre.Lock(0, 1); }
        catch (IOException)
        {
            // Written aside and moved in, so the watcher never reads a half-written request.
            Directory.CreateDirectory(Aufrufordner);
            string name = Guid.NewGuid().ToString("N"), neben = Path.Combine(Hilfen.Lokal, name + ".neu");
            File.WriteAllText(neben, "{\"zeigen\": true}");
            File.Move(neben, Path.Combine(Aufrufordner, name + ".json"));
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Hauptfenster(imTray));
        GC.KeepAlive(sperre);
    }
}
