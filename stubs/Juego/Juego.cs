// Stand-in for the game (Unity's Ralnera.exe), which the launcher starts from Juego/ in the install
// folder: it prints what the launcher handed it in its environment and ends. The permit itself is
// never printed, only its decoded length.
using System;

static class Juego
{
    static int Main()
    {
        var permiso = Environment.GetEnvironmentVariable("RALNERA_PERMISO");
        int largo;
        try { largo = permiso == null ? -1 : Convert.FromBase64String(permiso).Length; }
        catch (FormatException) { largo = -1; }
        Console.WriteLine("RALNERA_LANZADOR=" + Environment.GetEnvironmentVariable("RALNERA_LANZADOR"));
        Console.WriteLine("RALNERA_CUENTA=" + Environment.GetEnvironmentVariable("RALNERA_CUENTA"));
        Console.WriteLine("RALNERA_PANTALLA=" + Environment.GetEnvironmentVariable("RALNERA_PANTALLA"));
        Console.WriteLine("RALNERA_PERMISO: " + (largo < 0 ? "none" : largo + " bytes"));
        return largo == 32 ? 0 : 1;
    }
}
