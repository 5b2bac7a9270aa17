using System;
using System.Collections.Generic;

namespace Ralnera
{
    // Forma del manifiesto que publica el servidor. Los nombres son los de JSON.
    public class ArchivoMan
    {
        public string ruta;
        public string sha256;
        public long tamano;
    }

    /// <summary>
    /// If the JSON lacks "archivos", the list stays null rather than empty, so callers must check
    /// before iterating.
    /// </summary>
    public class Manifiesto
    {
        public string version;
        public List<ArchivoMan> archivos;
    }

    // Un fallo que sale al exterior con un código estable.
    public class Fallo : Exception
    {
        /// <summary>
        /// Stable code callers can match on; the exception message carries only the free-form
        /// detail, which may be empty.
        /// </summary>
        public readonly string Clave;
        public Fallo(string clave, string detalle = "") : base(detalle) { Clave = clave; }
    }

    // Lo que se cuenta mientras se trabaja.
    public class Progreso
    {
        public string modo;
        public long hecho;        // bytes ya guardados en disco
        public long total;        // bytes en total
        /// <summary>
        /// Starts at -1 so "not yet known" is distinct from zero bytes left to download.
        /// </summary>
        public long porBajar = -1;
        public double vel;        // bytes por segundo
        public double resta;      // segundos estimados
        public int archivos;
        public int totalArchivos; // en total
        public bool pausado;
    }
}
