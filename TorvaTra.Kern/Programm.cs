/*
 * Holds the program's fixed values as constants, which are copied into any assembly that uses them
 * when that assembly is built.
 */
namespace TorvaTra.Kern;

/// Die Kennwerte des Programms.
public static class Programm
{
    public const string Version = "1.4.2";
    public const string Name = "TorvaTra";
    public const string Produkt = "lanvedor-spamguard";
    public const string Shop = "https://vendor.example/product/spam-guard/";
    public const string Feedback = "https://vendor.example/spam-guard-feedback/";
}
