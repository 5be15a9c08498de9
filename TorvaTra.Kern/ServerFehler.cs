using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace TorvaTra.Kern;

/// <summary>Fehler im Gespräch mit dem Regelserver – mit erklärtem Grund.</summary>
public sealed class ServerFehler : Exception
{
    /// <summary>
    /// Carries a readable reason as the exception message.
    /// </summary>
    public ServerFehler(string text) : base(text) { }
}
