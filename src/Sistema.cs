using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ralnera
{
    /// <summary>Lo que el instalador deja tras de sí: escritorio, menú Inicio y Windows.</summary>
    static class Sistema
    {
        const string CLAVE = @"Software\Ralnera";
        const string QUITAR = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Ralnera";
        const string GRAFICOS = "GRAPHIC SETTING";

        public static string CarpetaInicial
        {
            // On Windows the root of the system drive, for example C:\Ralnera; elsewhere under the home folder.
            get { return Ajustes.EnWindows ? Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Ralnera")
                                           : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Ralnera"); }
        }

        public static string Lee(string nombre)
        {
            // Returns null when the key is missing or the value is not a string.
            using (RegistryKey c = Registry.CurrentUser.OpenSubKey(CLAVE))
                return c == null ? null : c.GetValue(nombre) as string;
        }

        public static void Guarda(string nombre, string valor)
        {
            using (RegistryKey c = Registry.CurrentUser.CreateSubKey(CLAVE))
                c.SetValue(nombre, valor);
        }

        /// <summary>Las opciones del juego, que también dicen dónde está encendida la luz de la
        /// pantalla: en el juego y en el instalador son, literalmente, la misma elección.</summary>
        static string OpcionesDelJuego
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    @"AppData\LocalLow\DefaultCompany\Ralnera\Option.ini");
            }
        }

        static string Opcion(string clave)
        {
            try
            {
                if (!File.Exists(OpcionesDelJuego))
                    return null;
                bool grafico = false;
                // Code page 28591 maps each byte to exactly one char. Reading and rewriting the
                // file therefore keeps every byte unchanged, whatever encoding the game used.
                foreach (string l in File.ReadAllLines(OpcionesDelJuego, Encoding.GetEncoding(28591)))
                {
                    string t = l.Trim();
                    // A section header switches matching on or off. Only keys under the graphics
                    // section count, and the first match wins.
                    if (t.StartsWith("[")) { grafico = string.Equals(t, "[" + GRAFICOS + "]", StringComparison.OrdinalIgnoreCase); continue; }
                    // The limit of 2 keeps any further '=' inside the value.
                    string[] p = t.Split(new[] { '=' }, 2);
                    if (grafico && p.Length == 2 && string.Equals(p[0].Trim(), clave, StringComparison.OrdinalIgnoreCase))
                        return p[1].Trim();
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>"completa" o "ventana", lo que el jugador eligió. Lo guardado no manda
        /// sobre lo que marca el archivo de opciones: si no, el botón cambiaría la pantalla
        /// y dejaría el selector diciendo otra cosa.</summary>
        public static string ModoPantalla
        {
            get
            {
                // ScreenSet "1" means the options file governs the mode, and there Window "1"
                // means windowed. In every other case the registry value is used, with fullscreen
                // as the default.
                if (Opcion("ScreenSet") == "1")
                    return Opcion("Window") == "1" ? "ventana" : "completa";
                return Lee("Pantalla") == "ventana" ? "ventana" : "completa";
            }
        }

        /// <summary>En el archivo de opciones además de en el registro: el botón del
        /// instalador, el del juego y el auto-arranque hablan del mismo modo.</summary>
        public static void PonModoPantalla(string modo)
        {
            if (modo != "completa" && modo != "ventana") return;
            Guarda("Pantalla", modo);
            try
            {
                // The registry value is saved regardless. The game's file is rewritten only when
                // it already governs the mode.
                if (Opcion("ScreenSet") != "1") return;
                Encoding latino = Encoding.GetEncoding(28591);
                List<string> lineas = File.ReadAllLines(OpcionesDelJuego, latino).ToList();
                Instalador.Pon(lineas, GRAFICOS, "Window", modo == "ventana" ? "1" : "0", true);
                // The whole file is written back with CRLF endings and a trailing line break.
                File.WriteAllText(OpcionesDelJuego, string.Join("\r\n", lineas) + "\r\n", latino);
            }
            catch (Exception) { }
        }

        static string Escritorio
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Ralnera.lnk"); }
        }

        static string Menu
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ralnera.lnk"); }
        }

        public static void Registra(Instalador i, string version, bool conEscritorio)
        {
            Guarda("Carpeta", i.Carpeta);

            // El programa que se abre por el acceso debe seguir aunque el ZIP se borre:
            // se dejan dos copias juntas, el instalador y el Ralnera.exe que se abre.
            string yo = Application.ExecutablePath;
            string juego = Path.Combine(i.Carpeta, "Ralnera.exe");
            // When the installer is already running from the install folder, copying it onto
            // itself would fail.
            if (!string.Equals(Path.GetFullPath(yo), Path.GetFullPath(juego), StringComparison.OrdinalIgnoreCase))
                File.Copy(yo, juego, true);

            Acceso(Menu, juego, i.Carpeta);
            if (conEscritorio)
                Acceso(Escritorio, juego, i.Carpeta);

            // Es lo que hace que aparezca en Aplicaciones y características, con botón de desinstalar.
            using (RegistryKey c = Registry.CurrentUser.CreateSubKey(QUITAR))
            {
                c.SetValue("DisplayName", "Ralnera");
                c.SetValue("DisplayVersion", version ?? "");
                c.SetValue("Publisher", "Ralnera");
                c.SetValue("DisplayIcon", juego);
                c.SetValue("InstallLocation", i.Carpeta);
                // The path is quoted so that folders with spaces still work. /desinstalar makes
                // the copied exe run Desinstala.
                c.SetValue("UninstallString", "\"" + juego + "\" /desinstalar");
                c.SetValue("NoModify", 1, RegistryValueKind.DWord);
                c.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in kilobytes, so 3000000 shows as roughly 2.9 GB.
                c.SetValue("EstimatedSize", 3000000, RegistryValueKind.DWord);
            }
        }

        /// <summary>Un acceso .lnk sin referencia COM de por medio (WScript.Shell por late binding).</summary>
        static void Acceso(string ruta, string destino, string carpeta)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object l = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { ruta });
            Action<string, object> campo = delegate (string n, object v)
            {
                l.GetType().InvokeMember(n, BindingFlags.SetProperty, null, l, new[] { v });
            };
            campo("TargetPath", destino);
            campo("WorkingDirectory", carpeta);
            // ",0" selects the first icon stored in the exe.
            campo("IconLocation", destino + ",0");
            campo("Description", "Ralnera");
            l.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, l, null);
        }

        public static void Desinstala()
        {
            string carpeta = Lee("Carpeta");
            // With no recorded folder there are no files to remove, but shortcuts and registry
            // entries are still cleared.
            if (carpeta == null || !Directory.Exists(carpeta))
            {
                Olvida();
                return;
            }
            // Spanish is used when no language has been stored.
            bool es = (Lee("Idioma") ?? "es") == "es";

            Instalador i = new Instalador(carpeta);
            // Files of a running game would be locked, so deleting now would leave a half-removed
            // install.
            if (i.EstaAbierto())
            {
                MessageBox.Show(es ? "Cierra el juego antes de desinstalarlo." : "Close the game before uninstalling.", "Ralnera");
                return;
            }
            if (MessageBox.Show((es ? "¿Quitar Ralnera de este equipo?\n\n" : "Remove Ralnera from this computer?\n\n") + carpeta,
                "Ralnera", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // El juego, lo suyo, lo de la instalación y la carpeta vacía si queda vacía.
            // Lo ajeno no se toca.
            foreach (string d in new[] { "Ralnera_Data", "MonoBleedingEdge", "D3D12", "Ralnera_BurstDebugInformation_DoNotShip" })
                Intenta(delegate
                {
                    string f = Path.Combine(i.Juego, d);
                    if (Directory.Exists(f)) Directory.Delete(f, true);
                });
            foreach (string f in new[] { "Ralnera.exe", "UnityPlayer.dll", "UnityCrashHandler64.exe", "Option.ini" })
                Intenta(delegate { File.Delete(Path.Combine(i.Juego, f)); });
            // This is a non-recursive delete, so it succeeds only when the game folder is empty.
            // Files the installer did not put there are kept.
            Intenta(delegate { Directory.Delete(i.Juego); });
            Intenta(delegate { File.Delete(Path.Combine(carpeta, "instalado.json")); });
            Intenta(delegate { File.Delete(Path.Combine(carpeta, "instalando.json")); });
            Intenta(delegate { File.Delete(Path.Combine(carpeta, "huellas.json")); });
            Intenta(delegate { File.Delete(Path.Combine(carpeta, "manifiesto.json")); });
            // Shortcuts and registry entries are removed only after the game files, and before
            // this program's own folder is cleared.
            Olvida();

            // Lo de esta carpeta propia, y ella si queda vacía.
            Intenta(delegate { File.Delete(Path.Combine(Programa.Propia, "sesion.bin")); });
            foreach (string d in new[] { "lanzador", "webview" })
                Intenta(delegate { Directory.Delete(Path.Combine(Programa.Propia, d), true); });
            Intenta(delegate { Directory.Delete(Programa.Propia); });

            MessageBox.Show(es ? "Ralnera se ha desinstalado." : "Ralnera has been uninstalled.", "Ralnera");

            // No puede borrarse a sí mismo estando abierto.
            string yo = Path.Combine(carpeta, "Ralnera.exe");
            // A double quote would close the quoted path, % would expand as a variable and a line
            // break would start a new command in the cmd line below. If any of these appear, the
            // exe and the folder are simply left in place.
            char[] peligrosos = { '"', '%', '\r', '\n' };
            if (yo.IndexOfAny(peligrosos) >= 0 || carpeta.IndexOfAny(peligrosos) >= 0)
                return;
            Intenta(delegate
            {
                Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /q \"" + yo + "\" & rmdir \"" + carpeta + "\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetTempPath()
                });
            });
        }

        static void Olvida()
        {
            Intenta(delegate { File.Delete(Escritorio); });
            Intenta(delegate { File.Delete(Menu); });
            Intenta(delegate { Registry.CurrentUser.DeleteSubKey(QUITAR, false); });
            Intenta(delegate { Registry.CurrentUser.DeleteSubKey(CLAVE, false); });
        }

        /// <summary>
        /// Every failure is swallowed so that one locked or missing item does not stop the rest of
        /// the cleanup.
        /// </summary>
        static void Intenta(Action a)
        {
            try { a(); } catch (Exception) { }
        }
    }
}
