using MimeKit;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaTra.Kern;

/// <summary>
/// Herauslösen der Absender-Domain aus der rohen Eingabe (SRS, eigene
/// Domains), Ordner-Lesen und -Verschieben. Keine UI.
/// </summary>
public static class Adressen
{
    private static readonly Regex AdrRe = new(
        @"[A-Za-z0-9._%+-]+@([A-Za-z0-9.-]+\.[A-Za-z]{2,})", RegexOptions.Compiled);

    private static readonly Regex SrsRe = new(
        @"^SRS[01]=[^=]+=[^=]+=(?<domain>[^=]+)=(?<local>.+)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex BareAtRe = new(
        @"(?<![A-Za-z0-9._%+-])@([A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,})",
        RegexOptions.Compiled);
    private static readonly Regex BareDomainRe = new(
        @"^[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}$", RegexOptions.Compiled);
    private static readonly Regex SrsInText = new(
        @"SRS[01]=[^\s<>,;]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // An SRS address as a whole, else a plain address: AdrRe alone stops at the '=' and would
    // take the forwarder's part.
    private static readonly Regex SrsOderAdrRe = new(
        SrsInText + "|" + AdrRe, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Anbieter, bei denen eine DOMAIN-Sperre den GANZEN Anbieter träfe.
    /// </summary>
    public static readonly HashSet<string> GrosseAnbieter = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail.com", "googlemail.com",
        "gmx.de", "gmx.net", "gmx.at", "gmx.ch", "gmx.com",
        "web.de", "t-online.de", "magenta.de", "freenet.de", "arcor.de",
        "vodafone.de",
        "outlook.com", "outlook.de", "hotmail.com", "hotmail.de",
        "live.com", "live.de", "msn.com",
        "yahoo.com", "yahoo.de", "ymail.com",
        "icloud.com", "me.com", "mac.com",
        "aol.com", "aol.de",
        "posteo.de", "mailbox.org",
        "protonmail.com", "proton.me", "pm.me", "tutanota.com", "tuta.io",
        "mail.de", "online.de", "email.de", "gmx.org",
        "yandex.com", "yandex.ru", "mail.ru", "zoho.com", "fastmail.com",
        "ionos.de", "1und1.de", "kabelmail.de", "ewe.net", "osnanet.de",
    };

    /// <summary>
    /// Eine SRS-Adresse in die ursprüngliche Adresse auflösen. Zweiter Wert:
    /// die weiterleitende Domain, oder null, wenn keine SRS-Adresse vorliegt.
    /// </summary>
    public static (string Adresse, string? Weiterleiter) SrsAufloesen(string adresse)
    {
        if (string.IsNullOrEmpty(adresse) || !adresse.Contains('@')) return (adresse, null);
        var at = adresse.LastIndexOf('@');
        // Only the part before the last @ is matched, so an SRS local part that itself contains @
        // still resolves; the domain after the last @ is the forwarder.
        var m = SrsRe.Match(adresse[..at]);
        if (!m.Success) return (adresse, null);
        return ((m.Groups["local"].Value + "@" + m.Groups["domain"].Value).ToLowerInvariant(),
                adresse[(at + 1)..].ToLowerInvariant());
    }

    /// <summary>Die eigenen Domains aus einer Eingabe (getrennt durch Komma, Semikolon oder Leerraum).</summary>
    public static HashSet<string> EigeneDomains(string roh) =>
        roh.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
           .Select(d => d.Trim().ToLowerInvariant().TrimStart('@'))
           .Where(d => d != "")
           .ToHashSet();

    /// <summary>Gehört die Domain der Adresse (oder eine ihrer Oberdomänen) zu den eigenen?</summary>
    public static bool IstEigen(string? adresse, HashSet<string> eigene)
    {
        // Walks up the domain one label at a time, so "mail.firma.de" matches an own entry
        // "firma.de"; it ends after the last label without a dot.
        var d = (DomainVon(adresse) ?? "").TrimStart('@');
        while (d != "")
        {
            if (eigene.Contains(d)) return true;
            var punkt = d.IndexOf('.');
            if (punkt < 0) break;
            d = d[(punkt + 1)..];
        }
        return false;
    }

    /// <summary>
    /// Ist der Teil vor dem @ ein glaubhafter Alias? Zu lang, auf eine
    /// Ziffernfolge endend oder mit ungewöhnlichen Zeichen: nein.
    /// </summary>
    public static (bool Glaubhaft, string Grund) AliasGlaubhaft(string adresse, int grenze)
    {
        if (string.IsNullOrEmpty(adresse) || !adresse.Contains('@')) return (false, "keine Adresse");
        var alias = adresse[..adresse.LastIndexOf('@')].Trim().ToLowerInvariant();
        if (grenze <= 0) grenze = 14;
        if (alias.Length > grenze) return (false, $"Alias zu lang ({alias.Length} Zeichen, erlaubt {grenze})");
        if (Regex.IsMatch(alias, @"\d{3,}$")) return (false, "Alias endet auf Ziffernfolge");
        if (!Regex.IsMatch(alias, @"^[a-z0-9._%+-]+$")) return (false, "Alias enthält ungewöhnliche Zeichen");
        return (true, "");
    }

    /// <summary>
    /// Den Absender einer EML bestimmen: erst From, dann Return-Path, Sender,
    /// Reply-To und X-Envelope-From; SRS-Adressen werden aufgelöst. Eine
    /// Adresse einer eigenen Domain wird übersprungen, wenn ihr Alias
    /// glaubhaft ist, sonst mit Grund geliefert. Findet sich in den
    /// Kopfzeilen nichts, wird der Anfang der Datei nach einer fremden
    /// Adresse durchsucht.
    /// Rückgabe: (Adresse, Kommentar) – nichts gefunden: (null, Grund).
    /// </summary>
    public static (string? Adresse, string Kommentar) AusEml(
        string pfad, HashSet<string> eigene, int aliasGrenze)
    {
        MimeMessage? msg = null;
        try { msg = MimeMessage.Load(pfad); } catch { }
        var kandidaten = new List<string>();
        if (msg is not null)
        {
            void aufnehmen(InternetAddressList? l)
            {
                foreach (var m in l?.Mailboxes ?? Enumerable.Empty<MailboxAddress>())
                    if (m.Address?.Contains('@') == true)
                        kandidaten.Add(m.Address.Trim().Trim('<', '>').ToLowerInvariant());
            }
            aufnehmen(msg.From);
            foreach (var h in new[] { "Return-Path", "Sender", "Reply-To", "X-Envelope-From" })
            {
                var roh = msg.Headers[h] ?? "";
                if (string.IsNullOrEmpty(roh)) continue;
                if (InternetAddressList.TryParse(roh, out var l)) aufnehmen(l);
                else foreach (Match m in SrsOderAdrRe.Matches(roh))
                    kandidaten.Add(m.Value.ToLowerInvariant());
            }
        }

        var srsKomm = "";
        // Order of kandidaten is From first, then the headers in the listed order, so the first
        // foreign address wins.
        foreach (var kand in kandidaten)
        {
            var k = kand;
            var (local, srsDom) = SrsAufloesen(k);
            if (srsDom is not null)
            {
                // srsKomm is kept once set, so a later candidate returned without SRS still
                // carries the forwarding note from an earlier one.
                srsKomm = $"weitergeleitet über {srsDom} – echte Domain herausgelöst";
                k = local;
            }
            // An own-domain address with a plausible alias is skipped so a later header can name
            // the real sender; an implausible one is returned as a likely forged own address.
            if (IstEigen(k, eigene))
            {
                var (gut, grund) = AliasGlaubhaft(k, aliasGrenze);
                if (!gut) return (k, $"eigene Domain, {grund}");
                continue;                   // Alias – weitersuchen
            }
            return (k, srsKomm);
        }
        // Nichts Sperrbares in den Kopfzeilen – die ersten 8000 Zeichen der
        // Datei nach einer fremden Adresse durchsuchen.
        try
        {
            var ganz = File.ReadAllText(pfad, Encoding.UTF8);
            // Take counts chars, not bytes, so the limit holds for any encoding of the read text.
            var voll = new string(ganz.Take(8000).ToArray());
            foreach (Match m in SrsOderAdrRe.Matches(voll))
            {
                var (v, _) = SrsAufloesen(m.Value.ToLowerInvariant());
                // SRS is resolved here too, so a forwarded own-domain wrapper does not hide the
                // real foreign sender.
                if (!IstEigen(v, eigene)) return (v, "aus dem Kopfbereich gelesen");
            }
        }
        catch { if (msg is null) return (null, "Datei nicht lesbar"); }

        // Distinguishes "only own addresses seen" from "nothing at all" by whether any header
        // candidate existed, even if the fallback scan found only own addresses.
        return (null, kandidaten.Count > 0
            ? "nur eigene Domains gefunden – nichts zu sperren" : "kein Absender gefunden");
    }

    /// <summary>
    /// Adresse/Domain aus frei eingefügtem Text: SRS-Adresse (greift vor
    /// der normalen Adresse), Adresse, ein nacktes @domain, eine nackte
    /// Domain. Rückgabe: (Adresse oder null, Domain mit führendem @ oder null).
    /// </summary>
    public static (string? Adresse, string? Domain) AusText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, null);
        text = text.Trim();
        // SRS is tried first because AdrRe would otherwise match the wrapped address and report
        // the forwarder's domain.
        Match m = SrsInText.Match(text);
        if (m.Success) { var (a, _) = SrsAufloesen(m.Value.ToLowerInvariant()); return (a, DomainVon(a)); }
        m = AdrRe.Match(text);
        if (m.Success) { var a = m.Value.ToLowerInvariant(); return (a, DomainVon(a)); }
        // The lookbehind rejects an @ that belongs to a full address, so only a bare "@domain"
        // matches here.
        m = BareAtRe.Match(text);
        if (m.Success) return (null, DomainVon(m.Groups[1].Value));
        // A bare domain must be the whole trimmed text; a domain inside a sentence is not taken.
        if (BareDomainRe.IsMatch(text)) return (null, DomainVon(text));
        return (null, null);
    }

    /// <summary>
    /// Einen Listeneintrag für den Server aufbereiten: Adressen bleiben,
    /// Domains großer Anbieter fallen heraus (dort träfe die Sperre den
    /// ganzen Anbieter). null = nicht für den Server geeignet.
    /// </summary>
    public static string? FuerServer(string? e)
    {
        var s = Saeubern(e);
        if (s is null) return null;
        if (!s.StartsWith('@')) return s;                 // Adresse bleibt maßgeblich
        // Only domain entries are filtered; an address at a big provider stays, since blocking one
        // mailbox there hits nobody else.
        return GrosseAnbieter.Contains(s[1..]) ? null : s;
    }

    /// <summary>Die Domain zur Adresse, mit führendem @ – bei mehreren @ zählt das letzte.</summary>
    public static string? DomainVon(string? adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse)) return null;
        var l = adresse.Trim().ToLowerInvariant().TrimStart('@');
        if (l.Contains('@')) l = l[(l.LastIndexOf('@') + 1)..];
        l = l.Trim('<', '>', '.', ' ');
        return l == "" ? null : "@" + l;
    }

    /// <summary>
    /// Einen Listeneintrag säubern: Klammern, Anführungszeichen und
    /// Platzhalter abschneiden. Ergebnis ist eine Adresse oder eine Domain
    /// mit führendem @; null = Zeile nicht sperrbar (Kommentar, leer oder
    /// keine gültige Adresse/Domain).
    /// </summary>
    public static string? Saeubern(string? roh)
    {
        var z = (roh ?? "").Trim().ToLowerInvariant().Trim('<', '>', '"', '\'', ' ');
        if (z == "" || z.StartsWith('#')) return null;
        // Wildcard prefixes are removed so "*.spam.com" and "@*.spam.com" both become "@spam.com".
        z = z.TrimStart('*', '.');
        if (z.StartsWith('@')) z = z.TrimStart('@', '*', '.');
        if (z.Contains('@'))
        {
            if (!Regex.IsMatch(z, @"^[^@\s]+@[a-z0-9.-]+\.[a-z]{2,}$")) return null;
            return z;
        }
        // Labels may not start or end with a hyphen; at least one dot and a two-letter-or-longer
        // top label are required.
        if (!Regex.IsMatch(z, @"^([a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z]{2,}$")) return null;
        return "@" + z;
    }

    /// <summary>
    /// Der erste Listeneintrag, der zu einer Absender-Adresse passt
    /// (gleiche Adresse, oder @domain für die Domain und ihre Unterdomänen)
    /// – oder null.
    /// </summary>
    public static string? Passt(string? absender, IEnumerable<string> liste)
    {
        var adressen = new List<string>();
        if (InternetAddressList.TryParse(absender ?? "", out var l))
            adressen.AddRange(l.Mailboxes.Select(x => (x.Address ?? "").ToLowerInvariant().Trim())
                                          .Where(x => x.Contains('@')));
        if (adressen.Count == 0)
            foreach (Match m in AdrRe.Matches(absender ?? ""))
                adressen.Add(m.Value.ToLowerInvariant());

        // The list is materialised once so a lazy sequence is not re-enumerated for each sender
        // address.
        var ls = liste as ICollection<string> ?? liste.ToList();
        foreach (var a in adressen)
        {
            var domain = a[(a.LastIndexOf('@') + 1)..].TrimEnd('.');
            foreach (var z in ls)
            {
                if (z.StartsWith('@'))
                { var d = z[1..]; if (domain == d || domain.EndsWith("." + d)) return z; continue; }
                if (a == z) return z;
            }
        }
        return null;
    }

    /// <summary>Eine IP-Adresse oder ein Netz, wie sie die Whitelist führt (1.2.3.4 oder 1.2.3.0/24).</summary>
    public static bool IstIp(string? s)
    {
        var m = Regex.Match(s ?? "", @"^(\d{1,3}(?:\.\d{1,3}){3})(?:/(\d{1,2}))?$");
        return m.Success && m.Groups[1].Value.Split('.').All(o => int.Parse(o) <= 255)
            && (!m.Groups[2].Success || int.Parse(m.Groups[2].Value) <= 32);
    }

    // ── Ordner: Einlesen (unveränderlich) / Verschieben ─────────────

    public record Fund(string? Pfad, string? Adresse, string? Domain, string Hinweis, bool Ok);

    /// <summary>
    /// Den Ordner angucken, NICHTS verschieben: je EML die Absender-Adresse
    /// und die zu sperrende Domain.
    /// </summary>
    public static List<Fund> OrdnerLesen(string ordner, HashSet<string> eigene, int aliasGrenze)
    {
        var fund = new List<Fund>();
        if (!Directory.Exists(ordner)) return fund;
        foreach (var pfad in Directory.GetFiles(ordner, "*.eml")
                                       .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            var (adr, hinweis) = AusEml(pfad, eigene, aliasGrenze);
            var dom = DomainVon(adr);
            // The own-domain test is repeated because AusEml can return an own address with an
            // implausible alias; such a file is reported but never marked Ok.
            if (dom is not null && IstEigen(adr, eigene))
                fund.Add(new(pfad, adr, null, "eigene Domain – wird nicht gesperrt" +
                    (hinweis != "" ? " (" + hinweis + ")" : ""), false));
            else if (dom is not null)
                fund.Add(new(pfad, adr, dom, hinweis, true));
            else
                fund.Add(new(pfad, null, null, hinweis == "" ? "kein Absender" : hinweis, false));
        }
        return fund;
    }

    /// <summary>Verschiebt eine EML; bei Namensgleichheit mit Zeitstempel – gibt den neuen Pfad zurück.</summary>
    public static string Verschieben(string pfad, string ziel)
    {
        Directory.CreateDirectory(ziel);
        var name = Path.GetFileName(pfad);
        var soll = Path.Combine(ziel, name);
        // Name clashes get a second-resolution timestamp; two clashes of the same name within one
        // second would still collide and File.Move would throw.
        if (File.Exists(soll))
            soll = Path.Combine(ziel,
                Path.GetFileNameWithoutExtension(name) + "_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(name));
        File.Move(pfad, soll);
        return soll;
    }

    /// <summary>Die Adressen/Domains einer Liste, für die Meldung kurz zusammengestellt.</summary>
    public static string Nennen(IEnumerable<string> l, int hoechstens = 6)
    {
        // The leading @ is dropped only for display; "+N" counts the entries beyond hoechstens.
        var s = l.Select(d => d.TrimStart('@')).ToList();
        if (s.Count == 0) return "–";
        return string.Join(", ", s.Take(hoechstens)) +
               (s.Count > hoechstens ? $" … (+{s.Count - hoechstens})" : "");
    }
}
