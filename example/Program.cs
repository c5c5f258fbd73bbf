using System;
using Seelenanker.Example;

// Reads commands from standard input, one a line, until quit or the end of the input.
var host = new Host();
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    string output = host.Execute(line);
    if (output == null) break;
    if (output.Length > 0) Console.WriteLine(output);
}
