// Stand-in for the Windows shell's "open" of a document, compiled into the server only where the
// build does not run on Windows: Mono's Process.Start with UseShellExecute fails on a file that is
// not a program before it calls xdg-open (mono/mono#17204). It has just the member that SetupWindow
// and Program call. A document started with UseShellExecute goes to xdg-open, which hands it to the
// desktop's handler, and is not waited for; every other start (a program, or a start with a verb
// such as "runas") goes to System.Diagnostics.Process.Start unchanged.
using System.Diagnostics;

namespace T2medServer;

internal static class Process
{
    public static System.Diagnostics.Process? Start(ProcessStartInfo start)
    {
        var document = start.UseShellExecute && start.Verb == ""
            && !string.Equals(Path.GetExtension(start.FileName), ".exe", StringComparison.OrdinalIgnoreCase);
        return System.Diagnostics.Process.Start(document
            ? new ProcessStartInfo("xdg-open", "\"" + start.FileName + "\"") { UseShellExecute = false }
            : start);
    }
}
