namespace TorvaTra.Kern;

public sealed partial class Dienst
{
    /// <summary>Die Minutenschleife: gehört zu diesem Dienst und endet mit <see cref="Ende"/>.</summary>
    private sealed partial class Minutenschleife
    {
        private readonly Dienst dienst;
        private readonly CancellationToken abbruch;

        public Minutenschleife(Dienst dienst, CancellationToken abbruch) { this.dienst = dienst; this.abbruch = abbruch; }
    }

    /// <summary>Einen Bericht verschicken, neu erstellt oder gespeichert.</summary>
    void BerichtSenden(System.Text.Json.Nodes.JsonObject daten)
        => Bericht.Senden(K, Bericht.Html(daten, "hell", K.Text("sprache", "de")));   // in der Mail: immer hell
}
