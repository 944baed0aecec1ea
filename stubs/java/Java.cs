// Stand-in for java.exe and javaw.exe of the Java 21 runtime image that the relays ship: hands its
// arguments to this machine's own `java` and returns its exit code.
using System.Diagnostics;
using System.Linq;

static class Java
{
    static int Main(string[] args)
    {
        string arguments = string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
        using (var java = Process.Start(new ProcessStartInfo("java", arguments) { UseShellExecute = false }))
        {
            java.WaitForExit();
            return java.ExitCode;
        }
    }
}
