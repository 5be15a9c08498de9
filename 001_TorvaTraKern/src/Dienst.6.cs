namespace TorvaTra.Kern;

public sealed partial class Dienst
{
}
