// The start: `dotnet run --project stubs/Host -- [--root DIR] [--mod ID]...` starts a HostSession under DIR
// (default ./run; each --mod lists another installed mod's id) and runs standard input one line at a time.
using System;
using System.Collections.Generic;
using Wildblood.Host;

string root = "run";
var mods = new List<string>();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--root") root = args[++i];
    else if (args[i] == "--mod") mods.Add(args[++i]);

HostSession session = HostSession.Start(root, mods.ToArray());
System.Console.Write(session.Output());
string line;
while (session.Running && (line = System.Console.ReadLine()) != null)
    System.Console.Write(session.Run(line));
session.Stop();
System.Console.Write(session.Output());
