using System;

namespace Ralnera
{
    // Todo lo que puede cambiar está aquí: la dirección del servidor, la huella
    // del certificado y las rutas que dependen del sistema. No tiene dependencias.
    public static class Ajustes
    {
        // Dirección de la instalación. La variable de entorno manda sobre ella,
        // que es como se revisa sin tener que volver a compilar.
        public static readonly string Base =
            (Environment.GetEnvironmentVariable("RALNERA_SERVIDOR") ?? "https://192.168.78.226:8443")
                .TrimEnd('/');

        // Huella del certificado autofirmado: sustituye a una autoridad reconocida,
        // que no hay. Solo se acepta la conexión que cumple esta huella.
        public const string HuellaCertificado =
            "60fc3584fbb9bee9ffd8a61908c4fd8fd8c5b901383fd0ed4824c3cc020916fd";

        // El juego compilado para Windows de 64 bits.
        public const string Plataforma = "StandaloneWindows64";

        // Descargas a la vez.
        public const int Paralelas = 6;

        // Hueco libre que deja sin gastar en el disco (300 MB).
        public const long MargenDisco = 300_000_000;

        // Longitud máxima de una ruta en Windows sin tocar el sistema.
        public const int RutaMaxima = 259;

        /// <summary>
        /// True only on NT-family Windows; other platform values give false, so callers must not
        /// assume Windows paths or limits apply.
        /// </summary>
        public static bool EnWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }
    }
}
