// The start: loads the plug-in as BepInEx would, then reads one command a line from standard input.
using System;
using System.IO;
using TSDynamicWeatherEffects.Example;

var host = new GameHost(Directory.GetCurrentDirectory());
Console.WriteLine(host.TakeOutput());
string? line;
while ((line = Console.ReadLine()) is not null)
{
    if (line.Trim().Length == 0) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line.Trim());
    Console.WriteLine(host.Execute(line));
    if (host.HasQuit) break;
}
