/*
 * Starts the launcher while holding a named mutex, so only one copy runs. With /desinstalar it
 * uninstalls and stops. Otherwise it copies the embedded resources to a folder for this build,
 * points assembly resolution at that folder, and only then opens the main window. Any exception
 * reaching Main is shown in a message box.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;

namespace Ralnera
{
    static class Programa
    {
        public static string Propia
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralnera"); }
        }

        [STAThread]
        static void Main(string[] args)
        {
            bool primero;
            // Un solo ejemplar a la vez.
            using (new System.Threading.Mutex(true, @"Ralnera.Lanzador", out primero))
            {
                if (!primero) return;
                try
                {
                    // The flag is matched regardless of case and skips extraction altogether.
                    if (Array.Exists(args, delegate(string a) { return String.Equals(a, "/desinstalar", StringComparison.OrdinalIgnoreCase); }))
                    {
                        Sistema.Desinstala();
                        return;
                    }
                    var propia = Extrae();
                    AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
                    {
                        // Only the simple name is used: a request for "Foo, Version=…" looks for
                        // Foo.dll in the folder, and null lets loading fail as usual.
                        var dll = Path.Combine(propia, new AssemblyName(e.Name).Name + ".dll");
                        return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
                    };
                    // Arranca no se inserta aquí: sus tipos vienen de las bibliotecas
                    // extraídas y sólo se resuelven una vez enganchado AssemblyResolve.
                    Arranca(propia);
                }
                catch (Exception e) { MessageBox.Show(e.Message, "Ralnera", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Arranca(string propia)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Ventana(propia));
        }

        // Los recursos incrustados se copian a una carpeta propia de esta versión;
        // los que ya están con el mismo tamaño no se vuelven a escribir.
        static string Extrae()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The folder name is the first 12 of the 32 hex digits of the module version id, so a
            // differently built executable extracts to its own folder.
            var destino = Path.Combine(Propia, "lanzador", assembly.ManifestModule.ModuleVersionId.ToString("N").Substring(0, 12));
            foreach (var id in assembly.GetManifestResourceNames())
            {
                // Resource names containing '/' become subfolders.
                var ruta = Path.Combine(destino, id.Replace('/', Path.DirectorySeparatorChar));
                using (var recurso = assembly.GetManifestResourceStream(id))
                {
                    if (File.Exists(ruta) && new FileInfo(ruta).Length == recurso.Length) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(ruta));
                    using (var salida = File.Create(ruta)) recurso.CopyTo(salida);
                }
            }
            return destino;
        }
    }
}
