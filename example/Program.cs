// Starts the stand-in game with the plug-ins, then runs the commands typed on standard input.
using System;
using System.IO;
using Example;

var anfitrion = Anfitrion.Iniciar(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
Console.WriteLine("Listo. Órdenes: " + Anfitrion.Uso);
string linea;
while ((linea = Console.ReadLine()) != null)
{
    if (linea.Trim().Length == 0) continue;
    Console.WriteLine("> " + linea.Trim());
    if (!anfitrion.Ejecutar(linea)) break;
}
