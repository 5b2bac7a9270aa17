using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ralnera
{
    /// <summary>
    /// Deja el juego en una carpeta a partir del portal. Lo que ya haya en la carpeta y concuerde con el
    /// manifiesto se reutiliza, y solo se baja lo que falte.
    /// Los archivos se escriben a un «.parte» mientras se descargan y se renombran al final, así que lo
    /// que ya se ha guardado no se rehace si algo se corta.
    /// </summary>
    public class Instalador
    {
        public readonly string Carpeta;
        public string Juego { get { return Path.Combine(Carpeta, "Juego"); } }
        public string Ejecutable { get { return Path.Combine(Juego, "Ralnera.exe"); } }
        string Marca { get { return Path.Combine(Carpeta, "instalado.json"); } }
        string EnCurso { get { return Path.Combine(Carpeta, "instalando.json"); } }

        public Action<Progreso> AlProgreso;
        long hecho, bajados;
        int archivos;
        readonly object candado = new object();
        readonly List<HttpWebRequest> vivas = new List<HttpWebRequest>();
        readonly Queue<KeyValuePair<DateTime, long>> ventana = new Queue<KeyValuePair<DateTime, long>>();
        volatile bool pausado, cancelado;
        volatile string modo = "prep";
        // cuánto queda por bajar de verdad; -1 mientras aún no se ha mirado qué falta. La barra y el
        // tiempo se calculan sobre éste cuando hay descarga: lo que se reutiliza del disco se
        // contabiliza pero no se descarga.
        long porDescargar = -1;

        public Instalador(string carpeta) { Carpeta = carpeta; }

        /// <summary>Versión de la instalación que hay en la carpeta; null si no hay una instalación.</summary>
        public string VersionInstalada
        {
            get
            {
                try
                {
                    if (!File.Exists(Ejecutable) || !File.Exists(Marca)) return null;
                    var m = Red.Json<Dictionary<string, object>>(File.ReadAllText(Marca));
                    return m.ContainsKey("version") ? (string)m["version"] : null;
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>Hay una instalación que se empezó y no se terminó.</summary>
        public bool Interrumpida { get { return File.Exists(EnCurso); } }

        /// <summary>Sí hay instalación, pero es de una versión distinta a la del portal.</summary>
        public bool Falta(string v) { var a = VersionInstalada; return a != null && a != v; }
        /// <summary>Hay algo en la carpeta, buenos o malos archivos: se reutiliza lo que se pueda.</summary>
        public bool HayAlgo { get { return Directory.Exists(Juego); } }

        public void Pausa(bool si)
        {
            pausado = si;
            // lo que llegue después ya no sirve para la velocidad
            if (si) { lock (candado) ventana.Clear(); Corta(); }
        }

        public void Cancela() { cancelado = true; Corta(); }

        void Corta()
        {
            HttpWebRequest[] abiertas;
            lock (candado) abiertas = vivas.ToArray();
            foreach (var r in abiertas) r.Abort();
        }

        /// <summary>El manifiesto de la versión que ofrece el portal.</summary>
        public static Manifiesto PideManifiesto(string carpeta = null)
        {
            var d = Red.Json<Dictionary<string, object>>(Red.Texto(Ajustes.Base + "/descargas/version.json"));
            string url;
            // la clave no puede ser solo la versión: puede repetirse al publicar de nuevo.
            // La hora de publicación, en cambio, es distinta cada vez.
            string clave = null;
            try
            {
                var w = (Dictionary<string, object>)((Dictionary<string, object>)d["plataformas"])[Ajustes.Plataforma];
                url = Ajustes.Base + new Uri((string)w["manifiesto"]).PathAndQuery;
                object pub;
                // Without a publication time there is no key, so the manifest is always fetched
                // and nothing is cached.
                if (w.TryGetValue("publicado", out pub) && pub is string)
                    clave = w["version"] + "|" + pub + "|" + url;
            }
            catch (Exception) { throw new Fallo("red", "version.json sin manifiesto"); }
            var cache = carpeta == null ? null : Path.Combine(carpeta, "manifiesto.json");
            var copia = cache == null || clave == null ? null : LeeCopia(cache, clave);
            if (copia != null) return copia;
            var man = Red.Json<Manifiesto>(Red.Texto(url));
            if (man == null || man.archivos == null || man.archivos.Count == 0) throw new Fallo("red", "manifiesto ilegible");
            // de la ruta del manifiesto se arma la ruta donde se guarda el archivo: no puede escaparse
            // con «..» ni con una barra de Windows, y la huella tiene que ser tal cual
            foreach (var a in man.archivos)
                if (!(a.ruta ?? "").Split('/').Any(x => x.Length == 0 || x == "." || x == "..") &&
                    a.ruta.IndexOfAny(new[] { '\\', ':' }) < 0 &&
                    a.sha256 != null && a.sha256.Length == 64 && a.sha256.All(c => Uri.IsHexDigit(c)))
                    continue;
                else throw new Fallo("otro", "ruta no válida en el manifiesto");
            // The cache is only written when the folder already exists. A failed write is ignored
            // because the manifest is still valid.
            if (cache != null && clave != null && Directory.Exists(carpeta))
                try { File.WriteAllText(cache, clave + "\n" + new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(man)); }
                catch (Exception) { }
            return man;
        }

        /// <summary>El manifiesto guardado, si lo que se apuntó es lo mismo que hay en el portal.</summary>
        static Manifiesto LeeCopia(string ruta, string clave)
        {
            try
            {
                if (!File.Exists(ruta)) return null;
                var t = File.ReadAllText(ruta);
                int i = t.IndexOf('\n');
                // The first line of the cache file must equal the key. An empty first line or a
                // file without a newline counts as no copy.
                return i > 0 && t.Substring(0, i) == clave ? Red.Json<Manifiesto>(t.Substring(i + 1)) : null;
            }
            catch (Exception) { return null; }
        }

        string Cache { get { return Path.Combine(Carpeta, "huellas.json"); } }

        /// <summary>
        /// Los archivos que ya se comprobaron y se dejaron bien. Cada una se conoce por el tamaño, la
        /// fecha y la huella del manifiesto: si no ha cambiado nada, no se vuelve a leer.
        /// </summary>
        Dictionary<string, string> LeeVistos()
        {
            try
            {
                return File.Exists(Cache)
                    ? Red.Json<Dictionary<string, string>>(File.ReadAllText(Cache))
                    : new Dictionary<string, string>();
            }
            catch (Exception) { return new Dictionary<string, string>(); }
        }

        /// <summary>Tamaño, hora de modificación y huella: si una no mueve, ninguna.</summary>
        static string Sello(FileInfo i, string huella)
        { return i.Length + " " + i.LastWriteTimeUtc.Ticks + " " + huella; }

        void GuardaVistos(Manifiesto man)
        {
            try
            {
                var vistos = new Dictionary<string, string>();
                foreach (var a in man.archivos)
                {
                    var i = new FileInfo(Local(a.ruta));
                    if (i.Exists) vistos[a.ruta] = Sello(i, a.sha256);
                }
                File.WriteAllText(Cache, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(vistos));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Si lo que hay en la carpeta coincide con lo que se comprobó la última vez y con el manifiesto,
        /// y no sobra nada.
        /// </summary>
        public bool Intacto(Manifiesto man)
        {
            var vistos = LeeVistos();
            // An empty memory, from a first install, a repair or an unreadable file, always means
            // not intact.
            if (vistos.Count == 0 || !File.Exists(Ejecutable)) return false;
            foreach (var a in man.archivos)
            {
                string v;
                var info = new FileInfo(Local(a.ruta));
                // Any file that is missing, has a changed size or has a stamp different from the
                // one recorded makes the folder count as not intact.
                if (!vistos.TryGetValue(a.ruta, out v) || !info.Exists || info.Length != a.tamano || v != Sello(info, a.sha256)) return false;
            }
            return !SobrantesDeCodigo(man).Any() && !PaquetesSobrantes(man).Any();
        }

        /// <summary>Lo que quede libre en el disco donde está la carpeta; 0 si no se puede mirar.</summary>
        public static long Libre(string carpeta)
        {
            try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(carpeta))).AvailableFreeSpace; }
            catch (Exception) { return 0; }
        }

        /// <summary>Hay un Ralnera.exe de esta misma carpeta abierto. No se reemplaza nada con él corriendo.</summary>
        public bool EstaAbierto()
        {
            if (!Ajustes.EnWindows) return false;
            foreach (var p in Process.GetProcessesByName("Ralnera"))
                try { if (string.Equals(p.MainModule.FileName, Ejecutable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception) { }
            return false;
        }

        string Local(string ruta) { return Path.Combine(Juego, ruta.Replace('/', Path.DirectorySeparatorChar)); }

        static string Huella(string ruta)
        {
            using (var f = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
                using (var h = SHA256.Create()) return Red.Hexa(h.ComputeHash(f));
        }

        // -------------------------------------------------------------- progreso

        void Suma(long n, bool bajando)
        {
            lock (candado)
            {
                hecho += n;
                // Only downloaded bytes feed the speed window. Reused or copied bytes count
                // towards hecho alone.
                if (bajando) { bajados += n; ventana.Enqueue(new KeyValuePair<DateTime, long>(DateTime.UtcNow, bajados)); }
            }
        }

        void Emite(long total, int cuantos)
        {
            var al = AlProgreso; if (al == null) return;
            var p = new Progreso { modo = modo, total = total, totalArchivos = cuantos, pausado = pausado,
                porBajar = Interlocked.Read(ref porDescargar) };
            lock (candado)
            {
                // se recuerdan los últimos segundos; entre los dos extremos sale a cuánto se ha ido bajando
                var ya = DateTime.UtcNow.AddSeconds(-4);
                while (ventana.Count > 2 && ventana.Peek().Key < ya) ventana.Dequeue();
                    if (ventana.Count > 1)
                {
                    var viejo = ventana.Peek();
                    var nuevo = ventana.Last();
                    double seg = Math.Max((DateTime.UtcNow - viejo.Key).TotalSeconds, 0.001);
                    // Below 0.4 s of span the estimate is too noisy, so vel stays at 0.
                    if (seg > 0.4) p.vel = (nuevo.Value - viejo.Value) / seg;
                }
                // hecho may briefly pass total while partial bytes are still counted before a
                // retry subtracts them. The clamp stops the bar from going over.
                p.hecho = Math.Min(hecho, total);
                p.archivos = archivos;
            }
            // The remaining time is only given when speed exceeds 1000 B/s. Otherwise it is -1.
            p.resta = p.vel > 1000 ? (total - p.hecho) / p.vel : -1;
            al(p);
        }

        // -------------------------------------------------------------- instalación

        /// <summary>Deja la carpeta lista. reparar deja fuera la memoria de lo que ya se comprobó:
        /// lo que hay se mira entero, aunque no haya cambiado nada.</summary>
        public void Instala(string idioma, bool reparar = false)
        {
            cancelado = false; pausado = false;
            if (EstaAbierto()) throw new Fallo("abierto");
            modo = "prep";
            Emite(0, 0);
            var man = PideManifiesto(Carpeta);
            // la memoria de lo que ya se verificó deja la comprobación en pasar sobre los archivos sin
            // volverlos a abrir
            var vistos = reparar ? new Dictionary<string, string>() : LeeVistos();
            long total = man.archivos.Sum(a => a.tamano);
            int cuantos = man.archivos.Count;

            // A Windows path longer than 259 characters would fail. The longest manifest path plus
            // the separator and «.parte» is checked up front, before anything is written.
            if (Ajustes.EnWindows && Juego.Length + 1 + man.archivos.Max(a => a.ruta.Length) + ".parte".Length > Ajustes.RutaMaxima)
                throw new Fallo("ruta");
            try
            {
                Directory.CreateDirectory(Juego);
                // The marker is removed first, so that VersionInstalada reports nothing while the
                // folder is being changed.
                if (File.Exists(Marca)) File.Delete(Marca);
                // no se quitará hasta que todos los archivos estén, renombrados y con su huella bien:
                // mientras exista se sabe que no se ha terminado y el «Jugar» no da por buena la instalación
                File.WriteAllText(EnCurso, "{}");
            }
            catch (Exception e) { throw new Fallo("disco", e.Message); }
            lock (candado) { hecho = 0; bajados = 0; archivos = 0; ventana.Clear(); }
            Interlocked.Exchange(ref porDescargar, -1);

            var sobrantes = PaquetesSobrantes(man);
            using (new Timer(_ => Emite(total, cuantos), null, 250, 250))
            {
                // Paso 1: lo que ya está bien puesto en la carpeta.
                modo = "comp";
                var faltan = new List<ArchivoMan>();
                // Checking uses between 4 and 12 threads, depending on the processor count. With 2
                // cores it uses 4; with 32 it uses 12.
                Reparte(man.archivos, Math.Max(4, Math.Min(12, Environment.ProcessorCount)), a =>
                {
                    string dest = Local(a.ruta);
                    var info = new FileInfo(dest);
                    bool ya = false;
                    if (info.Exists && info.Length == a.tamano)
                        try
                        {
                            // lo que ya se comprobó en una pasada anterior y no ha cambiado desde entonces no se vuelve a leer
                            string s; ya = (vistos.TryGetValue(a.ruta, out s) && s == Sello(info, a.sha256)) || Huella(dest) == a.sha256;
                        }
                        catch (IOException) { }
                    if (ya) { Suma(a.tamano, false); Interlocked.Increment(ref archivos); return; }
                    lock (faltan) faltan.Add(a);
                });
                // Paso 1.5: lo que falta y ya está en la carpeta con otro nombre se copia en vez de bajarse
                modo = "reusa";
                faltan = Reutiliza(faltan, man, sobrantes);

                long porBajar = faltan.Sum(a => a.tamano);
                long libre = Libre(Carpeta);
                // Besides what must be downloaded, 300 MB is left free. The check is skipped when
                // nothing needs downloading. Libre returns 0 when the disk cannot be read, so any
                // pending download then fails here.
                if (porBajar > 0 && libre < porBajar + Ajustes.MargenDisco) throw new Fallo("espacio");
                // a partir de aquí la barra y el tiempo tienen un total propio: lo que no se vuelve a
                // bajar no entra en la cuenta
                Interlocked.Exchange(ref porDescargar, porBajar);

                // Paso 2: el resto, de mayor a menor
                modo = "desc";
                // Six parallel downloads, largest files first, so a big file does not end up
                // running alone at the end.
                Reparte(faltan.OrderByDescending(a => a.tamano).ToList(), Ajustes.Paralelas, Trae);

                modo = "fin";
                Emite(total, cuantos);
                // No se llega aquí hasta que todo está renombrado y comprobado
                LimpiaSobrantes(man);
                // Extra bundles already moved during reuse no longer exist. Borra ignores missing
                // files.
                foreach (var g in sobrantes) Borra(g);
                EscribeOpciones(idioma);
                try
                {
                    var m = new Dictionary<string, object> { { "version", man.version }, { "fecha", DateTime.UtcNow.ToString("o") } };
                    File.WriteAllText(Marca, new JavaScriptSerializer().Serialize(m));
                    File.Delete(EnCurso);
                    // solo cuando ha salido bien del todo: si la instalación se rehace, se comprueba por completo
                    GuardaVistos(man);
                }
                catch (Exception e) { throw new Fallo("disco", e.Message); }
            }
            Emite(total, cuantos);
        }

        /// <summary>
        /// Los paquetes «.bundle» que hay en las carpetas StreamingAssets/aa/ del manifiesto y que el
        /// manifiesto no recoge. Se quitan al terminar la instalación.
        /// </summary>
        HashSet<string> PaquetesSobrantes(Manifiesto man)
        {
            var nuestros = new HashSet<string>(man.archivos.Select(a => Local(a.ruta)), StringComparer.OrdinalIgnoreCase);
            // Solo cuentan las carpetas de paquetes con un catalog en el manifiesto; en las demás
            // no se toca nada.
            var suyos = new Dictionary<string, int>();
            foreach (var a in man.archivos)
            {
                int i = a.ruta.IndexOf("StreamingAssets/aa/", StringComparison.Ordinal);
                if (i < 0 || !a.ruta.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase)) continue;
                var carpeta = a.ruta.Substring(0, i + "StreamingAssets/aa/".Length);
                int n;
                suyos[carpeta] = suyos.TryGetValue(carpeta, out n) ? n + 1 : 1;
            }
            var sobran = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var carpeta in suyos)
            {
                string dir = Local(carpeta.Key.TrimEnd('/'));
                if (!Directory.Exists(dir)) continue;
                var trozos = Directory.GetFiles(dir, "*.bundle", SearchOption.AllDirectories);
                // exigido a la carpeta entera, no a un archivo: si hay más del doble de paquetes que los
                // del manifiesto, la carpeta no se toca
                if (man.archivos.Any(a => a.ruta.StartsWith(carpeta.Key + "catalog.", StringComparison.Ordinal)) &&
                    carpeta.Value * 2 >= trozos.Length)
                    foreach (var x in trozos) if (!nuestros.Contains(x)) sobran.Add(x);
            }
            return sobran;
        }

        /// <summary>
        /// De lo que hay en la carpeta se toman los ficheros cuyo tamaño coincida con alguno que falte,
        /// y se comprueba la huella. Si coincide, se copia de ahí en vez de bajarse. Si el tamaño no
        /// coincide no se comprueba nada.
        /// </summary>
        List<ArchivoMan> Reutiliza(List<ArchivoMan> faltan, Manifiesto man, HashSet<string> sobrantes)
        {
            var tamanos = new HashSet<long>(faltan.Select(a => a.tamano));
            var nuestras = new HashSet<string>(faltan.Select(a => Local(a.ruta)), StringComparer.OrdinalIgnoreCase);
            var porTamano = new Dictionary<long, List<string>>();
            if (Directory.Exists(Juego))
                foreach (var f in new DirectoryInfo(Juego).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // el resto de un intento anterior está a medias: nunca se da por bueno
                    if (!tamanos.Contains(f.Length) || f.Name.EndsWith(".parte", StringComparison.Ordinal) ||
                        nuestras.Contains(f.FullName)) continue;
                    List<string> l;
                    if (!porTamano.TryGetValue(f.Length, out l)) porTamano[f.Length] = l = new List<string>();
                    l.Add(f.FullName);
                }
            // When no file on disk has a useful size, nothing is hashed and the list is returned
            // as it came.
            if (porTamano.Count == 0) return faltan;

            // cada huella se calcula una sola vez
            var huellas = new Dictionary<string, string>();
            // por dónde ha concordado cada uno que falta: con eso se sabe qué copias son las que
            // sustituyen algo y cuántas veces
            var origen = new Dictionary<ArchivoMan, string>();
            Reparte(faltan, 4, a =>
            {
                List<string> candidatos;
                if (!porTamano.TryGetValue(a.tamano, out candidatos)) return;
                // los que llevan el nombre del archivo que falta se prueban primero
                var clave = Path.GetFileNameWithoutExtension(a.ruta.Substring(a.ruta.LastIndexOf('/') + 1));
                // Candidates whose name contains the missing file's base name come first. A match
                // usually turns up there, so fewer large files get hashed.
                foreach (var otro in candidatos.OrderBy(x => Path.GetFileName(x).IndexOf(clave, StringComparison.OrdinalIgnoreCase) < 0 ? 1 : 0))
                {
                    // The check runs per candidate so that cancelling does not wait for the whole
                    // candidate list to be hashed.
                    if (cancelado) return;
                    string h;
                    lock (huellas) huellas.TryGetValue(otro, out h);
                    if (h == null)
                    {
                        // A candidate that cannot be read is skipped rather than stopping the
                        // reuse step.
                        try { h = Huella(otro); } catch (Exception) { continue; }
                        lock (huellas) huellas[otro] = h;
                    }
                    if (h == a.sha256) { lock (origen) origen[a] = otro; return; }
                }
            });

            // cuántos archivos que faltan tienen cada copia como origen
            var usos = origen.Values.GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
            var restan = new List<ArchivoMan>();
            foreach (var a in faltan)
            {
                // Checked once per file because this loop runs on a single thread, outside
                // Reparte.
                if (cancelado) throw new OperationCanceledException();
                string otro;
                if (!origen.TryGetValue(a, out otro)) { restan.Add(a); continue; }
                string dest = Local(a.ruta), parte = dest + ".parte";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // The read-only attribute is cleared first so that Delete does not fail on
                    // such a file.
                    if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                    // Si es el último uso de un paquete sobrante, se mueve en vez de copiarse: así no
                    // queda duplicado en el disco hasta el final.
                    if (--usos[otro] == 0 && sobrantes.Contains(otro)) File.Move(otro, dest);
                    else { Borra(parte); File.Copy(otro, parte); File.Move(parte, dest); }
                    Suma(a.tamano, false); Interlocked.Increment(ref archivos);
                }
                catch (IOException) { Borra(parte); restan.Add(a); }
                catch (UnauthorizedAccessException) { Borra(parte); restan.Add(a); }
            }
            return restan;
        }

        /// <summary>Reparte la lista entre varios hilos que van tomando el siguiente archivo.</summary>
        void Reparte(List<ArchivoMan> lista, int hilos, Action<ArchivoMan> hace)
        {
            int siguiente = -1; Exception primero = null;
            var hebras = Enumerable.Range(0, hilos).Select(_ => new Thread(() =>
            {
                // All threads stop taking work after the first error or a cancel. Files already
                // being handled are allowed to finish.
                while (!cancelado && primero == null)
                {
                    int i = Interlocked.Increment(ref siguiente);
                    if (i >= lista.Count) return;
                    try { hace(lista[i]); }
                    catch (Exception e) { Interlocked.CompareExchange(ref primero, e, null); }
                }
            }) { IsBackground = true }).ToList();
            hebras.ForEach(x => x.Start()); hebras.ForEach(x => x.Join());
            if (cancelado) throw new OperationCanceledException();
            // Errors other than Fallo and cancellation reach the caller as a disk Fallo carrying
            // the original message.
            if (primero != null) throw (primero is Fallo || primero is OperationCanceledException) ? primero : new Fallo("disco", primero.Message);
        }

        void Trae(ArchivoMan a)
        {
            string dest = Local(a.ruta), parte = dest + ".parte";
            try { Directory.CreateDirectory(Path.GetDirectoryName(dest)); }
            catch (Exception e) { throw new Fallo("disco", e.Message); }
            for (int intento = 0; ; )
            {
                while (pausado && !cancelado) Thread.Sleep(200);
                if (cancelado) throw new OperationCanceledException();
                long quedan = 0; string motivo = null;
                var pedido = Red.Pide(Ajustes.Base + "/descargas/archivos/" + a.sha256);
                lock (candado) vivas.Add(pedido);
                try
                {
                    // Pausa or Cancela may have run Corta before this request was added to vivas.
                    // In that case nothing would abort it, so it is aborted here and the catch
                    // below handles it like any other cut.
                    if (pausado || cancelado) pedido.Abort();
                    string huella;
                    // se lee y se escribe de 128 KB en 128 KB, calculando la huella a la vez
                    using (var r = pedido.GetResponse())
                        using (var de = r.GetResponseStream())
                            using (var f = Abre(parte))
                                using (var h = SHA256.Create())
                                {
                                    var cacho = new byte[128 * 1024];
                                    int n;
                                    while ((n = de.Read(cacho, 0, cacho.Length)) > 0)
                                    {
                                        try { f.Write(cacho, 0, n); }
                                        catch (IOException e) { throw new Fallo("disco", e.Message); }
                                        h.TransformBlock(cacho, 0, n, cacho, 0);
                                        quedan += n; Suma(n, true);
                                    }
                                    h.TransformFinalBlock(cacho, 0, 0);
                                    huella = Red.Hexa(h.Hash);
                                }
                    if (huella != a.sha256) motivo = "huella distinta en " + a.ruta;
                    else
                    {
                        try
                        {
                            // The read-only attribute is cleared first so the old file can be
                            // deleted before the rename.
                            if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                            File.Move(parte, dest);
                        }
                        catch (Exception e) { throw new Fallo("disco", e.Message); }
                        // This adds whatever part of the file's size the streamed bytes did not
                        // cover, so that hecho always grows by exactly a.tamano per finished file.
                        // For a 1000-byte entry that streamed 1000 bytes, it adds 0.
                        Suma(a.tamano - quedan, false); Interlocked.Increment(ref archivos);
                        break;
                    }
                }
                catch (Fallo) { Suma(-quedan, false); Borra(parte); throw; }
                catch (Exception e) { motivo = e.Message; }
                finally { lock (candado) vivas.Remove(pedido); }
                // lo que se bajó a medias no sirve y se vuelve a pedir
                Suma(-quedan, false); Borra(parte);
                if (cancelado) throw new OperationCanceledException();
                // A pause aborts the open requests, so the loop goes back to waiting at the top
                // without touching intento.
                if (pausado) continue;   // hacer la pausa no cuenta como intento
                // There are at most five attempts per file. The last motivo seen is the one
                // reported.
                if (++intento >= 5) throw new Fallo("red", motivo);
                // The wait grows with each attempt: 1 s, 2 s, 3 s, then 4 s.
                Thread.Sleep(intento * 1000);
            }
        }

        static FileStream Abre(string ruta)
        {
            try { return new FileStream(ruta, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024); }
            catch (Exception e) { throw new Fallo("disco", e.Message); }
        }

        static void Borra(string ruta) { try { if (File.Exists(ruta)) File.Delete(ruta); } catch (Exception) { } }

        // -------------------------------------------------------------- sobras y opciones

        /// <summary>Quita lo que quede de una instalación anterior y ya no está en el manifiesto.</summary>
        void LimpiaSobrantes(Manifiesto man)
        {
            foreach (var f in SobrantesDeCodigo(man).ToList()) Borra(f);
        }

        IEnumerable<string> SobrantesDeCodigo(Manifiesto man)
        {
            var buenos = new HashSet<string>(man.archivos.Select(a => Local(a.ruta)), StringComparer.OrdinalIgnoreCase);
            foreach (var dir in new[] { "Ralnera_Data/Managed", "Ralnera_Data/Plugins", "MonoBleedingEdge" })
            {
                var abajo = Local(dir);
                if (!Directory.Exists(abajo)) continue;
                foreach (var f in Directory.GetFiles(abajo, "*", SearchOption.AllDirectories))
                    if (!buenos.Contains(f)) yield return f;
            }
        }

        /// <summary>
        /// Deja en Option.ini el idioma de las misiones según el idioma elegido y, si no estaba ya,
        /// el antialiasing.
        /// </summary>
        public void EscribeOpciones(string idioma)
        {
            string ini = Path.Combine(Juego, "Option.ini");
            try
            {
                // Option.ini is read and written as Latin-1, so bytes outside ASCII come back
                // unchanged.
                var latin1 = Encoding.GetEncoding(28591);
                var lineas = File.Exists(ini) ? File.ReadAllLines(ini, latin1).ToList() : new List<string>();
                bool es = idioma == "es";
                Pon(lineas, "GAME_OPTION", "QuestLang", es ? "SPN" : "ENG", true);
                Pon(lineas, "GAME_OPTION", "OtherLangQuest", es ? "1" : "0", true);
                Pon(lineas, "GRAPHIC SETTING", "AntiAlising", "4", false);
                Directory.CreateDirectory(Juego);
                File.WriteAllText(ini, string.Join("\r\n", lineas) + "\r\n", latin1);
            }
            catch (Exception e) { throw new Fallo("disco", e.Message); }
        }

        internal static void Pon(List<string> l, string seccion, string clave, string valor, bool siempre)
        {
            int p = l.FindIndex(x => string.Equals(x.Trim(), "[" + seccion + "]", StringComparison.OrdinalIgnoreCase));
            // A missing section is added at the end together with its key.
            if (p < 0) { l.Add("[" + seccion + "]"); l.Add(clave + "=" + valor); return; }
            for (int i = p + 1; i < l.Count && !l[i].Trim().StartsWith("["); i++)
            {
                var kv = l[i].Split(new[] { '=' }, 2);
                if (kv.Length == 2 && string.Equals(kv[0].Trim(), clave, StringComparison.OrdinalIgnoreCase))
                { if (siempre) l[i] = clave + "=" + valor; return; }
            }
            // A missing key goes right under the section header.
            l.Insert(p + 1, clave + "=" + valor);
        }
    }
}
