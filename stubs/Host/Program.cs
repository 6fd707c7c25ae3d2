// The start: `dotnet run --project stubs/Host -- [--headless] [--dir DIR]`, then one action a line.
using System;
using System.IO;

var headless = Array.IndexOf(args, "--headless") >= 0;
var at = Array.IndexOf(args, "--dir");
var dir = at >= 0 && at + 1 < args.Length ? args[at + 1] : Directory.GetCurrentDirectory();
var world = new Host.World(dir, headless);
world.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    if (!world.Run(line)) return;
}
world.Quit();
