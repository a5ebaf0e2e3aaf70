// Stand-in for the Rhino application (Rhino can't be had here): starts the host, loads the
// SelvoTro plug-in and treats stdin as Rhino's command line ("{..." lines are page messages).
using Rhino;
using Rhino.StandIn;

namespace RhinoStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var lastScript = DateTime.UtcNow;
        Host.ScriptRun += script =>
        {
            lastScript = DateTime.UtcNow;
            Console.WriteLine($"script: {script}");
        };
        Host.Start();
        // Rhino's platforms always have the user's application-data folder; .NET gives the
        // plug-in an empty path (so files land in the working folder) when it is missing.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        if (args.Length > 0)
            RunCommand($"_-Open \"{args[0].Replace("\"", "\"\"")}\"");
        Host.LoadPlugIn(typeof(SelvoTro.SelvoTroPlugin).Assembly);

        while (Console.ReadLine() is { } line)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            try
            {
                if (line.StartsWith('{')) Host.PostMessage(line);
                else RunCommand(line);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"error: {ex.Message}");
            }
        }

        // Give queued and in-flight async work (RPC calls may go to the network) time to finish:
        // done once the UI queue is empty and no script has appeared for 2 s.
        do
        {
            Host.Drain();
            Thread.Sleep(100);
        } while (DateTime.UtcNow - lastScript < TimeSpan.FromSeconds(2));
        Host.Drain();
        return 0;
    }

    private static void RunCommand(string script)
    {
        var (urlBefore, htmlBefore) = (Host.PageUrl, Host.PageHtml);
        Host.RunOnUi(() => RhinoApp.RunScript(script, true));
        Host.Drain();
        if (Host.PageUrl != urlBefore || Host.PageHtml != htmlBefore)
            Console.WriteLine(Host.PageHtml is { } html ? $"page: html ({html.Length} chars)" : $"page: {Host.PageUrl}");
    }
}
