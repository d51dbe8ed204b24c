// The start: a hosted world with the plug-in loaded, driven by typed commands, one a line, until quit or end of input.
using System;
using PovStrongboxes;
using StandIn;

var options = new WorldOptions();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--world": options.World = args[++i]; break;
        case "--player": options.Player = args[++i]; break;
        case "--level": options.Level = int.Parse(args[++i]); break;
        case "--pov": options.Pov = args[++i]; break;
        case "--russian": options.Russian = true; break;
        default: System.Console.Error.WriteLine("Usage: [--world NAME] [--player NAME] [--level N] [--pov VERSION] [--russian]"); return 2;
    }
}
var world = World.Start(typeof(Boxes), options);
System.Console.WriteLine($"World {options.World} started; {options.Player} stands at its centre. Type commands, or quit.");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    System.Console.WriteLine("> " + line.Trim());
    world.Run(line);
    if (line.Trim() == "quit") return 0;
}
world.Quit();
return 0;
