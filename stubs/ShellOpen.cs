// Stand-in: the shell's "open" of a URL (Process.Start with UseShellExecute) under Mono 6.8, whose
// ShellExecute gives up before it reaches xdg-open once the URL itself is not a program. Off Windows
// a URL goes to the desktop's xdg-open; everything else goes to System.Diagnostics.Process as before.
namespace Mirador.DeviceAgent;

internal static class Process
{
    public static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo startInfo) =>
        startInfo.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix && Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out var uri) && !uri.IsFile
            ? System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false })
            : System.Diagnostics.Process.Start(startInfo);
}
