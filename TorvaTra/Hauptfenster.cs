/*
 * Hosts a browser-based interface in a borderless Windows Forms window and connects it to the
 * Dienst instance created in the constructor. Page files are served from embedded "ui/" resources
 * under the fixed Adresse prefix. JSON messages from the page are split by Nachricht: those whose
 * "m" starts with "fenster." are handled on the UI thread, and all others go to dienst.Aufruf.
 * Replies and dienst events return through Senden, which marshals every send onto the UI thread.
 * The web control starts only when the window is first shown, so a tray start stays hidden with
 * just its notify icon. Closing the window hides it unless Beenden set wirklichBeenden first.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using TorvaTra.Kern;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorvaTra;

/// <summary>
/// The constructor passes this instance to Dienst, so the public members here (Beenden, Hinweis,
/// Sichtbar, Zustand, the dialog methods and the autostart members) are what Dienst can call back
/// into.
/// </summary>
internal sealed class Hauptfenster : Form, IHost
{
    /// <summary>
    /// The same prefix is the WebResourceRequested filter, so Datei answers every request under it,
    /// and it is the only navigation target allowed besides about: and data: URIs.
    /// </summary>
    private const string Adresse = "https://spamguard.example/";

    /// <summary>
    /// The control can be swapped for a new instance during startup retries and after a
    /// browser-process crash, so handlers must read this field at use time and not keep an older
    /// reference.
    /// </summary>
    private WebView2 web;
    /// <summary>
    /// A one-shot flag consumed by SetVisibleCore, so the first request to show the form for a tray
    /// start is turned into a hidden window that still has a handle.
    /// </summary>
    private bool unsichtbarStarten;
    private readonly Dienst dienst;
    private readonly NotifyIcon symbol = new();
    private readonly Menue menueFarben = new();
    private readonly FileSystemWatcher aufrufe;
    /// <summary>
    /// bereit becomes true when the page sends "fenster.bereit" and gates the resize, "gezeigt" and
    /// "seite" events; webGestartet guards WebStarten against double starts; ersteAnzeigeMax holds
    /// back maximizing until the first Nachvorn after a tray start.
    /// </summary>
    private bool bereit, wirklichBeenden, symbolHinweis, webGestartet, ersteAnzeigeMax;
    private Color akzent = Color.FromArgb(24, 200, 255);
    /// <summary>
    /// A page requested from the tray menu before the page was ready; it is handed out once in the
    /// "bereit" reply and then cleared.
    /// </summary>
    private string? ersteSeite;
    /// <summary>
    /// The last state that was not minimized, updated on each WM_SIZE; Nachvorn restores it when
    /// un-minimizing.
    /// </summary>
    private FormWindowState vorMin = FormWindowState.Maximized;
    /// <summary>
    /// Times of recent display crashes, used by AnzeigeAbgestuerzt to stop recovering after three
    /// crashes within two minutes.
    /// </summary>
    private readonly List<DateTime> abstuerze = [];

    // ---------- eigene Titelleiste ----------
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    /// <summary>
    /// Together with ReleaseCapture, this hands a mouse press on the page to the system move or
    /// resize loop (see Systemschleife).
    /// </summary>
    [DllImport("user32.dll")] private static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int i);
    [DllImport("user32.dll")] private static extern bool IsZoomed(nint h);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint h, int attr, ref int wert, int groesse);
    [DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(nint h, ref Raender r);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint h, int befehl);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// WM_NCCALCSIZE is intercepted to remove the standard frame, WM_NCLBUTTONDOWN with a hit-test
    /// code starts system dragging, and WM_SIZE triggers state tracking.
    /// </summary>
    private const int WM_NCCALCSIZE = 0x83, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 2, WM_SIZE = 5;
    /// <summary>
    /// Field order matters for marshalling: the margins struct is left, right, top, bottom, while
    /// the rectangle below is left, top, right, bottom, matching the two Win32 layouts.
    /// </summary>
    private struct Raender { public int l, r, o, u; }
    private struct Rechteck { public int l, o, r, u; }

    public Hauptfenster(bool imTray)
    {
        Text = "TorvaTra";
        // If extraction fails, Icon stays as the form default, and Infobereich falls back to
        // SystemIcons.Application when Icon is null.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        // S scales for DPI, and the result is clamped to the primary working area. At 144 DPI,
        // 1100 becomes 1650, which on a 1366-pixel-wide working area is cut to 1366.
        MinimumSize = new Size(
            Math.Min(S(1100), Screen.PrimaryScreen!.WorkingArea.Width),
            Math.Min(S(680), Screen.PrimaryScreen.WorkingArea.Height));
        StartPosition = FormStartPosition.Manual;

        Hilfen.Aufraeumen();
        // When TORVATRA_DATEN is set to a non-empty value, the license registry replacement points
        // at a JSON file under Hilfen.Daten.
        if (Environment.GetEnvironmentVariable("TORVATRA_DATEN") is { Length: > 0 })
            Lizenz.RegistryErsatz = Path.Combine(Hilfen.Daten, "lizenz-testprofil.json");

        // Dienst must exist before the next lines, because they read settings through dienst.K.
        dienst = new Dienst(this);
        // The "fensterBeimStart" switch overrides a tray start, so the window opens normally.
        if (imTray && dienst.K.Schalter("fensterBeimStart", false)) imTray = false;
        AutostartReparieren();

        var hg = dienst.K.Text("hgFarbe", "");
        // The background is set before the WebView2 is created, so the control gets the same
        // DefaultBackgroundColor; an empty stored value uses the built-in default.
        BackColor = Farbe(hg.Length > 0 ? hg : "#070d16");

        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(web);

        // Bounds are placed before the handle exists; Lage also decides whether maximizing happens
        // now or on the first Nachvorn.
        Lage(imTray);
        // Every Dienst event string is forwarded unchanged through Senden; Senden filters the
        // "beenden", "zustand" and "arbeit" prefixes.
        dienst.Ereignis += Senden;
        Infobereich();

        try
        {
            Directory.CreateDirectory(Start.Aufrufordner);
            // Files left over from before this start are deleted so they are not handled as new
            // requests; failures for single files are ignored.
            foreach (var alt in Directory.GetFiles(Start.Aufrufordner)) { try { File.Delete(alt); } catch { } }
            // Only file-name changes are watched, which covers new files and renames into the
            // folder. Both handlers skip events until the handle exists, because BeginInvoke needs
            // it, and they marshal AufrufLesen onto the UI thread. If any step fails, aufrufe
            // stays null.
            aufrufe = new FileSystemWatcher(Start.Aufrufordner, "*.json")
            {
                EnableRaisingEvents = true,
                NotifyFilter = NotifyFilters.FileName
            };
            aufrufe.Renamed += (_, e) => { if (IsHandleCreated) try { BeginInvoke(() => AufrufLesen(e.FullPath)); } catch { } };
            aufrufe.Created += (_, e) => { if (IsHandleCreated) try { BeginInvoke(() => AufrufLesen(e.FullPath)); } catch { } };
        }
        catch { }

        dienst.TaktStarten();
        // The license is checked once right away and then every 24 hours, and each result is
        // reported under "lizenz". Exceptions are swallowed so the loop keeps running. IsDisposed
        // is checked only after each delay.
        _ = Task.Run(async () =>
        {
            while (!IsDisposed)
            {
                try { dienst.Melden("lizenz", await dienst.Lizenz.Nachpruefen()); } catch { }
                await Task.Delay(TimeSpan.FromHours(24));
            }
        });
        // Only a visible start loads the web content on Load; a tray start waits until Nachvorn
        // calls WebStarten.
        Load += async (_, _) => { if (!imTray) await WebStarten(); };
        FormClosing += Schliessen;

        if (imTray)
        {
            unsichtbarStarten = true;
        }
        else
        {
            Shown += (_, _) => Nachvorn();
        }
    }

    protected override void SetVisibleCore(bool value)
    {
        // Only the first request to become visible is changed. The handle is created so
        // BeginInvoke from the watcher and from Senden works while hidden, and later Show calls
        // pass through unchanged.
        if (unsichtbarStarten && value)
        {
            unsichtbarStarten = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    private static Color Farbe(string hex)
    {
        // The fallback RGB 7, 13, 22 is the same colour as the default hex "#070d16" used
        // elsewhere, so bad input looks like the default.
        try { return ColorTranslator.FromHtml(hex); } catch { return Color.FromArgb(7, 13, 22); }
    }

    private bool En => dienst.K.Text("sprache", "") == "en";
    /// <summary>
    /// Scales a 96-DPI pixel value by the horizontal DPI of the screen device context. At 120 DPI,
    /// 680 becomes 850.
    /// </summary>
    private int S(int px) { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(px * g.DpiX / 96.0); }

    /// <summary>Holt einen Auftrag aus dem Aufrufordner und holt das Fenster bei Bedarf nach vorn.</summary>
    private void AufrufLesen(string pfad)
    {
        try
        {
            // A short pause gives the writer time to finish; if reading or parsing still fails,
            // the catch swallows it and the file stays in the folder.
            Thread.Sleep(30);
            var auftrag = JsonNode.Parse(File.ReadAllText(pfad));
            try { File.Delete(pfad); } catch { }
            // The window is brought forward unless "zeigen" is exactly false; a missing key also
            // shows it, while a non-boolean value throws and is ignored.
            if (auftrag?["zeigen"]?.GetValue<bool>() != false) Nachvorn();
        }
        catch { }
    }

    private void Lage(bool imTray)
    {
        var arbeit = Screen.PrimaryScreen!.WorkingArea;
        // The default size is 88% of the working area, at least the scaled minimum and never more
        // than the area. On 1920x1040 at 96 DPI: b = 1689, h = 915, centred at x offset 115 and y
        // offset 62.
        int b = Math.Min(arbeit.Width, Math.Max(S(1100), arbeit.Width * 88 / 100));
        int h = Math.Min(arbeit.Height, Math.Max(S(680), arbeit.Height * 88 / 100));
        var zentriert = new Rectangle(arbeit.X + (arbeit.Width - b) / 2, arbeit.Y + (arbeit.Height - h) / 2, b, h);
        try
        {
            // A saved "fenster" entry wins only if it overlaps some screen's working area and
            // meets MinimumSize; missing or invalid fields throw, and the default stays.
            if (dienst.K.Alle()["fenster"] is JsonObject f)
            {
                var gemerkt = new Rectangle((int)f["x"]!, (int)f["y"]!, (int)f["b"]!, (int)f["h"]!);
                if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(gemerkt)) &&
                    gemerkt.Width >= MinimumSize.Width && gemerkt.Height >= MinimumSize.Height)
                    zentriert = gemerkt;
            }
        }
        catch { }
        Bounds = zentriert;
        // For a tray start the window is not maximized while hidden; Nachvorn does that on the
        // first show.
        if (imTray) ersteAnzeigeMax = true;
        else WindowState = FormWindowState.Maximized;
    }

    /// <summary>Baut die Anzeige auf, sobald das Fenster zum ersten Mal zu sehen ist.</summary>
    private async Task WebStarten()
    {
        if (webGestartet) return;
        // The flag is set before the first await, so a second call from Load or Nachvorn during
        // startup returns at once.
        webGestartet = true;
        try { await WebStartenEinmal(); }
        catch (Exception ex)
        {
            // Ohne Neuversuch bliebe das Fenster danach unbegrenzt leer stehen.
            Hilfen.Log("start.log", "WebView2 nicht gestartet: " + ex.Message);
            // Resetting the flag lets the next Nachvorn try again.
            webGestartet = false;
            if (Visible && !IsDisposed)
                MessageBox.Show(this,
                    En ? "The window could not start yet (Windows is still busy). Please open TorvaTra again in a moment."
                       : "Das Fenster konnte noch nicht starten (Windows ist noch beschäftigt). Öffne TorvaTra bitte gleich noch einmal.",
                    "TorvaTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
            if (Visible && !IsDisposed) Hide();
        }
    }

    private async Task WebStartenEinmal()
    {
        string? laufzeit = null;
        // An empty or failing version query means no WebView2 runtime; the method then only offers
        // the download page and returns normally.
        try { laufzeit = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
        if (string.IsNullOrEmpty(laufzeit))
        {
            if (MessageBox.Show(this, En
                    ? "TorvaTra needs the Microsoft WebView2 runtime. It comes with Windows 11 and is free for Windows 10.\n\nOpen the download page now?"
                    : "TorvaTra braucht die Microsoft WebView2-Laufzeit. Sie ist bei Windows 11 dabei und für Windows 10 kostenlos.\n\nJetzt die Downloadseite öffnen?",
                    "TorvaTra", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Oeffnen("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
            return;
        }
        string profil = Path.Combine(Hilfen.Lokal, "WebView2");
        int versuch = 1;
        // Up to four attempts are made. The exception filter lets the fourth failure escape to
        // WebStarten. Waits grow as 1500, 3000 and 4500 ms, and each retry uses a freshly created
        // control that is added before the old one is removed and disposed.
        while (true)
        {
            try
            {
                // The browser profile lives in the WebView2 folder under Hilfen.Lokal; the
                // argument fixes the Accept-Language order and OS single sign-on is turned off.
                var umgebung = await CoreWebView2Environment.CreateAsync(null, profil,
                    new CoreWebView2EnvironmentOptions("--accept-lang=de-DE,de,en-US,en") { AllowSingleSignOnUsingOSPrimaryAccount = false });
                await web.EnsureCoreWebView2Async(umgebung);
                break;
            }
            catch (Exception ex) when (versuch < 4 && !IsDisposed)
            {
                Hilfen.Log("start.log", $"WebView2 Versuch {versuch}: {ex.Message}");
                await Task.Delay(1500 * versuch);
                var neu = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                var alt = web; Controls.Add(neu); web = neu; Controls.Remove(alt);
                try { alt.Dispose(); } catch { }
            }
            versuch++;
        }
        var kern = web.CoreWebView2;
        bool entwickler = Environment.GetEnvironmentVariable("TORVATRA_ENTWICKLER") == "1";
        // Context menus and developer tools are enabled only when TORVATRA_ENTWICKLER is exactly
        // "1".
        kern.Settings.AreDefaultContextMenusEnabled = entwickler;
        kern.Settings.AreDevToolsEnabled = entwickler;
        kern.Settings.IsStatusBarEnabled = false;
        kern.Settings.IsZoomControlEnabled = false;
        kern.Settings.AreBrowserAcceleratorKeysEnabled = false;
        kern.Settings.IsGeneralAutofillEnabled = false;
        kern.Settings.IsPasswordAutosaveEnabled = false;
        kern.AddWebResourceRequestedFilter(Adresse + "*", CoreWebView2WebResourceContext.All);
        kern.WebResourceRequested += Datei;
        kern.WebMessageReceived += Nachricht;
        // The page can never open a new window; only URIs with the second allowed prefix are
        // passed to Oeffnen, and all others are dropped.
        kern.NewWindowRequested += (_, e) => { e.Handled = true; if (e.Uri.StartsWith("https://tools.example/")) Oeffnen(e.Uri); };
        kern.NavigationStarting += (_, e) =>
        {
            // Navigation away from Adresse is cancelled; links with the second allowed prefix open
            // outside through Oeffnen instead.
            if (!e.Uri.StartsWith(Adresse) && !e.Uri.StartsWith("about:") && !e.Uri.StartsWith("data:"))
            {
                e.Cancel = true;
                if (e.Uri.StartsWith("https://tools.example/")) Oeffnen(e.Uri);
            }
        };
        // Stürzt die Anzeige ab (z. B. ein Grafikfehler), bleibt sonst ein leeres Fenster stehen.
        kern.ProcessFailed += AnzeigeAbgestuerzt;
        // This address lies under Adresse, so Datei serves it from the embedded resources.
        kern.Navigate("https://spamguard.example/index.html");
    }

    /// <summary>Baut eine abgestürzte Anzeige neu auf oder lädt sie neu.</summary>
    private void AnzeigeAbgestuerzt(object? s, CoreWebView2ProcessFailedEventArgs e)
    {
        Hilfen.Log("start.log", $"Anzeige abgestuerzt: {e.ProcessFailedKind} {e.Reason} {e.ExitCode}");
        // The failure kind is copied out of the event arguments before the work is queued onto the
        // UI thread.
        var art = e.ProcessFailedKind;
        try { BeginInvoke(async () =>
        {
            if (IsDisposed) return;
            // At most three recoveries are allowed in any two-minute window. With crashes at 0:00,
            // 0:30 and 1:00, a fourth at 1:30 is only logged; once older entries pass two minutes,
            // they are removed and recovery works again.
            abstuerze.RemoveAll(t => (DateTime.Now - t).TotalMinutes > 2);
            if (abstuerze.Count >= 3) { Hilfen.Log("start.log", "Zu viele Abstuerze, kein weiterer Neustart."); return; }
            abstuerze.Add(DateTime.Now);
            // The page must report "bereit" again before resize, "gezeigt" and "seite" events go
            // to it.
            bereit = false;
            if (art == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                // Ohne Browserprozess ist das Steuerelement unbrauchbar und wird ersetzt.
                await Task.Delay(1000);
                var neu = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                var alt = web;
                Controls.Add(neu); web = neu; Controls.Remove(alt);
                try { alt.Dispose(); } catch { }
                // The flag is reset so WebStarten runs its full startup on the new control.
                // Failure kinds not listed below only get logged and counted.
                webGestartet = false;
                await WebStarten();
            }
            else if (art == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                art == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive ||
                art == CoreWebView2ProcessFailedKind.FrameRenderProcessExited ||
                art == CoreWebView2ProcessFailedKind.GpuProcessExited)
            {
                // Der Controller ist noch gültig; ein Neuladen genügt.
                await Task.Delay(500);
                try { web.CoreWebView2?.Reload(); } catch { }
            }
        }); } catch { }
    }

    private void Datei(object? s, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The URL path maps to a resource named "ui/" plus that path, compared exactly after
        // turning backslashes into slashes. "/js/app.js" finds "ui/js/app.js", and an empty path
        // means "index.html"; no match gives 404.
        string pfad = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        if (pfad == "") pfad = "index.html";
        var asm = typeof(Hauptfenster).Assembly;
        string? voll = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.Replace('\\', '/') == "ui/" + pfad);
        if (voll == null)
        {
            e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The content type comes only from the file extension, and no-store makes WebView2 fetch
        // each file from the assembly again.
        string typ = Path.GetExtension(pfad).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".ico" => "image/x-icon",
            _ => "application/octet-stream"
        };
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(asm.GetManifestResourceStream(voll), 200, "OK",
            $"Content-Type: {typ}\nCache-Control: no-store");
    }

    private void Nachricht(object? s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var beigefuegt = e.AdditionalObjects;
        // Messages with attached objects are file drops. Paths of CoreWebView2File objects go back
        // to the page as a "gezogen" event with the optional "ziel" from the message text.
        if (beigefuegt is { Count: > 0 })
        {
            var dateien = beigefuegt.OfType<CoreWebView2File>().Select(f => f.Path).ToList();
            string? ziel = null;
            try { ziel = (JsonNode.Parse(e.TryGetWebMessageAsString()) as JsonObject)?["ziel"]?.GetValue<string?>(); } catch { }
            Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "gezogen", d = new { dateien, ziel } }));
            return;
        }
        string roh;
        try { roh = e.TryGetWebMessageAsString(); } catch { return; }
        JsonObject b;
        try { b = JsonNode.Parse(roh)!.AsObject(); } catch { return; }
        string m = (string?)b["m"] ?? "";
        // The eight-character prefix is cut off, so "fenster.max" becomes "max". The reply echoes
        // "id" (0 if missing) with ok = true and the result in "r".
        if (m.StartsWith("fenster."))
        {
            long id = (long?)b["id"] ?? 0;
            var antwort = Fenster(m[8..], b["p"] as JsonObject ?? new JsonObject());
            Senden(System.Text.Json.JsonSerializer.Serialize(new { id, ok = true, r = antwort }));
        }
        else _ = Task.Run(async () => { var a = await dienst.Aufruf(roh); Senden(a); });
    }

    /// <summary>
    /// Callable from any thread. Prefix checks work on the raw JSON text, so they match only when
    /// "e" is the first property and no whitespace comes before it. Messages sent before the web
    /// starts are dropped, not queued.
    /// </summary>
    private void Senden(string json)
    {
        if (IsDisposed) return;
        // The "beenden" event closes the program and is not forwarded to the page.
        if (json.StartsWith("{\"e\":\"beenden\"")) { try { BeginInvoke(Beenden); } catch { } return; }
        // Zustandswechsel aktualisieren auch den Text des Symbols im Infobereich.
        if (json.StartsWith("{\"e\":\"zustand\"") || json.StartsWith("{\"e\":\"arbeit\""))
        {
            try { BeginInvoke(SymbolText); } catch { }
        }
        try { BeginInvoke(() => { if (!IsDisposed && webGestartet) web.CoreWebView2?.PostWebMessageAsString(json); }); } catch { }
    }

    private object? Fenster(string was, JsonObject p)
    {
        switch (was)
        {
            // The reply includes any page requested while the page was not ready, and that request
            // is cleared so it is delivered only once.
            case "bereit":
                bereit = true;
                var seite = ersteSeite; ersteSeite = null;
                return new { vollbild = WindowState == FormWindowState.Maximized, seite };
            case "min": WindowState = FormWindowState.Minimized; break;
            case "max": WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; break;
            case "zu": Close(); break;
            case "beenden": Beenden(); break;
            case "ziehen": Systemschleife(HTCAPTION); break;
            case "groesse":
                // Edge names map to hit-test codes; an unknown or missing value gives 0, which
                // Systemschleife ignores.
                int ht = (string?)p["r"] switch { "l" => 10, "r" => 11, "o" => 12, "lo" => 13, "ro" => 14, "u" => 15, "lu" => 16, "ru" => 17, _ => 0 };
                Systemschleife(ht);
                break;
            case "farbe":
                if (p["akzent"]?.GetValue<string?>() is { Length: > 0 } a) akzent = Farbe(a);
                BackColor = Farbe((string?)p["hg"] ?? "#070d16");
                web.DefaultBackgroundColor = BackColor;
                // The background is saved as "hgFarbe", which the constructor reads at the next
                // start; the accent is changed only when a non-empty value is given.
                dienst.K.Setzen("hgFarbe", (string?)p["hg"] ?? "#070d16");
                break;
            case "zwischenablage":
                try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { return ""; }
            case "zwischenablageSetzen":
                // Returns true on success and false if the clipboard call fails; a missing "text"
                // sets a single space.
                try { Clipboard.SetText((string?)p["text"] ?? " "); return true; } catch { return false; }
        }
        return new { vollbild = WindowState == FormWindowState.Maximized };
    }

    /// <summary>Übergibt den Ziehvorgang an die Systemführung.</summary>
    private void Systemschleife(int ht)
    {
        // A maximized window can still be dragged by its caption but cannot be resized; code 0
        // does nothing.
        if (ht == 0 || (WindowState == FormWindowState.Maximized && ht != HTCAPTION)) return;
        ReleaseCapture();
        // Releasing capture first lets the simulated non-client press start the system move or
        // resize loop as if the real frame had been pressed.
        SendMessage(Handle, WM_NCLBUTTONDOWN, ht, 0);
    }

    // ---------- eigener Fensterrand ----------
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Abgerundete Fensterecken (DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_ROUND).
        int rund = 2;
        DwmSetWindowAttribute(Handle, 33, ref rund, 4);
        // By the margins field order, only the top edge of the frame is extended into the client
        // area, by one pixel.
        var r = new Raender { l = 0, r = 0, o = 1, u = 0 };
        DwmExtendFrameIntoClientArea(Handle, ref r);
    }

    protected override void WndProc(ref Message m)
    {
        // Answering this message with 0 and without calling base makes the whole window the client
        // area, so no standard frame or caption is drawn.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            if (IsZoomed(Handle))
            {
                // Im Vollbild darf der Client nicht über den sichtbaren Bildschirm hinausragen.
                var r = Marshal.PtrToStructure<Rechteck>(m.LParam);
                // When maximized, each side is moved inward by the sum of two system metrics, so
                // the client area fits the visible screen.
                int seiten = GetSystemMetrics(32) + GetSystemMetrics(92), hoehe = GetSystemMetrics(33) + GetSystemMetrics(92);
                r.l += seiten; r.r -= seiten; r.o += hoehe; r.u -= hoehe;
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
        if (m.Msg == WM_SIZE && WindowState != FormWindowState.Minimized) vorMin = WindowState;
        // Once the page is ready, every resize reports whether the window is now maximized.
        if (m.Msg == WM_SIZE && bereit)
            Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "fenster", d = new { vollbild = WindowState == FormWindowState.Maximized } }));
    }

    // ---------- Symbol im Infobereich ----------
    /// <summary>Holt das Programm wieder in den Vordergrund – immer aus dem Haupt-Thread heraus.</summary>
    private void Nachvorn()
    {
        // Show comes first so the deferred maximize and the restore from minimized apply to a
        // visible window.
        Show();
        // Beim ersten Zeigen nach einem Start im Infobereich öffnet das Programm im Vollbild.
        if (ersteAnzeigeMax) { ersteAnzeigeMax = false; WindowState = FormWindowState.Maximized; }
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized) WindowState = vorMin;
        // The show command depends on whether the window is maximized; turning TopMost on and off
        // raises the window in z-order without leaving it topmost.
        ShowWindow(Handle, IsZoomed(Handle) ? 3 : 9);
        TopMost = true; TopMost = false;
        SetForegroundWindow(Handle);
        Activate(); BringToFront();
        // The first show after a tray start starts the web content; later shows only notify a
        // ready page.
        if (!webGestartet) _ = WebStarten();
        else if (bereit) Senden("{\"e\":\"gezeigt\",\"d\":null}");
    }

    private void Seite(string was)
    {
        Nachvorn();
        // Vor dem Laden hat die Anzeige noch keinen Ereignis-Empfänger; sie holt die
        // ausstehende Startseite dann bei "bereit" selbst ab.
        if (bereit) Senden(System.Text.Json.JsonSerializer.Serialize(new { e = "seite", d = was }));
        else ersteSeite = was;
    }

    /// <summary>
    /// Schreibt den aktuellen Zustand in den Text des Symbols (höchstens 127 Zeichen).
    /// </summary>
    private void SymbolText()
    {
        try
        {
            // The tooltip text is built from the "server", "serverOk", "host" and "check" values.
            // With a server set and serverOk not false, the host is shown; with serverOk false, an
            // error word is shown. The result is cut to 127 characters.
            var z = dienst.ZustandDaten();
            string text = "TorvaTra";
            if ((bool?)z["server"] == true)
                text += "\n" + (En ? "Server: " : "Server: ")
                       + ((bool?)z["serverOk"] == false ? (En ? "error" : "Fehler") : (string)z["host"]!);
            if ((string?)z["check"] is { Length: > 0 } letzter)
                text += "\n" + (En ? "Last check: " : "Letzter Check: ") + letzter;
            symbol.Text = text.Length > 127 ? text[..127] : text;
        }
        catch { }
    }

    private void Infobereich()
    {
        symbol.Icon = Icon ?? SystemIcons.Application;
        symbol.Text = "TorvaTra";
        // The menu is rebuilt on each right-click, so language and colours match the current
        // settings.
        var menue = Menue.Neu(menueFarben);
        symbol.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            bool a = En;
            menueFarben.Hg = BackColor; menueFarben.Akzent = akzent;
            menue.Items.Clear();
            menue.Items.Add(Menue.Eintrag(a ? "Open TorvaTra" : "TorvaTra öffnen", (_, _) => Nachvorn(), true));
            menue.Items.Add(new ToolStripSeparator());
            // The spam check runs on the thread pool; failures are shown through Hinweis instead
            // of being thrown on the UI thread.
            menue.Items.Add(Menue.Eintrag(a ? "Run spam check now" : "Spam-Check jetzt", (_, _) => Task.Run(async () =>
            {
                try { await dienst.SpamCheck(true); }
                catch (Exception ex) { Hinweis("TorvaTra", ex.Message, false); }
            })));
            menue.Items.Add(Menue.Eintrag(a ? "Block addresses from clipboard" : "Adressen aus Zwischenablage sperren", (_, _) => Ablage(false)));
            menue.Items.Add(Menue.Eintrag(a ? "Unblock addresses from clipboard" : "Adressen aus Zwischenablage freigeben", (_, _) => Ablage(true)));
            menue.Items.Add(Menue.Eintrag(a ? "Create mail security report" : "Mail-Security-Bericht erstellen", (_, _) => Seite("bericht")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(a ? "Check connection" : "Verbindung prüfen", (_, _) => Seite("verbindung")));
            menue.Items.Add(Menue.Eintrag(a ? "Settings" : "Einstellungen", (_, _) => Seite("einstellungen")));
            menue.Items.Add(Menue.Eintrag(a ? "Check for updates" : "Nach Updates suchen", (_, _) => Seite("update")));
            menue.Items.Add(Menue.Eintrag(a ? "Help" : "Hilfe", (_, _) => Seite("hilfe")));
            menue.Items.Add(new ToolStripSeparator());
            menue.Items.Add(Menue.Eintrag(a ? "Quit" : "Beenden", (_, _) => Beenden()));
            var klick = Cursor.Position;
            var arbeit = Screen.FromPoint(klick).WorkingArea;
            var groesse = menue.GetPreferredSize(Size.Empty);
            // Das Menue sitzt ueber dem Klickpunkt und wird auf den Arbeitsbereich geklemmt.
            int mx = Math.Max(arbeit.Left, Math.Min(klick.X, arbeit.Right - groesse.Width));
            int my = klick.Y - groesse.Height >= arbeit.Top ? klick.Y - groesse.Height : klick.Y;
            my = Math.Max(arbeit.Top, Math.Min(my, arbeit.Bottom - groesse.Height));
            SetForegroundWindow(menue.Handle);
            menue.Show(new Point(mx, my));
        };
        symbol.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A left click hides the window only when it is visible, not minimized and in the
            // foreground; otherwise it brings the window forward.
            if (Visible && WindowState != FormWindowState.Minimized && GetForegroundWindow() == Handle) Hide();
            else Nachvorn();
        };
        symbol.BalloonTipClicked += (_, _) => Nachvorn();
        symbol.Visible = true;
        SymbolText();
    }

    private void Ablage(bool freigeben)
    {
        string text;
        // The clipboard is read on the UI thread; only the processing by dienst.Zwischenablage
        // runs on the thread pool.
        try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; } catch { text = ""; }
        Task.Run(async () =>
        {
            try { await dienst.Zwischenablage(text, freigeben); }
            catch (Exception ex) { Hinweis("TorvaTra", ex.Message, false); }
        });
    }

    private void Schliessen(object? s, FormClosingEventArgs e)
    {
        // A user close hides the window when the "imHintergrund" switch is on, which is the
        // default. The one-time hint is limited by symbolHinweis for this run and by the saved
        // "trayGezeigt" setting across runs.
        if (!wirklichBeenden && e.CloseReason == CloseReason.UserClosing && dienst.K.Schalter("imHintergrund", true))
        {
            e.Cancel = true;
            LageMerken();
            Hide();
            if (!symbolHinweis && !dienst.K.Schalter("trayGezeigt", false))
            {
                symbolHinweis = true;
                dienst.K.Setzen("trayGezeigt", true);
                Hinweis("TorvaTra", En
                    ? "TorvaTra keeps running here and checks your mailboxes. Right-click the icon to quit."
                    : "TorvaTra läuft hier weiter und prüft die Postfächer. Rechtsklick auf das Symbol zum Beenden.", true);
            }
            return;
        }
        // Real shutdown: Dienst is ended, the tray icon and watcher are released, and a visible
        // window's position is saved.
        dienst.Ende();
        symbol.Visible = false;
        symbol.Dispose(); aufrufe?.Dispose();
        if (Visible) LageMerken();
    }

    public void Beenden()
    {
        // The flag makes Schliessen let the close go through even for a user close while
        // background mode is on.
        wirklichBeenden = true;
        symbol.Visible = false;
        Close();
    }

    // ---------- Vollbild und Lage ----------
    private void LageMerken()
    {
        try
        {
            if (WindowState == FormWindowState.Minimized) return;
            // RestoreBounds keeps the normal size of a maximized window; a minimized window saves
            // nothing and leaves the old entry. Lage reads the value back at the next start.
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            dienst.K.Setzen("fenster", new JsonObject { ["x"] = b.X, ["y"] = b.Y, ["b"] = b.Width, ["h"] = b.Height });
        }
        catch { }
    }

    // ---------- Autostart ----------
    private const string RunSchluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string Exe => Environment.ProcessPath ?? Application.ExecutablePath;

    public void Oeffnen(string ziel)
    {
        // Mono's shell execute opens nothing on Linux; xdg-open does it there.
        try { Process.Start(new ProcessStartInfo(ziel) { UseShellExecute = true }); }
        catch { try { Process.Start("xdg-open", "\"" + ziel + "\""); } catch { } }
    }

    public void Autostart(bool an)
    {
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunSchluessel)!;
            // The quoted executable path with "--tray" is written to the current user's Run key
            // under the value "TorvaTra".
            if (an) run.SetValue("TorvaTra", $"\"{Exe}\" --tray");
            else run.DeleteValue("TorvaTra", false);
        }
        catch { }
    }

    /// <summary>
    /// Ergänzt einen vorhandenen Autostart-Eintrag, dem der Start im Infobereich fehlt.
    /// </summary>
    private void AutostartReparieren()
    {
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunSchluessel);
            var wert = run?.GetValue("TorvaTra") as string;
            // Only an existing entry without "--tray" is rewritten, which also updates it to the
            // current Exe path; a missing entry stays missing.
            bool ungueltig = wert != null && !wert.Contains("--tray");
            if (ungueltig) Autostart(true);
        }
        catch { }
    }

    public bool AutostartAn
    {
        get
        {
            try
            {
                using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunSchluessel);
                // Any value named "TorvaTra" counts as enabled, whatever its command line; errors
                // count as disabled.
                return run?.GetValue("TorvaTra") != null;
            }
            catch { return false; }
        }
    }

    public void Hinweis(string titel, string text, bool ok)
    {
        // Eigenes Meldefenster; gelingt es nicht, bleibt die Sprechblase des Infobereichs.
        try
        {
            BeginInvoke(() =>
            {
                try
                {
                    // Callable from any thread. Meldefenster gets at most 400 characters; if it
                    // throws, the balloon tip gets the full text, with an empty text replaced by a
                    // space.
                    Meldefenster.Zeigen(dienst.K.Text("design", "lanvedor"), titel, text.Length > 400 ? text[..400] : text, ok, Icon, Nachvorn);
                }
                catch
                {
                    try { symbol.ShowBalloonTip(5000, titel, text == "" ? " " : text, ok ? ToolTipIcon.Info : ToolTipIcon.Warning); }
                    catch { }
                }
            });
        }
        catch { }
    }

    /// <summary>Ist das Programmfenster gerade wirklich sichtbar?</summary>
    public bool Sichtbar
    {
        get
        {
            // Runs synchronously on the UI thread; it is also false while the page has not
            // reported ready or when Invoke fails.
            try { return (bool)Invoke(() => Visible && WindowState != FormWindowState.Minimized && bereit); }
            catch { return false; }
        }
    }

    /// <summary>Aktualisiert den Text des Symbols im Infobereich.</summary>
    public void Zustand()
    {
        try { BeginInvoke(SymbolText); } catch { }
    }

    public string[]? DateienWaehlen(string filter, bool mehrere)
    {
        // Dialogs run on the UI thread through Invoke, with this form as owner. An empty filter
        // uses the built-in mail filter, and cancel returns null.
        return (string[]?)Invoke(() =>
        {
            using var d = new OpenFileDialog
            {
                Filter = filter == "" ? (En ? "Mails|*.eml;*.msg;*.txt|All files|*.*" : "Mails|*.eml;*.msg;*.txt|Alle Dateien|*.*") : filter,
                Multiselect = mehrere,
                CheckFileExists = true
            };
            return d.ShowDialog(this) == DialogResult.OK ? d.FileNames : null;
        })!;
    }

    public string? DateiSpeichern(string filter, string name)
    {
        return (string?)Invoke(() =>
        {
            // The dialog asks before overwriting and adds the filter's extension; cancel returns
            // null.
            using var d = new SaveFileDialog { Filter = filter, FileName = name, OverwritePrompt = true, AddExtension = true };
            // Berichte landen standardmäßig in den Dokumenten.
            try { d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); } catch { }
            return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
        });
    }

    public string? OrdnerWaehlen(string vorschlag)
    {
        return (string?)Invoke(() =>
        {
            using var d = new FolderBrowserDialog
            {
                Description = "TorvaTra",
                ShowNewFolderButton = true
            };
            // The suggestion is preselected only if it is non-empty and the folder exists; cancel
            // returns null.
            try { if (vorschlag != "" && Directory.Exists(vorschlag)) d.SelectedPath = vorschlag; } catch { }
            return d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        });
    }
}
