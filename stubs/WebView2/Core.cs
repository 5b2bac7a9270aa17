// Stand-in for Microsoft Edge WebView2's Microsoft.Web.WebView2.Core, which needs Edge's WebView2
// runtime on Windows. Here the page runs in Debian's Chromium, driven through its DevTools protocol
// (Devtools.cs). Only the members the launcher calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        // There is no loader library to load here; the folder is only kept.
        static string carpetaCargador;
        internal readonly string Navegador, Datos, Argumentos;

        CoreWebView2Environment(string navegador, string datos, string argumentos)
        {
            Navegador = navegador; Datos = datos; Argumentos = argumentos;
        }

        public static void SetLoaderDllFolderPath(string folderPath) { carpetaCargador = folderPath; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // A given browserExecutableFolder is searched for a chromium or chromium-browser file
            // instead of a fixed-version WebView2 runtime; with none given, each PATH directory is
            // tried in order.
            var carpetas = browserExecutableFolder != null ? new[] { browserExecutableFolder }
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            var navegador = carpetas.SelectMany(c => new[] { "chromium", "chromium-browser" }.Select(n => Path.Combine(c, n)))
                .FirstOrDefault(File.Exists);
            if (navegador == null) throw new WebView2RuntimeNotFoundException("Chromium was not found");
            // With no user data folder given, this stub uses one named WebView2 under the system
            // temp folder, shared by every program that runs it, whereas WebView2 creates a folder
            // named after the executable beside it.
            return Task.FromResult(new CoreWebView2Environment(navegador,
                userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"),
                options != null ? options.AdditionalBrowserArguments : null));
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        /// <summary>
        /// True by default here, while WebView2 starts with password autosave off; this setting,
        /// like IsStatusBarEnabled and IsGeneralAutofillEnabled, is never handed to Chromium, so
        /// these three have no effect.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }
        public string WebMessageAsJson { get; private set; }
    }

    public class CoreWebView2
    {
        // Defines window.chrome.webview in every document before its own scripts; the settings
        // Chromium can honour are read from window.__ajustesWebView2 when each event happens.
        const string Arranque = @"(function(){
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(m){window.__webview(JSON.stringify(m));}};
function a(){return window.__ajustesWebView2||{};}
addEventListener('contextmenu',function(e){if(a().menus===false)e.preventDefault();},true);
addEventListener('wheel',function(e){if(e.ctrlKey&&a().zoom===false)e.preventDefault();},{capture:true,passive:false});
addEventListener('keydown',function(e){var k=e.key,c=e.ctrlKey||e.metaKey;
if(a().zoom===false&&c&&(k=='+'||k=='-'||k=='='||k=='0'))e.preventDefault();
if(a().devtools===false&&(k=='F12'||c&&e.shiftKey&&(k=='I'||k=='J'||k=='C')))e.preventDefault();
if(a().teclas===false&&(k=='F5'||k=='F3'||c&&'rfpgsun'.indexOf(k.toLowerCase())>=0))e.preventDefault();},true);
})();";

        readonly Devtools cdp;
        readonly string sesion, pagina;
        readonly Control control;
        readonly Dictionary<string, string> carpetas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        CoreWebView2(Devtools cdp, string sesion, string pagina, Control control)
        {
            this.cdp = cdp; this.sesion = sesion; this.pagina = pagina; this.control = control;
            Settings = new CoreWebView2Settings();
        }

        // Takes over the page target: the message bridge, navigation checks and new windows.
        internal static async Task<CoreWebView2> Toma(Devtools cdp, string pagina, Control control)
        {
            var sesion = (string)(await cdp.Manda("Target.attachToTarget",
                new Dictionary<string, object> { { "targetId", pagina }, { "flatten", true } }))["sessionId"];
            var w = new CoreWebView2(cdp, sesion, pagina, control);
            cdp.Evento += w.AlEvento;
            // Without these two, scripts for new documents and the binding never run.
            await cdp.Manda("Page.enable", null, sesion);
            await cdp.Manda("Runtime.enable", null, sesion);
            var c = control.BackColor;
            await cdp.Manda("Emulation.setDefaultBackgroundColorOverride", new Dictionary<string, object> { { "color",
                new Dictionary<string, object> { { "r", c.R }, { "g", c.G }, { "b", c.B }, { "a", c.A / 255.0 } } } }, sesion);
            // The page's chrome.webview has only postMessage, which goes through this binding;
            // WebView2's addEventListener and removeEventListener for messages from the host are
            // not defined, and this class has no way to post to the page.
            await cdp.Manda("Runtime.addBinding", new Dictionary<string, object> { { "name", "__webview" } }, sesion);
            await cdp.Manda("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source", Arranque } }, sesion);
            await w.Intercepta();
            await cdp.Manda("Target.setDiscoverTargets", new Dictionary<string, object> { { "discover", true } });
            return w;
        }

        // Top-level documents raise NavigationStarting; mapped hosts are answered from their folders.
        Task Intercepta()
        {
            var patrones = new List<object> { new Dictionary<string, object> { { "urlPattern", "*" }, { "resourceType", "Document" } } };
            lock (carpetas)
                foreach (var h in carpetas.Keys)
                    patrones.Add(new Dictionary<string, object> { { "urlPattern", "*://" + h + "/*" } });
            return cdp.Manda("Fetch.enable", new Dictionary<string, object> { { "patterns", patrones } }, sesion);
        }

        void AlEvento(string metodo, string de, Dictionary<string, object> p)
        {
            if (metodo == "Runtime.bindingCalled" && de == sesion && (string)p["name"] == "__webview")
            {
                var e = new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"]);
                EnControl(() => { var al = WebMessageReceived; if (al != null) al(this, e); }, false);
            }
            else if (metodo == "Fetch.requestPaused" && de == sesion)
                Task.Run(() => Pausada(p));
            else if (metodo == "Target.targetCreated")
            {
                var t = (Dictionary<string, object>)p["targetInfo"];
                object abre;
                if (t.TryGetValue("openerId", out abre) && (string)abre == pagina)
                    Task.Run(() =>
                    {
                        var e = new CoreWebView2NewWindowRequestedEventArgs((string)t["url"]);
                        EnControl(() => { var al = NewWindowRequested; if (al != null) al(this, e); }, true);
                        // Chromium has already opened the new window when this runs, so Handled
                        // closes it afterwards, whereas WebView2 raises the event before opening
                        // and then opens none; unhandled, the window stays as Chromium's own.
                        if (e.Handled) cdp.Manda("Target.closeTarget", new Dictionary<string, object> { { "targetId", t["targetId"] } });
                    });
            }
        }

        // Events are raised on the control's UI thread, as WebView2 does.
        void EnControl(Action hace, bool espera)
        {
            try
            {
                if (control.IsDisposed) return;
                if (espera) control.Invoke(hace); else control.BeginInvoke(hace);
            }
            catch (InvalidOperationException) { }
        }

        void Pausada(Dictionary<string, object> p)
        {
            var id = p["requestId"];
            var url = (string)((Dictionary<string, object>)p["request"])["url"];
            object marco;
            if ((string)p["resourceType"] == "Document" && p.TryGetValue("frameId", out marco) && (string)marco == pagina)
            {
                var e = new CoreWebView2NavigationStartingEventArgs(url);
                EnControl(() => { var al = NavigationStarting; if (al != null) al(this, e); }, true);
                if (e.Cancel)
                {
                    cdp.Manda("Fetch.failRequest", new Dictionary<string, object> { { "requestId", id }, { "errorReason", "Aborted" } }, sesion);
                    return;
                }
            }
            var u = new Uri(url);
            string carpeta;
            lock (carpetas) carpetas.TryGetValue(u.Host, out carpeta);
            if (carpeta == null)
            {
                cdp.Manda("Fetch.continueRequest", new Dictionary<string, object> { { "requestId", id } }, sesion);
                return;
            }
            var raiz = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var ruta = Path.GetFullPath(Path.Combine(raiz, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
            var hay = ruta.StartsWith(raiz, StringComparison.Ordinal) && File.Exists(ruta);
            cdp.Manda("Fetch.fulfillRequest", new Dictionary<string, object> {
                { "requestId", id }, { "responseCode", hay ? 200 : 404 },
                { "responseHeaders", new[] { new Dictionary<string, object> { { "name", "Content-Type" }, { "value", Tipo(ruta) } } } },
                { "body", hay ? Convert.ToBase64String(File.ReadAllBytes(ruta)) : "" } }, sesion);
        }

        static string Tipo(string ruta)
        {
            switch (Path.GetExtension(ruta).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".json": return "application/json";
                case ".svg": return "image/svg+xml";
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored: every mapped host is served to any page, whereas WebView2
            // uses it to decide whether pages from other origins may load the folder's files.
            lock (carpetas) carpetas[hostName] = folderPath;
            Intercepta();
        }

        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await cdp.Manda("Runtime.evaluate", new Dictionary<string, object> {
                { "expression", javaScript }, { "returnByValue", true } }, sesion);
            object resultado, valor;
            return r.TryGetValue("result", out resultado) && ((Dictionary<string, object>)resultado).TryGetValue("value", out valor)
                ? Devtools.Json(valor) : "null";
        }

        public void Navigate(string uri)
        {
            // The settings as they stand now reach the documents loaded from here on.
            var s = Settings;
            cdp.Manda("Page.addScriptToEvaluateOnNewDocument", new Dictionary<string, object> { { "source",
                "window.__ajustesWebView2=" + Devtools.Json(new Dictionary<string, object> {
                    { "menus", s.AreDefaultContextMenusEnabled }, { "devtools", s.AreDevToolsEnabled },
                    { "zoom", s.IsZoomControlEnabled }, { "teclas", s.AreBrowserAcceleratorKeysEnabled } }) } }, sesion);
            cdp.Manda("Page.navigate", new Dictionary<string, object> { { "url", uri } }, sesion);
        }

        internal void AlFrente() { cdp.Manda("Page.bringToFront", null, sesion); }
    }
}
