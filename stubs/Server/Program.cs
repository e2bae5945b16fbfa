// Starts the stand-in server (see StandInServer.cs) and feeds it the commands typed here.
using System;
using System.IO;
using DormeVia.StandIn;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "stand-in-files");
var server = new StandInServer("http://localhost:8787/", folder, Console.Out);
server.Start();
Console.WriteLine("Stand-in server on ws://localhost:8787/, frames and files in " + folder);
Console.WriteLine("Commands: request <name> [company] | start [unattended] | end | monitor <n> | move <x> <y> | click [left|right|middle] | wheel <delta> | key <vk> | clip <text> | send <path> | elevate");
string? line;
while ((line = Console.ReadLine()) != null)
{
    try { await server.CommandAsync(line); }
    catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
}
