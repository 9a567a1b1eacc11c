// QuickWake's start: does Rhino's part for the plug-in. Loads QuickWakePlugIn, opens the model named
// on the command line, opens the QuickWake panel, then runs the commands typed on standard input.
using QuickWake.Example;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- MODEL.obj < commands.txt");
    return 2;
}
var host = RhinoHost.Start();
host.OpenModel(args[0]);
host.OpenPanel();
host.RunAll(Console.In);
return 0;
