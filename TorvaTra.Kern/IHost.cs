/*
 * Declares what the core needs from its host: opening a target, switching autostart and reading
 * its state, file and folder dialogs, a notice, and visibility.
 */
namespace TorvaTra.Kern;

/// Was die Oberfläche vom Programm braucht.
public interface IHost
{
    void Oeffnen(string ziel);
    void Autostart(bool an);
    bool AutostartAn { get; }
    string[] DateienWaehlen(string filter, bool mehrere);
    string OrdnerWaehlen(string vorschlag);
    string DateiSpeichern(string filter, string name);
    string Exe { get; }
    void Hinweis(string titel, string text, bool ok);
    bool Sichtbar { get; }
    void Zustand();
}
