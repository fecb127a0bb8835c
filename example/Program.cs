using System;
using LockedCargo.Example;

// The start: one command a line from standard input (../shared/design.md lists them), until quit.
using World world = new World();
string line;
while (!world.Done && (line = Console.ReadLine()) != null)
{
    world.Run(line);
}
