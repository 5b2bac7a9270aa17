// Stand-in for Microsoft Edge WebView2's Windows Forms control (Microsoft.Web.WebView2.WinForms).
// It cannot host a browser inside itself here: it starts Debian's Chromium in app mode, places its
// window over the control's area on screen and keeps it there while the form moves, is minimized
// or restored; disposing the control ends Chromium.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Process chromium;
        Devtools cdp;
        object ventana;

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // A second call returns at once and ignores any environment passed. The real WebView2
            // control throws ArgumentException when it is given a different environment after
            // initialization.
            if (CoreWebView2 != null) return;
            var entorno = environment ?? await CoreWebView2Environment.CreateAsync();
            var zona = RectangleToScreen(ClientRectangle);
            var pagina = await Task.Run(() => Abre(entorno, zona));
            CoreWebView2 = await CoreWebView2.Toma(cdp, pagina, this);
            ventana = (await cdp.Manda("Browser.getWindowForTarget", new Dictionary<string, object> { { "targetId", pagina } }))["windowId"];
            var forma = FindForm();
            EventHandler sigue = (s, e) => Coloca();
            forma.Move += sigue;
            forma.Resize += sigue;
            SizeChanged += sigue;
            forma.Activated += (s, e) => CoreWebView2.AlFrente();
            Coloca();
        }

        // Starts Chromium with the environment's folder and arguments; returns its page's target id.
        string Abre(CoreWebView2Environment entorno, Rectangle zona)
        {
            Directory.CreateDirectory(entorno.Datos);
            var puerto = Path.Combine(entorno.Datos, "DevToolsActivePort");
            if (File.Exists(puerto)) File.Delete(puerto);
            var c = DefaultBackgroundColor;
            var args = new List<string> { string.Format("--app=\"data:text/html,<body style='background:rgb({0},{1},{2})'>\"", c.R, c.G, c.B), "--user-data-dir=\"" + entorno.Datos + "\"",
                "--remote-debugging-port=0", "--window-position=" + zona.X + "," + zona.Y,
                "--window-size=" + zona.Width + "," + zona.Height,
                "--no-first-run", "--no-default-browser-check", "--test-type", "--disable-background-networking",
                "--disable-component-update", "--disable-sync", "--password-store=basic" };
            if (Environment.UserName == "root") args.Add("--no-sandbox");
            if (entorno.Argumentos != null) args.Add(entorno.Argumentos);
            var mas = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            if (mas != null) args.Add(mas);
            chromium = Process.Start(new ProcessStartInfo(entorno.Navegador, string.Join(" ", args))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Chromium's own log is not the launcher's: read and dropped.
            chromium.BeginOutputReadLine();
            chromium.BeginErrorReadLine();
            // Chromium writes the port it chose, and the browser's path, to DevToolsActivePort.
            string[] lineas = null;
            for (var hasta = DateTime.UtcNow.AddSeconds(30); lineas == null || lineas.Length < 2; Thread.Sleep(100))
            {
                if (chromium.HasExited || DateTime.UtcNow > hasta) throw new WebView2RuntimeNotFoundException("Chromium did not start");
                try { if (File.Exists(puerto)) lineas = File.ReadAllLines(puerto); }
                catch (IOException) { }
            }
            cdp = Devtools.Conecta("ws://127.0.0.1:" + lineas[0].Trim() + lineas[1].Trim()).Result;
            var objetivos = (System.Collections.ArrayList)cdp.Manda("Target.getTargets").Result["targetInfos"];
            return objetivos.Cast<Dictionary<string, object>>().Where(t => (string)t["type"] == "page")
                .Select(t => (string)t["targetId"]).First();
        }

        // Chromium's window over the control's area, minimized with the form.
        void Coloca()
        {
            if (cdp == null || IsDisposed) return;
            var forma = FindForm();
            var minimizada = forma != null && forma.WindowState == FormWindowState.Minimized;
            cdp.Manda("Browser.setWindowBounds", new Dictionary<string, object> { { "windowId", ventana },
                { "bounds", new Dictionary<string, object> { { "windowState", minimizada ? "minimized" : "normal" } } } });
            if (minimizada) return;
            var r = RectangleToScreen(ClientRectangle);
            cdp.Manda("Browser.setWindowBounds", new Dictionary<string, object> { { "windowId", ventana },
                { "bounds", new Dictionary<string, object> { { "left", r.X }, { "top", r.Y }, { "width", r.Width }, { "height", r.Height } } } });
        }

        protected override void Dispose(bool disposing)
        {
            if (chromium != null)
            {
                try { cdp.Manda("Browser.close").Wait(2000); } catch (Exception) { }
                try { if (!chromium.WaitForExit(3000)) chromium.Kill(); } catch (Exception) { }
                chromium = null;
            }
            if (cdp != null) { cdp.Dispose(); cdp = null; }
            base.Dispose(disposing);
        }
    }
}
