namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    /// <summary>Die Minutenschleife: gehört zu diesem Dienst und endet mit <see cref="Ende"/>.</summary>
    private sealed partial class cr
    {
        private readonly Dienst un;
        private readonly CancellationToken t;

        public cr(Dienst un, CancellationToken t) { this.un = un; this.t = t; }
    }

    /// <summary>Einen Bericht verschicken, neu erstellt oder gespeichert.</summary>
    void BerichtSenden(System.Text.Json.Nodes.JsonObject daten)
        => Bericht.Senden(K, Bericht.Html(daten, "hell", K.Text("sprache", "de")));   // in der Mail: immer hell
}
