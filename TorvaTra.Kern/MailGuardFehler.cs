namespace TorvaTra.Kern;

/// <summary>Fehler im Gespräch mit dem Mail Guard der Nextcloud – mit erklärtem Grund.</summary>
public sealed class MailGuardFehler : Exception
{
    public MailGuardFehler(string text) : base(text) { }
}
