// Stand-in of the phone's launcher: boots the stand-in device on its data folder (default .device),
// launches the app's main activity, then reads the user's input as device commands, one a line, and
// prints the screen after each.
using System;

var session = StandIn.Session.Start(args.Length > 0 ? args[0] : ".device", typeof(AlneZa.App).Assembly);
Console.WriteLine(session.Execute("screen"));
string line;
while (!session.Ended && (line = Console.ReadLine()) != null)
{
	if (line.Trim().Length == 0) continue;
	if (Console.IsInputRedirected) Console.WriteLine("> " + line);
	Console.WriteLine(session.Execute(line));
}
