/*
 * Hosts the installer's web page in a borderless WinForms window and relays messages between that
 * page and the installer logic. The page sends JSON messages that Mensaje dispatches: choosing a
 * folder, installing, repairing, pausing, signing in, launching the game. Slow work (server
 * queries, downloads, permission requests) runs on background threads. Those threads report back
 * through Manda, which marshals to the UI thread and calls the page's instalador.mensaje function.
 * Shared fields (instalador, man, trabajo, ultimaOrden) are read and written from both the UI
 * thread and worker threads. Background code copies instalador first so it can detect a folder
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralnera
{
    // La ventana del instalador: sin borde ni caja de Windows (el título y el cierre los
    // pinta la propia página).
    internal class Ventana : Form
    {
        /// <summary>
        /// Native calls used to drag the borderless window from the page's own title bar and to ask
        /// DWM for rounded corners.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr h, int atributo, ref int valor, int tam);

        /// <summary>
        /// Folder holding the WebView2 loader DLL and the ui subfolder that is served to the page.
        /// </summary>
        private readonly string recursos;
        private readonly WebView2 web = new WebView2();
        /// <summary>
        /// Replaced whenever the user picks another folder, so worker threads copy it first and
        /// later compare the copy with this field to notice the switch.
        /// </summary>
        private Instalador instalador;
        /// <summary>
        /// Server manifest, null until ConsultaServidor's thread assigns it; Estado and Trabaja
        /// treat null as an unknown version and size.
        /// </summary>
        private Manifiesto man;
        /// <summary>
        /// Non-null only while an install or repair thread runs; Trabaja, EligeCarpeta and the
        /// server-query callbacks check it so that two jobs never overlap.
        /// </summary>
        private Thread trabajo;
        private string idioma;
        /// <summary>
        /// The last install or repair order, replayed by "reintentar" and cleared by "volver".
        /// </summary>
        private string ultimaOrden;
        // Lo marca la página: si al instalar se añade también el acceso directo.
        private bool escritorio = true;
        private readonly Google google = new Google();

        /// <summary>
        /// Sets up the window and the installer for the saved or default folder; the WebView itself
        /// is started later, from the Load event.
        /// </summary>
        public Ventana(string recursos)
        {
            this.recursos = recursos;
            Text = "Ralnera";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Los píxeles son los de verdad: nada reescala la ventana ni los tipos por su cuenta.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(18, 11, 12);
            // El icono del .exe, si lo lleva.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { }
            // El instalador se diseñó para una pantalla a 96 ppp: 960 x 600 es el
            // tamaño lógico de la ventana y aquí se escala al DPI de esta pantalla, para que
            // el diseño se vea igual de grande y bien encajado en cualquier resolución.
            float escala;
            // The scale comes from the screen's horizontal DPI: at 144 ppp the scale is 1.5, so
            // the client area becomes 1440 x 900.
            using (var g = Graphics.FromHwnd(IntPtr.Zero)) escala = g.DpiX / 96f;
            ClientSize = new Size(
                (int)Math.Round(960f * escala), (int)Math.Round(600f * escala));
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(18, 11, 12);
            Controls.Add(web);
            // A language saved earlier wins; otherwise Spanish is chosen only when the Windows UI
            // culture is Spanish, and any other culture gets English.
            idioma = Sistema.Lee("Idioma") ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en");
            instalador = new Instalador(Sistema.Lee("Carpeta") ?? Sistema.CarpetaInicial);
            Load += (s, e) => Inicia();
            // Closing the window asks the current installer to cancel, so an install thread still
            // running can stop.
            FormClosing += (s, e) => instalador.Cancela();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Esquinas redondeadas, cuando Windows lo permite (Windows 11).
            try
            {
                int esquinas = 2;
                // The returned code is ignored, so where the attribute is rejected the window
                // simply keeps square corners.
                DwmSetWindowAttribute(Handle, 33, ref esquinas, 4);
            }
            catch (Exception) { }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.Style |= 0x00020000; // que se pueda minimizar desde la barra de tareas
                return cp;
            }
        }

        /// <summary>
        /// Async void because it is started from the Load event. Any startup failure shows a
        /// message and closes the window. The event handlers are attached before Navigate, so the
        /// page's first "listo" message cannot be missed.
        /// </summary>
        private async void Inicia()
        {
            CoreWebView2Environment entorno;
            try
            {
                // WebView2 requires the loader folder to be set before the first environment is
                // created, so this call must come first.
                CoreWebView2Environment.SetLoaderDllFolderPath(recursos);
                // Reproducción automática sin gesto previo.
                entorno = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Programa.Propia, "webview"),
                    new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
                await web.EnsureCoreWebView2Async(entorno);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // When the runtime is missing, the user may open Microsoft's download page; either
                // way the window closes, because nothing can be shown without it.
                if (MessageBox.Show(idioma == "es"
                        ? "Falta un componente de Windows (Microsoft Edge WebView2). ¿Abrir la página de Microsoft para instalarlo?"
                        : "A Windows component is missing (Microsoft Edge WebView2). Open Microsoft's page to install it?",
                        "Ralnera", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                    Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ralnera", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
                return;
            }
            // Turns off the browser behaviour a normal page would have: context menu, developer
            // tools, zoom, status bar, shortcut keys and form autofill.
            var ajustes = web.CoreWebView2.Settings;
            ajustes.AreDefaultContextMenusEnabled = false;
            ajustes.AreDevToolsEnabled = false;
            ajustes.IsZoomControlEnabled = false;
            ajustes.IsStatusBarEnabled = false;
            ajustes.AreBrowserAcceleratorKeysEnabled = false;
            ajustes.IsGeneralAutofillEnabled = false;
            ajustes.IsPasswordAutosaveEnabled = false;
            // La interfaz viaja dentro del programa pero se sirve con un origen https.
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "ralnera.example", Path.Combine(recursos, "ui"), CoreWebView2HostResourceAccessKind.Allow);
            // Pop-up windows are swallowed, and any navigation outside the mapped virtual host is
            // cancelled, so the view only ever shows the bundled interface.
            web.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
            web.CoreWebView2.NavigationStarting += (s, e) =>
            {
                if (!e.Uri.StartsWith("https://ralnera.example/")) e.Cancel = true;
            };
            // Every message from the page arrives as JSON text and goes to Mensaje.
            web.CoreWebView2.WebMessageReceived += (s, e) => Mensaje(e.WebMessageAsJson);
            web.CoreWebView2.Navigate("https://ralnera.example/index.html");
        }

        // Manda un mensaje a la página. Si la página todavía no existe o ya se cerró, se calla.
        private void Manda(Dictionary<string, object> d)
        {
            // Callable from any thread: the JSON is built on the caller's thread, and the script
            // runs on the UI thread through BeginInvoke. The script checks that window.instalador
            // exists, so messages sent before the page script loads are dropped.
            if (IsDisposed || !IsHandleCreated) return;
            var json = new JavaScriptSerializer().Serialize(d);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (web.CoreWebView2 != null)
                        web.CoreWebView2.ExecuteScriptAsync("window.instalador&&instalador.mensaje(" + json + ")");
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Builds a message as alternating key/value arguments after the type. For example,
        /// M("aviso", "clave", "reparado") gives {t: "aviso", clave: "reparado"}. A trailing odd
        /// argument is ignored, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> M(string tipo, params object[] pares)
        {
            var d = new Dictionary<string, object> { { "t", tipo } };
            for (var i = 0; i + 1 < pares.Length; i += 2) d[(string)pares[i]] = pares[i + 1];
            return d;
        }

        private void Estado(string pantalla, string juego = null)
        {
            // Sends the full screen state. "parcial" means the folder holds something but no
            // installed version, and "version" falls back to the manifest's version when nothing
            // is installed. With a null pantalla, the page keeps its current screen.
            var d = M("estado",
                "plataforma", "win", "idioma", idioma,
                "ruta", instalador.Carpeta,
                "libre", Instalador.Libre(instalador.Carpeta),
                "parcial", instalador.HayAlgo && instalador.VersionInstalada == null,
                "instalado", instalador.VersionInstalada != null,
                "version", instalador.VersionInstalada ?? (man != null ? man.version : ""),
                "nueva", man != null ? man.version : "",
                "inicio", Sistema.ModoPantalla);
            if (juego != null) d["juego"] = juego;
            if (man != null)
            {
                // Example: files of 100 and 250 bytes give a total of 350. If the folder is empty,
                // "necesita" is 350 plus Ajustes.MargenDisco; if something is already there, it is
                // only the margin.
                long total = 0;
                foreach (var a in man.archivos) total += a.tamano;
                d["total"] = total;
                // Lo que falta por bajar, más 300 MB de margen para los datos del juego.
                d["necesita"] = (instalador.HayAlgo ? 0L : total) + Ajustes.MargenDisco;
            }
            if (pantalla != null) d["pantalla"] = pantalla;
            Manda(d);
        }

        // Pregunta por internet: manifiesto y novedades. Muda de pantalla a
        // instalar / actualizar / al día cuando termina.
        private void ConsultaServidor()
        {
            // Runs on a background thread because the manifest and news downloads block. Any
            // failure lands in the outer catch.
            var h = new Thread(() =>
            {
                try
                {
                    // Copy of the installer at the start, compared later to tell whether the user
                    // switched folders while the request was in flight.
                    var inst = instalador;
                    var puesto = inst.VersionInstalada != null;
                    // The installed folder is passed only when a version is installed; a fresh
                    // install requests the manifest without one.
                    var m = Instalador.PideManifiesto(puesto ? inst.Carpeta : null);
                    man = m;
                    // Up to date means installed, not missing the manifest's version, and the
                    // files check out against the manifest.
                    var bien = puesto && !inst.Falta(m.version) && inst.Intacto(m);
                    // Si el juego está al día pero este programa no es el de la carpeta, se registra igual.
                    if (bien && !string.Equals(Path.GetFullPath(Application.ExecutablePath),
                            Path.GetFullPath(Path.Combine(inst.Carpeta, "Ralnera.exe")),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        try { Sistema.Registra(inst, m.version, false); } catch (Exception) { }
                    }
                    EnVentana(() =>
                    {
                        // A running job or a folder change since the query started makes this
                        // answer stale, so it is dropped.
                        if (trabajo != null || inst != instalador) return;
                        if (!puesto) { Estado(null, null); return; }
                        if (bien) { Estado(null, "listo"); return; }
                        // Installed but outdated or damaged: the state is refreshed and an update
                        // starts with no user action.
                        Estado(null, null);
                        Trabaja("actualizar");
                    });
                    // Las novedades de esta versión, para contárselas a quien solo abre.
                    try
                    {
                        // Any missing key, wrong type or network error here is swallowed, so the
                        // news simply is not shown. English falls back to the Spanish list, and
                        // Spanish falls back to an empty array.
                        var todas = (Dictionary<string, object>)
                            Red.Json<Dictionary<string, object>>(
                                Red.Texto(Ajustes.Base + "/descargas/novedades.json"))["versiones"];
                        var esta = (Dictionary<string, object>)todas[m.version];
                        var es = esta.ContainsKey("es") ? esta["es"] : new object[0];
                        var en = esta.ContainsKey("en") ? esta["en"] : es;
                        Manda(M("novedades", "version", m.version, "es", es, "en", en));
                    }
                    catch (Exception) { }
                }
                catch (Exception ex)
                {
                    // With the game installed, a failed query still lets the user play; otherwise
                    // the page gets an error key, taken from a Fallo when the exception is one.
                    if (trabajo != null) return; // ya se está encargando otra pantalla
                    if (instalador.VersionInstalada != null)
                        Estado(null, "sinred"); // principal sin actualización: a jugar
                    else
                        Manda(M("error",
                            "clave", ex is Fallo ? ((Fallo)ex).Clave : "otro",
                            "detalle", ex.Message));
                }
            }) { IsBackground = true };
            h.Start();
        }

        /// <summary>
        /// Entry point after the page reports "listo", after a folder change and on a retry with no
        /// earlier order. It picks the first screen from local state, then always queries the
        /// server.
        /// </summary>
        private void Arranca()
        {
            if (instalador.VersionInstalada != null)
                Estado("principal", "consultando");
            else if (instalador.Interrumpida)
            {
                // Había una instalación a medias: el instalador
                // sigue dónde lo dejó, sin que nadie tenga que pulsar nada.
                Estado("principal", "trabajando");
                Trabaja("instalar");
            }
            else Estado("instalar", null);
            ConsultaServidor();
        }

        /// <summary>
        /// Runs an action on the UI thread. It silently does nothing once the window is gone or
        /// before its handle exists.
        /// </summary>
        private void EnVentana(Action hace)
        {
            try
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke(hace);
            }
            catch (InvalidOperationException) { }
        }

        // Pide el permiso al servidor y abre el juego. La única forma de entrar.
        private void Juega()
        {
            // Copied on the UI thread so the launch uses the folder that was current when "jugar"
            // was pressed.
            var inst = instalador;
            var hilo = new Thread(() =>
            {
                try
                {
                    var r = Cuentas.Pide("POST", "/api/lanzador/permiso",
                        new Dictionary<string, object> { { "plataforma", "win" } });
                    var p = r.Texto("permiso");
                    var cuenta = r.Texto("cuenta");
                    if (!r.Bien || !PermisoValido(p) || string.IsNullOrEmpty(cuenta))
                    {
                        object falta2fa;
                        // Failure reasons are checked in order. Example: status 403 with falta_2fa
                        // true gives "falta_2fa", and 403 without it gives "fallo". 401 always
                        // means "sesion", 404 "nohay", and 0, 429 or any 5xx "sinred".
                        var razon = r.estado == 401 ? "sesion"
                            : (r.Datos != null && r.Datos.TryGetValue("falta_2fa", out falta2fa) && falta2fa is bool && (bool)falta2fa) ? "falta_2fa"
                            : r.estado == 404 ? "nohay"
                            : (r.estado == 0 || r.estado >= 500 || r.estado == 429) ? "sinred" : "fallo";
                        Manda(M("jugar", "r", razon, "d", r.Payload));
                        return;
                    }
                    var arranque = new ProcessStartInfo(inst.Ejecutable)
                    {
                        WorkingDirectory = inst.Juego,
                        UseShellExecute = false,
                    };
                    // Viene en el entorno, no en la línea de comandos: lo verá el proceso pero
                    // no quien mire la lista de procesos, y no quedará en el historial.
                    arranque.EnvironmentVariables["RALNERA_LANZADOR"] = inst.VersionInstalada ?? (man != null ? man.version : "0");
                    arranque.EnvironmentVariables["RALNERA_PERMISO"] = p;
                    arranque.EnvironmentVariables["RALNERA_CUENTA"] = cuenta;
                    arranque.EnvironmentVariables["RALNERA_PANTALLA"] = Sistema.ModoPantalla;
                    // The already-open check comes after the permission request, just before
                    // starting, so a game opened meanwhile is still caught.
                    if (inst.EstaAbierto())
                    {
                        Manda(M("error", "clave", "abierto", "detalle", ""));
                        return;
                    }
                    Process.Start(arranque);
                    // The Forms timer is created on the UI thread because it needs that thread's
                    // message loop to tick.
                    EnVentana(() =>
                    {
                        // Poco después de abrir el juego, el instalador se cierra.
                        var t = new System.Windows.Forms.Timer { Interval = 1200 };
                        t.Tick += (s, e) => { t.Stop(); Close(); };
                        t.Start();
                    });
                }
                catch (Exception ex)
                {
                    Manda(M("error", "clave", "otro", "detalle", ex.Message));
                }
            }) { IsBackground = true };
            hilo.Start();
        }

        private static bool PermisoValido(string p)
        {
            if (p == null) return false;
            // A permission is valid only if it is well-formed base64 decoding to exactly 32 bytes;
            // for example, a 44-character string ending in one "=" decodes to 32 bytes.
            try { return Convert.FromBase64String(p).Length == 32; }
            catch (FormatException) { return false; }
        }

        // Pasa a la cuenta las peticiones de la página y le devuelve la respuesta.
        private void Cuenta(Dictionary<string, object> d)
        {
            // A request needs id, metodo and ruta, or it is ignored; cuerpo is optional and stays
            // null. The id is echoed back so the page can match the answer to its request. A
            // thrown exception is reported as status 0.
            object metodo, ruta, cuerpo, id;
            if (!d.TryGetValue("id", out id) || !d.TryGetValue("metodo", out metodo)
                || !d.TryGetValue("ruta", out ruta)) return;
            d.TryGetValue("cuerpo", out cuerpo);
            new Thread(() =>
            {
                Respuesta r;
                try { r = Cuentas.Pide(metodo as string, ruta as string, cuerpo); }
                catch (Exception) { r = new Respuesta { estado = 0 }; }
                Manda(M("api", "id", id, "estado", r.estado, "d", r.Payload));
            }) { IsBackground = true }.Start();
        }

        private void EntraConGoogle(string cliente)
        {
            // The first callback opens the sign-in address in the default browser. The second
            // forwards the result to the page tagged as "google", and on success brings this
            // window back to the front.
            google.Empieza(cliente, idioma, url =>
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }, r =>
            {
                r["t"] = "google";
                Manda(r);
                if ((bool)r["ok"]) EnVentana(Activate);
            });
        }
        private void Trabaja(string orden)
        {
            // The installer, language and shortcut choice are captured on the calling thread, so
            // page changes made during the job do not affect it.
            if (trabajo != null) return;
            ultimaOrden = orden;
            var inst = instalador;
            var lengua = idioma;
            var conAcceso = escritorio;
            inst.AlProgreso = p => Manda(M("progreso",
                "modo", p.modo, "hecho", p.hecho, "total", p.total, "vel", p.vel,
                "resta", p.resta, "archivos", p.archivos, "totalArchivos", p.totalArchivos,
                "pausado", p.pausado, "porBajar", p.porBajar));
            trabajo = new Thread(() =>
            {
                try
                {
                    // The second argument is true only for a repair.
                    inst.Instala(lengua, orden == "reparar");
                    // Que el desinstalador exista siempre que el juego esté puesto.
                    try { Sistema.Registra(inst, man != null ? man.version : inst.VersionInstalada, conAcceso && orden == "instalar"); }
                    catch (Exception) { }
                    // trabajo is cleared before reporting, so the page can start new work as soon
                    // as it sees the result.
                    trabajo = null;
                    Estado("principal", "listo");
                    if (orden == "reparar") Manda(M("aviso", "clave", "reparado"));
                }
                catch (OperationCanceledException) { trabajo = null; }
                catch (Fallo ex)
                {
                    trabajo = null;
                    Manda(M("error", "clave", ex.Clave, "detalle", ex.Message));
                }
                catch (Exception ex)
                {
                    trabajo = null;
                    Manda(M("error", "clave", "otro", "detalle", ex.Message));
                }
            }) { IsBackground = true };
            trabajo.Start();
        }

        // Los mensajes que manda la página.
        private void Mensaje(string json)
        {
            // Runs on the UI thread, where WebView2 raises its events. The language and shortcut
            // fields are applied from any message before the action is dispatched.
            var d = Red.Json<Dictionary<string, object>>(json);
            object v;
            var accion = d.TryGetValue("a", out v) ? v as string : null;
            // Only "es" and "en" are accepted, and the choice is saved for the next start.
            if (d.TryGetValue("idioma", out v) && (v as string == "es" || v as string == "en"))
            {
                idioma = (string)v;
                Sistema.Guarda("Idioma", idioma);
            }
            if (d.TryGetValue("acceso", out v) && v is bool) escritorio = (bool)v;
            switch (accion)
            {
                case "listo":
                    Arranca();
                    break;
                case "idioma":
                    // The game's options file is rewritten only when a version is installed, and a
                    // Fallo from that write is ignored.
                    if (instalador.VersionInstalada != null)
                        try { instalador.EscribeOpciones(idioma); } catch (Fallo) { }
                    break;
                case "carpeta":
                    EligeCarpeta();
                    break;
                case "instalar":
                case "reparar":
                    Trabaja(accion);
                    break;
                case "reintentar":
                    // Retrying re-queries the server and reruns the last order. If the query
                    // itself starts an update, the second Trabaja returns because trabajo is
                    // already set.
                    if (ultimaOrden != null) { ConsultaServidor(); Trabaja(ultimaOrden); }
                    else Arranca();
                    break;
                case "volver":
                    ultimaOrden = null;
                    Estado("instalar", null);
                    break;
                case "pausa":
                    instalador.Pausa(true);
                    break;
                case "reanudar":
                    instalador.Pausa(false);
                    break;
                case "jugar":
                    Juega();
                    break;
                case "inicio":
                    if (d.TryGetValue("modo", out v)) Sistema.PonModoPantalla(v as string);
                    break;
                case "minimizar":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "cerrar":
                    // Deferred so the window closes after this message handler has returned.
                    BeginInvoke(new Action(Close));
                    break;
                case "arrastrar":
                    // Arrastrar con la barra: la pantalla pide mover la ventana justo cuando
                    // el puntero baja con el botón pulsado.
                    BeginInvoke(new Action(() =>
                    {
                        // Capture is released first so Windows can run its own move loop from the
                        // posted button-down message on the window.
                        ReleaseCapture();
                        SendMessage(Handle, 0x00A1, (IntPtr)2, IntPtr.Zero);
                    }));
                    break;
                case "api":
                    Cuenta(d);
                    break;
                case "olvidar":
                    // Sign-out is handled entirely by Cuentas; the page is not sent a state
                    // update.
                    Cuentas.Olvida();
                    break;
                case "google":
                    object cliente;
                    if (d.TryGetValue("cliente", out cliente) && cliente is string)
                        EntraConGoogle((string)cliente);
                    break;
                case "google_no":
                    google.Cancela();
                    break;
                case "abrir":
                    // La carpeta en el explorador de Windows.
                    try { Process.Start("explorer.exe", "\"" + instalador.Juego + "\""); }
                    catch (Exception) { }
                    break;
            }
        }

        // Elegir otra carpeta (sin estar instalando) y volver a mirar qué hay allí.
        private void EligeCarpeta()
        {
            // Refused while a job runs. The dialog is posted through BeginInvoke so it opens after
            // the current message handler returns.
            if (trabajo != null) return;
            BeginInvoke(new Action(() =>
            {
                using (var dialogo = new FolderBrowserDialog
                {
                    Description = idioma == "es" ? "Elige dónde instalar Ralnera" : "Choose where to install Ralnera",
                    ShowNewFolderButton = true,
                })
                {
                    if (dialogo.ShowDialog(this) != DialogResult.OK) return;
                    var elegida = dialogo.SelectedPath;
                    // Si la carpeta elegida no se llama como el juego, el juego entero va dentro de ella.
                    if (!string.Equals(Path.GetFileName(elegida.TrimEnd('\\')), "Ralnera", StringComparison.OrdinalIgnoreCase))
                        elegida = Path.Combine(elegida, "Ralnera");
                    // The new installer replaces the old one; queries still running for the old
                    // folder see the mismatch and drop their result.
                    instalador = new Instalador(elegida);
                    Sistema.Guarda("Carpeta", elegida);
                    Arranca();
                }
            }));
        }
    }
}
