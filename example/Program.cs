using System;
using LaudMod.Example;

// The start: the plug-ins load into the example world, then each line of standard input is one
// of the player's actions (see README.md).
var host = new GameHost();
string line;
while ((line = Console.ReadLine()) != null)
{
    host.Run(line);
}
