/*
 * Builds a daily mail security report, sends it and stores it. Einstellungen gathers domains and
 * options from Konfig. Sammeln embeds them in a Python script that runs on the mail server, then
 * parses the JSON line the script prints after a marker and adds mailbox data for each domain.
 * Html turns that JSON into one self-contained HTML page with inline styles from a palette, in
 * German or English. Senden pipes the page through sendmail on the server, Speichern keeps it with
 * the raw data and removes old files, and Faellig decides when the daily run is due.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorvaTra.Kern;

/// <summary>Mail-Security-Bericht: Daten vom Server holen, als HTML bauen, mailen und ablegen.</summary>
public static class Bericht
{
    /// <summary>
    /// Sammeln looks for the last occurrence of this text in the script's standard output, and the
    /// JSON data must follow it on the same line.
    /// </summary>
    private const string Marke = "LANVEDOR-BERICHT ";

    /// <summary>Die Einstellungen wandern beim Holen an den Server.</summary>
    public static JsonObject Einstellungen(Konfig k)
    {
        // An ordinal SortedSet drops duplicate names, so a domain listed both on the server and in
        // the settings is sent once.
        var domains = new SortedSet<string>(StringComparer.Ordinal);
        // Server domains are taken unless their "an" flag is explicitly false; entries with a
        // missing or empty "d" are skipped. These names are added as stored, without lowercasing.
        if (k.Knoten("serverDomains") is JsonArray a)
            foreach (var o in a.OfType<JsonObject>())
                if (((bool?)o["an"]) != false && (string?)o["d"] is { Length: > 0 } d) domains.Add(d);
        // Both free-text settings accept commas, semicolons and spaces as separators. Each name is
        // lowercased and loses a leading @, so "@Example.org; a.de" yields "example.org" and
        // "a.de".
        foreach (string d in (k.Text("berichtDomains") + " " + k.Text("ownDomains"))
                 .Replace(",", " ").Replace(";", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => x.Trim().ToLowerInvariant().TrimStart('@')).Where(x => x != ""))
            domains.Add(d);

        // The reversed-label key turns "mail.example.org" into "org.example.mail", so subdomains
        // sort right after their parent. Only the first 200 names in that order are sent.
        var zl = new JsonArray();
        // Domains vom TLD her sortieren
        foreach (string d in domains.OrderBy(x => string.Join(".", x.Split('.').Reverse()), StringComparer.Ordinal).Take(200))
            zl.Add(d);

        // A selector that is blank after trimming is replaced with "default" in the result below.
        string dkim = k.Text("berichtDkim", "default").Trim();
        return new JsonObject
        {
            ["domains"] = zl,
            ["dmarc_postfach"] = k.Text("berichtDmarc", "").Trim().ToLowerInvariant(),
            ["dkim_selektor"] = dkim == "" ? "default" : dkim,
            ["stunden"] = 24,
        };
    }

    /// <summary>Den Bericht vom Mailserver holen.</summary>
    public static JsonObject Sammeln(Konfig k)
    {
        // The settings travel as Base64 so that the JSON can sit inside a Python string literal
        // without any quoting or escaping.
        string kod = Convert.ToBase64String(Encoding.UTF8.GetBytes(Einstellungen(k).ToJsonString()));
        // The prefix defines EINSTELLUNGEN before the bundled script's own code, so the script can
        // read the settings as a global.
        string s = "import base64, json\nEINSTELLUNGEN = json.loads(base64.b64decode(\"" + kod + "\").decode(\"utf-8\"))\n"
                 + Hilfen.Ressource("bericht/collector.py");

        // The script is fed through standard input, and "python" is run only if "python3" fails.
        // Only the output and error texts are used; the exit code is ignored, because the marker
        // decides whether the run succeeded.
        var (_, aus, fehler) = new Server(k).Lauf("python3 - || python -", 240, Encoding.UTF8.GetBytes(s));

        int anf = aus.LastIndexOf(Marke, StringComparison.Ordinal);
        if (anf < 0)
        {
            // If no marker was printed, an error text that mentions both "not found" and "python"
            // is read as a missing interpreter.
            if (fehler.Contains("not found", StringComparison.OrdinalIgnoreCase) && fehler.Contains("python", StringComparison.OrdinalIgnoreCase))
                throw new ServerFehler("Auf dem Mailserver fehlt Python 3.");
            // Any other failure passes on at most the first 400 characters of the trimmed error
            // output.
            throw new ServerFehler("Der Mailserver hat keinen Bericht geliefert. " + fehler.Trim()[..Math.Min(400, fehler.Trim().Length)]);
        }

        // Only the rest of the marker's line is parsed, so output printed after it on later lines
        // does not matter.
        string zeile = aus[(anf + Marke.Length)..].Split('\n')[0];
        JsonObject? daten;
        // Malformed JSON, or a value that is not an object, both end up as null and fall into the
        // rejection below.
        try { daten = JsonNode.Parse(zeile) as JsonObject; } catch { daten = null; }
        // Only schema version 1 is accepted. A missing or different version is rejected the same
        // way as unreadable data.
        if (daten == null || (int?)daten["schema"] != 1)
            throw new ServerFehler("Die Antwort des Mailservers ist ungültig.");

        // Postfächer und Subdomain-Kennung je Domain: das Werkzeug kennt die eigenen Domains;
        // steht eine Domain doppelt in der Liste, gilt ihr erster Eintrag
        var domains = (k.Knoten("serverDomains") is JsonArray ds ? ds : new JsonArray())
            .OfType<JsonObject>().GroupBy(x => (string)x["d"]! ?? "").Select(g => g.First())
            .ToDictionary(x => (string)x["d"]! ?? "", x => ((x["p"] as JsonArray)?.Count ?? 0, (bool?)x["sub"] == true));
        // Each DNS entry whose domain is found in the lookup gets a mailbox count (the length of
        // the "p" array, 0 if missing) and the subdomain flag. Html reads both fields. Entries for
        // domains that are not in the lookup stay unchanged.
        foreach (JsonObject o in (daten["dns"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (domains.TryGetValue((string?)o["domain"] ?? "", out var d))
            {
                o["postfaecher"] = d.Item1;
                o["sub"] = d.Item2;
            }

        return daten;
    }

    /// <summary>
    /// Returns a JSON string as is, other scalar values as their JSON text, and "" for objects,
    /// arrays, null or any failure.
    /// </summary>
    private static string S(JsonNode? n)
    { try { return n is JsonValue v ? (v.TryGetValue(out string? s) ? s! : v.ToString()) : ""; } catch { return ""; } }
    /// <summary>
    /// Reads a number leniently: an integer is returned directly, a double is truncated (3.9
    /// becomes 3), and a numeric string is parsed. Anything else gives 0.
    /// </summary>
    private static long Z(JsonNode? n)
    {
        try
        {
            if (n is JsonValue v)
            {
                if (v.TryGetValue(out long l)) return l;
                // The cast cuts toward zero, so -2.7 becomes -2.
                if (v.TryGetValue(out double d)) return (long)d;
                if (v.TryGetValue(out string? t) && long.TryParse(t, out long zz)) return zz;
            }
        }
        catch { }
        return 0;
    }
    /// <summary>
    /// A JSON boolean is used directly; any other value counts as true when Z reads it as non-zero,
    /// so "1" and 2 are true and "ja" is false.
    /// </summary>
    private static bool B(JsonNode? n)
    { try { return n is JsonValue v && (v.TryGetValue(out bool b) ? b : Z(n) != 0); } catch { return false; } }
    /// <summary>
    /// O and A turn missing or wrong-typed nodes into empty containers, so Html can index into any
    /// section without null checks.
    /// </summary>
    private static JsonObject O(JsonNode? n) => n as JsonObject ?? new JsonObject();
    private static JsonArray A(JsonNode? n) => n as JsonArray ?? new JsonArray();

    /// <summary>
    /// Every value taken from the server data goes through HTML encoding before it enters the page;
    /// null becomes an empty string.
    /// </summary>
    private static string Escape(object? v) => WebUtility.HtmlEncode(v?.ToString() ?? "");

    // "2026-05-17 13:43:59" -> "13:43"
    private static string Uhrzeit(string z)
    {
        // Takes the time at the end of the text, with or without seconds. If nothing matches, the
        // input is shown unchanged.
        var m = Regex.Match(z, @"(\d{1,2}:\d{2})(:\d{2})?\s*$");
        return m.Success ? m.Groups[1].Value : z;
    }

    /// <summary>Farbpaletten für den Bericht.</summary>
    public record Palette(string Hg, string Flaeche, string Flaeche2, string Text, string Text2,
                          string Akzent, string AkzentText, string Linie, string Gefahr, bool Dunkel);

    /// <summary>
    /// Keys are the design names accepted by Html. Dunkel selects the lighter green used for the
    /// check marks on dark backgrounds.
    /// </summary>
    public static readonly Dictionary<string, Palette> Paletten = new()
    {
        ["lanvedor"]          = new("#070d16", "#0c1624", "#12203a", "#e6f3ff", "#8fa7c2", "#18c8ff", "#04121c", "#1b2d47", "#ff5d6c", true),
        ["dunkel"]       = new("#151618", "#1d1f22", "#26292d", "#ececec", "#9a9ea5", "#5aa9ff", "#08121e", "#30343a", "#ff6b6b", true),
        ["hell"]         = new("#eef2f7", "#ffffff", "#f3f6fa", "#16202c", "#5d6b7c", "#0a72d6", "#ffffff", "#dde3ea", "#d42a3b", false),
        ["oled"]         = new("#000", "#000", "#0d0d0d", "#f2f2f2", "#8a8a8a", "#18c8ff", "#000", "#1c1c1c", "#ff5d6c", true),
        ["ozean"]        = new("#06191d", "#0a242a", "#0f3139", "#ddf6f4", "#86b3b0", "#2fe0c4", "#03201b", "#164149", "#ff7a6b", true),
        ["wald"]         = new("#0d1510", "#131f17", "#1a2a1f", "#e5f1e6", "#93ab97", "#6fdc7d", "#0b1d0e", "#25392b", "#ff7b6b", true),
        ["abend"]        = new("#170f1c", "#21152a", "#2c1c37", "#f6e9f2", "#b39bb0", "#ff8a3d", "#1e0d02", "#3a2747", "#ff5b7a", true),
        ["rubin"]        = new("#140a0d", "#1e0f14", "#2a151c", "#f7e7ea", "#b8949b", "#ff4d6d", "#22030a", "#3a1d26", "#ffb03b", true),
        ["sand"]         = new("#f3ede2", "#fbf7f0", "#f1e9dc", "#2b241a", "#7a6b55", "#b5651d", "#fff", "#e2d6c3", "#c0392b", false),
        ["lavendel"]     = new("#f1eef9", "#ffffff", "#f6f3fd", "#231d33", "#6c6487", "#7b4fe0", "#fff", "#e3ddf3", "#d42a5b", false),
        ["silbermuschel"]= new("#e6d9b4", "#f8f1df", "#efe3c4", "#1f3d2a", "#5e6a4c", "#2f5d3a", "#f8f1df", "#d6c48f", "#a8322d", false),
        ["kontrast"]     = new("#000", "#000", "#111", "#fff", "#ffe500", "#ffe500", "#000", "#fff", "#ff4040", true),
    };

    /// <summary>Baut den fertigen Bericht-Text. Alle Texte auf Deutsch oder Englisch, Farben aus der gewählten Palette.</summary>
    public static string Html(JsonObject d, string design = "lanvedor", string sprache = "de")
    {
        // Any language value other than "en" gives German texts and German number formatting.
        bool en = sprache == "en";

        // Sections that are missing become empty objects, so their numbers show as 0 instead of
        // failing the whole page.
        var sa = O(d["sa"]); var pf = O(d["postfix"]); var bl = O(d["blacklist"]);
        var cl = O(d["clamav"]); var dm = O(d["dienste"]); var dmarc = O(d["dmarc"]); var xml = O(d["dmarc_xml"]);

        // Unbekannte Designs fallen auf die Standardpalette zurück
        var c = Paletten.TryGetValue(design, out var pal) ? pal : Paletten["lanvedor"];
        // Häkchen und Kreuze als farbige Zeichen
        string farbe = c.Dunkel ? "#5fd38a" : "#1e8a3c";
        // The marks are HTML entities with inline colors, since the page carries no stylesheet and
        // every style is inline.
        string ja   = $"<span style=\"color:{farbe};font-weight:bold\">&#10003;</span>";
        string nein = $"<span style=\"color:{c.Gefahr};font-weight:bold\">&#10007;</span>";
        // These style fragments are concatenated with further rules, so each one ends in a
        // semicolon.
        string karte  = $"background:{c.Flaeche2};border:1px solid {c.Linie};border-radius:10px;";
        string zelle  = $"padding:7px 10px;border-bottom:1px solid {c.Linie};font-size:14px;color:{c.Text};";
        string wert   = zelle + "text-align:right;font-weight:bold;white-space:nowrap;";
        string leise  = $"color:{c.Text2};";

        string text(string de, string eng) => en ? eng : de;
        // Groups thousands by culture: 12345 shows as "12.345" in German and "12,345" in English.
        // Values that cannot be read show as 0.
        string zahl(JsonNode? v)
        {
            long n = Z(v);
            return n.ToString("#,0", CultureInfo.GetCultureInfo(en ? "en-US" : "de-DE"));
        }
        string jaNein(bool b) => b ? ja : nein;
        string abschnitt(string sym, string titel) =>
            $"<div style=\"font-size:15px;font-weight:bold;color:{c.Akzent};border-left:4px solid {c.Akzent};padding:2px 0 2px 10px;margin:20px 16px 8px\">{sym}&nbsp; {titel}</div>";
        string tabelle(string zeilen) =>
            $"<div style=\"margin:0 16px 10px;overflow-x:auto\"><table role=\"presentation\" style=\"width:100%;border-collapse:collapse;{karte}\">{zeilen}</table></div>";
        string absatz(string inhalt) => $"<div style=\"padding:2px 16px 10px;font-size:14px;line-height:1.6;color:{c.Text}\">{inhalt}</div>";
        // Four tiles at 25% width fill one row. With warn set, the value takes the danger color
        // instead of the accent color.
        string kachel(string wert, string label, bool warn = false) =>
            $"<td style=\"padding:4px;width:25%\"><div style=\"{karte}text-align:center;padding:14px 2px\"><div style=\"font-size:24px;font-weight:bold;line-height:1;color:{(warn ? c.Gefahr : c.Akzent)}\">{wert}</div><div style=\"font-size:10.5px;{leise}margin-top:6px;text-transform:uppercase;letter-spacing:.2px;white-space:nowrap\">{label}</div></div></td>";
        string zwischentitel(string x) => $"<div style=\"font-size:11px;{leise}font-weight:bold;margin:4px 16px;text-transform:uppercase\">{x}</div>";

        // "zeit" is read as Unix seconds from the server. When it is missing or 0, the local clock
        // of this machine is used instead.
        long quelle = Z(d["zeit"]);
        var jetzt = quelle > 0 ? DateTimeOffset.FromUnixTimeSeconds(quelle).LocalDateTime : DateTime.Now;
        var ts = jetzt.ToString(en ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm");
        var sb = new StringBuilder();
        sb.Append($"<!doctype html><html lang=\"{Escape(sprache)}\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>{text("Mail-Security-Bericht", "Mail security report")}</title></head>");
        sb.Append($"<body style=\"margin:0;padding:0;background:{c.Hg};font-family:Segoe UI,Arial,Helvetica,sans-serif;color:{c.Text}\"><div style=\"padding:20px 8px\"><div style=\"max-width:700px;margin:0 auto;background:{c.Flaeche};border:1px solid {c.Linie};border-radius:14px;overflow:hidden\">");
        sb.Append($"<div style=\"background:{c.Akzent};padding:20px 22px\"><div style=\"color:{c.AkzentText};font-size:21px;font-weight:bold\">&#128737;&nbsp; {text("Mail-Security-Bericht", "Mail security report")}</div><div style=\"color:{c.AkzentText};opacity:.8;font-size:13px;margin-top:4px\">{Escape(S(d["server"]))} &middot; {Escape(ts)} &middot; {text("letzte 24 Stunden", "last 24 hours")}</div></div>");
        // Only the spam tile is marked as a warning; the tiles repeat the scanned, spam, blocked
        // and blacklist totals shown in detail below.
        sb.Append($"<table role=\"presentation\" style=\"width:100%;border-collapse:collapse\"><tr>{kachel(zahl(sa["gescannt"]), text("gescannt", "scanned"))}{kachel(zahl(sa["spam"]), text("als Spam", "as spam"), true)}{kachel(zahl(pf["gesamt"]), text("geblockt", "blocked"))}{kachel(zahl(bl["domains_gesamt"]), "Blacklist")}</tr></table>");

        // The ratio may arrive as a double or as something Z can read. Any failure leaves it at 0.
        double quote = 0; try { quote = sa["quote"] is JsonValue qv && qv.TryGetValue(out double qd) ? qd : Z(sa["quote"]); } catch { }
        // One decimal by culture, so 12.345 shows as "12,3" in German and "12.3" in English.
        string pct = quote.ToString("0.0", CultureInfo.GetCultureInfo(en ? "en-US" : "de-DE"));
        sb.Append(abschnitt("&#128300;", "SpamAssassin")
          + absatz(text("Letzte 24 h: ", "Last 24 h: ") + $"<b>{zahl(sa["gescannt"])}</b> {text("Mails gescannt, davon", "mails scanned, of those")} <b>{zahl(sa["spam"])}</b> {text("als Spam markiert", "marked as spam")} (<b>{pct}&nbsp;%</b>).<br>{text("Bayes-Lernstand", "Bayes training")}: <b>{zahl(sa["bayes_spam"])}</b> Spam / <b>{zahl(sa["bayes_ham"])}</b> Ham <span style=\"{leise}\">({zahl(sa["bayes_tokens"])} Tokens)</span>"));

        var zl = new StringBuilder();
        // The six counters are listed in this fixed order; a key the server did not send shows 0.
        foreach (var (key, label) in new[] {
            ("milter", text("Milter / Greylisting", "Milter / greylisting")),
            ("unbekannt", text("Unbekannte Empfänger", "Unknown recipients")),
            ("relay", text("Relay-Versuche", "Relay attempts")),
            ("blacklist", text("Blacklist (Sperrliste)", "Blacklist (block list)")),
            ("spamhaus", text("Spamhaus (IP-Ruf und Domain)", "Spamhaus (IP and domain)")),
            ("sonstige", text("Sonstige", "Other"))})
            zl.Append($"<tr><td style=\"{zelle}\">{label}</td><td style=\"{wert}\">{zahl(pf[key])}</td></tr>");
        // The total is read from "gesamt" and is not summed from the rows above, so the two can
        // differ.
        zl.Append($"<tr><td style=\"{zelle}border-bottom:none\"><b>{text("Gesamt geblockt", "Total blocked")}</b></td><td style=\"{wert}border-bottom:none\">{zahl(pf["gesamt"])}</td></tr>");
        sb.Append(abschnitt("&#128679;", text("Postfix-Türsteher", "Postfix gatekeeper")) + tabelle(zl.ToString()));

        sb.Append(abschnitt("&#9940;", "Blacklist") + absatz($"<b>{zahl(bl["domains_gesamt"])}</b> {text("Domains gesperrt", "domains blocked")} &middot; {text("davon", "of those")} <b>{zahl(bl["auto_check"])}</b> {text("per Auto-Check", "via auto check")} &middot; {text("heute", "today")} <b>{zahl(bl["treffer"])}</b> {text("Treffer", "hits")}."));
        // The placeholder row is used when a list produces no rows.
        string leer = $"<tr><td style=\"{zelle}{leise}\">{text("keine", "none")}</td></tr>";
        string dz = zelle + "font-size:13px;overflow-wrap:anywhere;";
        string rz = zelle + "font-size:12px;text-align:right;white-space:nowrap;width:1%;" + leise;
        // A top row is [domain, count]; a latest row is [time stamp, domain], and only the time of
        // day is shown.
        string topZeile(JsonArray r) => $"<tr><td style=\"{dz}\">{Escape(S(r[0]))}</td><td style=\"{rz}font-weight:bold\">{zahl(r[1])}&times;</td></tr>";
        string letzteZeile(JsonArray r) => $"<tr><td style=\"{dz}\">{Escape(S(r[1]))}</td><td style=\"{rz}\">{Escape(Uhrzeit(S(r[0])))}</td></tr>";
        // Rows with fewer than two items are skipped instead of causing an index error.
        string oben  = string.Concat(A(bl["top"]).OfType<JsonArray>().Where(r => r.Count >= 2).Select(topZeile));
        // Reversing puts the last array entry at the top of the table.
        string latest = string.Concat(A(bl["letzte"]).OfType<JsonArray>().Where(r => r.Count >= 2).Reverse().Select(letzteZeile));
        sb.Append(zwischentitel(text("Top-Domains heute", "Top domains today")) + tabelle(oben == "" ? leer : oben));
        sb.Append(zwischentitel(text("Letzte Blockierungen", "Last blocks")) + tabelle(latest == "" ? leer : latest));

        // DNS-Zustand je Domain, mit Postfächern
        string dc = $"padding:7px 5px;border-bottom:1px solid {c.Linie};font-size:13px;color:{c.Text};";
        string dch = dc + leise + "font-size:10px;white-space:nowrap;";
        // Five header columns; the empty-list row further down spans all of them.
        var zld = new StringBuilder($"<tr><th style=\"{dch}text-align:left;padding-left:10px\">DOMAIN</th><th style=\"{dch}\">{text("POSTF.", "BOXES")}</th><th style=\"{dch}\">SPF</th><th style=\"{dch}\">DKIM</th><th style=\"{dch}\">DMARC</th></tr>");
        foreach (var o in A(d["dns"]).OfType<JsonObject>())
        {
            // A non-empty DMARC policy text appears in small type under the DMARC mark.
            string policy = S(o["policy"]) is { Length: > 0 } z ? $"<br><span style=\"font-size:10px;{leise}\">{Escape(z)}</span>" : "";
            bool sub = B(o["sub"]);
            // A subdomain without mailboxes is marked as still. For it, a missing record shows a
            // dash instead of a red cross. When postfaecher is absent, the comparison is false.
            bool still = sub && (int?)o["postfaecher"] == 0;
            // When no mailbox count was merged in, the column stays blank rather than showing 0.
            string postf = o["postfaecher"] is JsonValue ? ((int?)o["postfaecher"]).GetValueOrDefault().ToString() : "";
            string label = sub ? $"<span style=\"{leise}\">&#8627;</span> " + Escape(S(o["domain"])) : "<b>" + Escape(S(o["domain"])) + "</b>";
            // Passed checks always show a tick; only failures on still subdomains are softened to
            // a dash.
            string zeichen(bool b) => !b && still ? $"<span style=\"{leise}\">–</span>" : jaNein(b);
            zld.Append($"<tr><td style=\"{dc}padding-left:10px;overflow-wrap:anywhere\">{label}</td><td style=\"{dc}text-align:center\">{postf}</td><td style=\"{dc}text-align:center\">{zeichen(B(o["spf"]))}</td><td style=\"{dc}text-align:center\">{zeichen(B(o["dkim"]))}</td><td style=\"{dc}text-align:center;line-height:1.2\">{zeichen(B(o["dmarc"]))}{policy}</td></tr>");
        }
        // When there are no DNS entries, one row spanning all five columns replaces the domain
        // rows.
        if (A(d["dns"]).Count == 0) zld.Append($"<tr><td colspan=\"5\" style=\"{zelle}{leise}\">{text("Keine Domains gefunden.", "No domains found.")}</td></tr>");
        sb.Append(abschnitt("&#129658;", text("DNS-Gesundheit", "DNS health")) + tabelle(zld.ToString()));

        // DMARC-Aggregat-Reports
        sb.Append(abschnitt("&#128237;", text("DMARC-Aggregat-Reports", "DMARC aggregate reports")));
        // A missing or false "eingerichtet" flag shows only the notice, and the report counts are
        // skipped.
        if (!B(dmarc["eingerichtet"]))
            sb.Append(absatz($"<span style=\"{leise}\">{text("Kein DMARC-Postfach eingestellt.", "No DMARC mailbox set.")}</span>"));
        else
        {
            sb.Append(absatz($"<b>{zahl(dmarc["heute"])}</b> {text("Reports in den letzten 24 h", "reports in the last 24 h")} <span style=\"{leise}\">({text("gesamt im Postfach", "total in mailbox")}: {zahl(dmarc["gesamt"])})</span>"));
            // The evaluation table is added only when at least one XML report was parsed. At most
            // eight reporter names are joined.
            if (Z(xml["reports"]) > 0)
            {
                long fail = Z(xml["fail"]);
                string melder = string.Join(", ", A(xml["reporter"]).Take(8).Select(S));
                sb.Append(tabelle(
                    $"<tr><td style=\"{zelle}\">{text("Ausgewertete Reports", "Reports evaluated")}</td><td style=\"{wert}\">{zahl(xml["reports"])}</td></tr>"
                    + $"<tr><td style=\"{zelle}\">{text("Geprüfte Mails", "Mails checked")}</td><td style=\"{wert}\">{zahl(xml["mails"])}</td></tr>"
                    + $"<tr><td style=\"{zelle}\">{text("SPF/DKIM bestanden", "SPF/DKIM passed")}</td><td style=\"{wert}color:{farbe}\">{zahl(xml["ok"])}</td></tr>"
                    + $"<tr><td style=\"{zelle}\">{text("Fehlgeschlagen", "Failed")}</td><td style=\"{wert}color:{(fail > 0 ? c.Gefahr : farbe)}\">{zahl(xml["fail"])}</td></tr>"
                    + $"<tr><td style=\"{zelle}border-bottom:none\">{text("Melder", "Reporters")}</td><td style=\"{zelle}text-align:right;border-bottom:none;overflow-wrap:anywhere\">{Escape(melder == "" ? "-" : melder)}</td></tr>"));
            }
        }

        // ClamAV
        string clname = jaNein(B(cl["aktiv"])) + " " + (B(cl["aktiv"]) ? text("aktiv", "running") : text("nicht aktiv", "not running"));
        // A start time like "2026-05-17 13:43:59" becomes "17.05. 13:43" in German and "05/17
        // 13:43" in English. Text in any other form is shown unchanged.
        string cseit = S(cl["seit"]);
        if (cseit is { Length: > 0 })
        {
            // 2026-05-17 13:43:59 -> 17.05. 13:43
            var mm = Regex.Match(cseit, @"(\d{4})-(\d{2})-(\d{2})\s+(\d{2}:\d{2})");
            string anzeige = !mm.Success ? cseit : (en ? $"{mm.Groups[2].Value}/{mm.Groups[3].Value} {mm.Groups[4].Value}" : $"{mm.Groups[3].Value}.{mm.Groups[2].Value}. {mm.Groups[4].Value}");
            clname += $" <span style=\"{leise}\">({text("seit", "since")} {Escape(anzeige)})</span>";
        }
        string cldb = S(cl["db_version"]); string cldat = S(cl["db_datum"]);
        // An empty database version shows as "unknown"; the database date is appended only when
        // present.
        string cltext = $"{text("Dienst", "Service")}: <b>{clname}</b><br>{text("Signatur-DB", "Signature DB")}: <b>{Escape(cldb is { Length: > 0 } ? cldb : text("unbekannt", "unknown"))}</b>" + (cldat is { Length: > 0 } ? $" <span style=\"{leise}\">{Escape(cldat)}</span>" : "") + $"<br>{text("Heute gefunden", "Found today")}: <b>{zahl(cl["gefunden"])}</b> {text("Viren", "viruses")} &middot; {text("in Quarantäne", "in quarantine")}: <b>{zahl(cl["quarantaene"])}</b>";
        string clzuletzt = S(cl["zuletzt"]);
        // The line about the last quarantine clearing appears only when the server sent a time for
        // it.
        if (clzuletzt is { Length: > 0 })
            cltext += $"<br><span style=\"{leise}\">{text("Quarantäne zuletzt geleert", "Quarantine last emptied")}: {Escape(clzuletzt)} ({zahl(cl["zuletzt_anzahl"])})</span>";
        sb.Append(abschnitt("&#129440;", text("ClamAV Virenscanner", "ClamAV virus scanner")) + absatz(cltext));

        // Dienste-Status
        var namen = new Dictionary<string, string> { ["postfix"] = "Postfix", ["amavis"] = "Amavis", ["spamassassin"] = "SpamAssassin", ["clamav"] = "ClamAV Scanner", ["fail2ban"] = "fail2ban" };
        var zll = new StringBuilder();
        foreach (var o in A(dm["dienste"]).OfType<JsonObject>())
        {
            bool ok = B(o["ok"]);
            string name = namen.TryGetValue(S(o["key"]), out var nm) ? nm : S(o["unit"]);
            // A service that is not running shows its status text in upper case, in the danger
            // color.
            zll.Append($"<tr><td style=\"{zelle}\">{Escape(name)}</td><td style=\"{wert}color:{(ok ? farbe : c.Gefahr)}\">{jaNein(ok)}&nbsp;{(ok ? text("aktiv", "running") : Escape(S(o["status"]).ToUpperInvariant()))}</td></tr>");
        }
        // A missing or null "signatur_tage" becomes -1, meaning unknown. Only ages of 0 to 2 days
        // count as current: 2 shows a tick with "2 Tage", 3 shows a cross.
        long sigtage = dm["signatur_tage"] == null ? -1 : Z(dm["signatur_tage"]);
        bool sigok = sigtage >= 0 && sigtage < 3;
        string sigtxt = sigtage < 0 ? text("unbekannt", "unknown") : sigtage == 0 ? text("heute", "today") : sigtage == 1 ? text("1 Tag", "1 day") : zahl(sigtage) + " " + text("Tage", "days");
        zll.Append($"<tr><td style=\"{zelle}\">{text("ClamAV Signaturen", "ClamAV signatures")}</td><td style=\"{wert}color:{(sigok ? farbe : c.Gefahr)}\">{jaNein(sigok)}&nbsp;{sigtxt}</td></tr>");
        // -1 stands for unknown and is shown in the muted color. 0 shows "empty" in green, and any
        // positive count is shown as waiting mail in the danger color.
        long queue = dm["queue"] == null ? -1 : Z(dm["queue"]);
        zll.Append($"<tr><td style=\"{zelle}border-bottom:none\">{text("Mail-Warteschlange", "Mail queue")}</td><td style=\"{wert}border-bottom:none;color:{(queue == 0 ? farbe : queue > 0 ? c.Gefahr : c.Text2)}\">{(queue == 0 ? text("leer", "empty") : queue > 0 ? zahl(queue) + " " + text("wartend", "waiting") : text("unbekannt", "unknown"))}</td></tr>");
        sb.Append(abschnitt("&#9881;", text("Dienste-Status", "Service status")) + tabelle(zll.ToString()));

        // Hinweise nur, wenn nicht alles in Ordnung ist
        var hinweise = A(d["hinweise"]).Select(S).ToHashSet();
        if (hinweise.Contains("maillog"))
            sb.Append(absatz($"<span style=\"color:{c.Gefahr}\">{string.Format(text("Das Mail-Protokoll konnte nicht gelesen werden ({0}). Zahlen zu Postfix, Blacklist und Viren fehlen.", "The mail log could not be read ({0}). Postfix, blacklist and virus numbers are missing."), Escape(S(d["maillog"])))}</span>"));

        // The footer repeats the report time computed above, so the header and the footer always
        // agree.
        sb.Append($"<div style=\"margin-top:16px;background:{c.Flaeche2};border-top:1px solid {c.Linie};padding:12px 22px;{leise}font-size:12px;text-align:center\">{text("Erstellt von TorvaTra", "Created by TorvaTra")} {Escape(Programm.Version)} &middot; {Escape(ts)}</div>");
        sb.Append("</div></div></body></html>");
        return sb.ToString();
    }

    /// <summary>Den Bericht per sendmail an die eingestellte Adresse schicken. Der Versand läuft übers Mailsystem, nicht über SMTP.</summary>
    public static void Senden(Konfig k, string inhalt)
    {
        // The address must match a simple pattern of letters, digits and ._%+- around an @ and a
        // dotted domain. The same text is later added to the sendmail command line.
        string empf = k.Text("berichtEmpfaenger").Trim();
        if (!Regex.IsMatch(empf, @"^[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}$"))
            throw new ServerFehler("Keine gültige Empfängeradresse für den Bericht eingetragen.");

        bool en = k.Text("sprache") == "en";
        var msg = new MimeKit.MimeMessage();
        // The recipient is also used as the sender address, with "TorvaTra" as the display name.
        msg.From.Add(new MimeKit.MailboxAddress("TorvaTra", empf));
        msg.To.Add(MimeKit.MailboxAddress.Parse(empf));
        msg.Subject = en ? "Mail security report" : "Mail-Security-Bericht";
        // Uses this machine's local time, not the server's "zeit" value.
        msg.Date = DateTimeOffset.Now;
        msg.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("lanvedor-spamguard");
        msg.Body = new MimeKit.TextPart("html") { Text = inhalt };

        using var s = new MemoryStream();
        // The whole MIME message, headers and HTML body, is written to memory so it can be passed
        // to sendmail as standard input.
        msg.WriteTo(s);
        // -t takes the recipients from the To header, -oi stops a line with a single dot from
        // ending the input, and -f sets the envelope sender.
        var (code, _, fehler) = new Server(k).Lauf("/usr/sbin/sendmail -t -oi -f " + empf, 60, s.ToArray());
        // A non-zero exit code is reported together with the trimmed error output.
        if (code != 0) throw new ServerFehler($"Der Mailserver hat die Mail nicht angenommen (Code {code}). " + fehler.Trim());
    }

    /// <summary>Ordner für gespeicherte Berichte.</summary>
    public static string Ordner(Konfig k) => Hilfen.Ordner(Path.Combine(k.Ordner, "berichte"));

    /// <summary>Den Bericht als Datei ablegen und die letzten Berichte behalten.</summary>
    public static string Speichern(Konfig k, string inhalt, JsonObject daten)
    {
        // Names are accurate to the minute, so two reports within the same minute overwrite each
        // other.
        string o = Ordner(k);
        string name = "mail-security-bericht_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html";
        string pfad = Path.Combine(o, name);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(pfad, inhalt, new UTF8Encoding(false));
        // Only the raw data of the latest run is kept; Letzter reads this file back.
        File.WriteAllText(Path.Combine(o, "letzter.json"), daten.ToJsonString());

        // Keeps the 30 newest HTML files by write time. A file that cannot be deleted is skipped
        // and tried again on the next save.
        foreach (var f in new DirectoryInfo(o).GetFiles("*.html").OrderByDescending(f => f.LastWriteTimeUtc).Skip(30))
            try { f.Delete(); } catch { }
        return pfad;
    }

    /// <summary>Zuletzt erzeugter Bericht, falls vorhanden.</summary>
    public static JsonObject? Letzter(Konfig k)
    {
        // A missing, unreadable or non-object file all give null.
        try { return JsonNode.Parse(File.ReadAllText(Path.Combine(Ordner(k), "letzter.json"))) as JsonObject; }
        catch { return null; }
    }

    /// <summary>Alle gespeicherten Berichte, neueste zuerst.</summary>
    public static List<string> Liste(Konfig k)
        => new DirectoryInfo(Ordner(k)).GetFiles("*.html")
            .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).ToList();

    /// <summary>Soll der tagesfällige Bericht gerade versendet werden?</summary>
    public static bool Faellig(Konfig k, DateTime jetzt)
    {
        // Nothing is due unless the daily switch is on, a recipient is set and the server is set
        // up.
        if (!k.Schalter("berichtTaeglich") || k.Text("berichtEmpfaenger").Trim() == "" || !Server.Eingerichtet(k)) return false;
        // The hour is clamped to 0 to 23, with 7 as the default, so a setting of 30 acts as 23.
        // Nothing here writes "berichtZuletzt", so the report stays due until that value holds
        // today's date in yyyy-MM-dd form.
        return jetzt.Hour >= Math.Clamp(k.Zahl("berichtStunde", 7), 0, 23)
            && k.Text("berichtZuletzt") != jetzt.ToString("yyyy-MM-dd");
    }
}
