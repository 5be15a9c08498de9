// STAND-IN for the Microsoft WebView2 runtime and its WinForms control (a renderer), so that
// TorvaTra runs under Mono, where the real control cannot load. It holds only the types and
// members that Hauptfenster uses. It renders nothing itself: Navigate serves the page through a
// plain loopback bridge at http://127.0.0.1:<TORVATRA_BRUECKE_PORT, default 47800>/, which a
// browser shows. Requests there go through the WebResourceRequested handlers as if they were for
// the navigated address; html answers get a short script that defines window.chrome.webview
// (postMessage → POST /nachricht → WebMessageReceived on the UI thread; PostWebMessageAsString →
// server-sent events on /ereignisse → 'message' listeners). NewWindowRequested and ProcessFailed
// are never raised, and AdditionalObjects is always empty (no file drops).
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Text;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive, FrameRenderProcessExited, GpuProcessExited
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "ersatz-bruecke";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        { Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers; }
        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        internal string Headers { get; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method) { Uri = uri; Method = method; }
        public string Uri { get; }
        public string Method { get; }
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest r) => Request = r;
        public CoreWebView2WebResourceRequest Request { get; }
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public sealed class CoreWebView2File
    {
        public string Path { get; } = "";
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string nachricht;
        internal CoreWebView2WebMessageReceivedEventArgs(string nachricht) => this.nachricht = nachricht;
        public string TryGetWebMessageAsString() => nachricht;
        public IReadOnlyList<object> AdditionalObjects { get; } = new List<object>();
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
        public string Uri { get; } = "";
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
        public string Reason { get; } = "";
        public int ExitCode { get; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public sealed class CoreWebView2
    {
        private const string Skript = "<script>(function(){var q=[],offen=false,h=[];"
            + "function s(t){fetch('/nachricht',{method:'POST',body:t});}"
            + "var es=new EventSource('/ereignisse');"
            + "es.onopen=function(){offen=true;q.splice(0).forEach(s);};"
            + "es.onmessage=function(m){h.forEach(function(f){f({data:m.data});});};"
            + "window.chrome=window.chrome||{};window.chrome.webview={"
            + "postMessage:function(t){if(offen)s(t);else q.push(t);},"
            + "addEventListener:function(n,f){if(n==='message')h.push(f);},"
            + "removeEventListener:function(n,f){h=h.filter(function(x){return x!==f;});}};})();</script>";

        private readonly Control steuer;
        private readonly List<string> filter = new();
        private readonly List<HttpListenerResponse> hoerer = new();
        private readonly BlockingCollection<string> ausgang = new();
        private HttpListener? netz;
        private Uri? seite;

        internal CoreWebView2(Control steuer, CoreWebView2Environment umgebung)
        {
            this.steuer = steuer;
            Environment = umgebung;
            new Thread(Verteilen) { IsBackground = true }.Start();
        }

        /// <summary>The bridge's address: where a browser shows the page.</summary>
        public static string Bruecke => "http://127.0.0.1:"
            + (System.Environment.GetEnvironmentVariable("TORVATRA_BRUECKE_PORT") is { Length: > 0 } p ? p : "47800") + "/";

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext kontext) => filter.Add(uri);

        public void Navigate(string uri)
        {
            var a = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, a);
            if (a.Cancel) return;
            seite = new Uri(uri);
            if (netz != null) return;
            netz = new HttpListener();
            netz.Prefixes.Add(Bruecke);
            netz.Start();
            new Thread(Annehmen) { IsBackground = true }.Start();
        }

        public void Reload() { }

        public void PostWebMessageAsString(string nachricht) => ausgang.Add(nachricht);

        internal void Ende() { try { netz?.Close(); } catch { } ausgang.CompleteAdding(); }

        private void Annehmen()
        {
            while (netz?.IsListening == true)
            {
                HttpListenerContext k;
                try { k = netz.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(_ => { try { Beantworten(k); } catch { try { k.Response.Abort(); } catch { } } });
            }
        }

        private void Beantworten(HttpListenerContext k)
        {
            string pfad = k.Request.Url!.AbsolutePath;
            if (pfad == "/nachricht" && k.Request.HttpMethod == "POST")
            {
                string text;
                using (var r = new StreamReader(k.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                steuer.BeginInvoke(new Action(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(text))));
                k.Response.StatusCode = 204;
                k.Response.Close();
                return;
            }
            if (pfad == "/ereignisse")
            {
                k.Response.ContentType = "text/event-stream";
                k.Response.Headers["Cache-Control"] = "no-store";
                k.Response.SendChunked = true;
                var kopf = Encoding.UTF8.GetBytes(": offen\n\n");
                k.Response.OutputStream.Write(kopf, 0, kopf.Length);
                k.Response.OutputStream.Flush();
                lock (hoerer) hoerer.Add(k.Response);
                return;
            }
            // Everything else is a page request, answered as if it were for the navigated address.
            var ziel = new Uri(seite!, k.Request.Url.PathAndQuery == "/" ? seite!.AbsolutePath : k.Request.Url.PathAndQuery).ToString();
            CoreWebView2WebResourceResponse? antwort = null;
            if (filter.Any(f => f.EndsWith("*") ? ziel.StartsWith(f.TrimEnd('*')) : ziel == f))
                steuer.Invoke(new Action(() =>
                {
                    var a = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(ziel, k.Request.HttpMethod));
                    WebResourceRequested?.Invoke(this, a);
                    antwort = a.Response;
                }));
            if (antwort == null) { k.Response.StatusCode = 404; k.Response.Close(); return; }
            k.Response.StatusCode = antwort.StatusCode;
            foreach (var zeile in antwort.Headers.Split('\n'))
            {
                int i = zeile.IndexOf(':');
                if (i > 0) k.Response.Headers[zeile.Substring(0, i).Trim()] = zeile.Substring(i + 1).Trim();
            }
            var inhalt = new MemoryStream();
            antwort.Content?.CopyTo(inhalt);
            var bytes = inhalt.ToArray();
            if (antwort.Headers.Contains("text/html"))
            {
                var html = Encoding.UTF8.GetString(bytes);
                int i = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                bytes = Encoding.UTF8.GetBytes(i >= 0 ? html.Insert(i + 6, Skript) : Skript + html);
            }
            k.Response.ContentLength64 = bytes.Length;
            k.Response.OutputStream.Write(bytes, 0, bytes.Length);
            k.Response.Close();
        }

        private void Verteilen()
        {
            foreach (var nachricht in ausgang.GetConsumingEnumerable())
            {
                var bytes = Encoding.UTF8.GetBytes("data: " + nachricht.Replace("\n", "\ndata: ") + "\n\n");
                lock (hoerer)
                    foreach (var h in hoerer.ToList())
                        try { h.OutputStream.Write(bytes, 0, bytes.Length); h.OutputStream.Flush(); }
                        catch { hoerer.Remove(h); }
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>The control: it shows only the bridge's address.</summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set { BackColor = value; Invalidate(); } }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? umgebung = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, umgebung ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "TorvaTra – " + CoreWebView2.Bruecke, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Ende();
            base.Dispose(disposing);
        }
    }
}
