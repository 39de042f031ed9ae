using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirador.DeviceAgent.Tests;

/// <summary>
/// The portal stand-in on a free loopback port, with idle thresholds of 3 and 6 seconds; the agent
/// finds it through MIRADOR_SERVER. Its console is read for the codes and fed the administrator's lines.
/// </summary>
public sealed class PortalFixture : IDisposable
{
    private readonly System.Diagnostics.Process portal;
    private readonly List<string> lines = new();

    public PortalFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent!;
        var dll = Path.Combine(bin.Parent!.Parent!.Parent!.Parent!.FullName, "stubs", "PortalStub", "bin", bin.Name, "net10.0", "PortalStub.dll");
        portal = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --idle-warning 3 --idle-lock 6")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        portal.OutputDataReceived += (_, line) => { lock (lines) if (line.Data != null) lines.Add(line.Data); };
        portal.BeginOutputReadLine();
        WaitFor("Portal stand-in on (.*);");
        Environment.SetEnvironmentVariable("MIRADOR_SERVER", Url);
    }

    public string Url { get; }

    /// <summary>The first group of the newest console line that matches, waiting for one.</summary>
    public void Clear() { lock (lines) lines.Clear(); }

    public string WaitFor(string pattern)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < end)
        {
            lock (lines)
                for (int i = lines.Count - 1; i >= 0; i--)
                    if (Regex.Match(lines[i], pattern) is { Success: true } match) { lines.RemoveRange(0, i + 1); return match.Groups[1].Value; }
            Thread.Sleep(20);
        }
        throw new TimeoutException("The portal stand-in never printed " + pattern);
    }

    /// <summary>An administrator's line, once the stand-in has carried it out.</summary>
    public void Admin(string line)
    {
        portal.StandardInput.WriteLine(line);
        WaitFor($"> ({line}): done");
    }

    /// <summary>The stand-in's line for one device: status, state, idle, employee, ack.</summary>
    public string Device(string id)
    {
        portal.StandardInput.WriteLine("devices");
        return WaitFor($"^({id} status.*)");
    }

    public void Dispose() => portal.Kill();
}

[CollectionDefinition("portal")]
public sealed class PortalCollection : ICollectionFixture<PortalFixture>;

/// <summary>
/// Starts the agent as Program.Main does, in a home of its own, and pumps its window's messages on
/// the test's thread so that the form's handlers and their awaits run as in the program.
/// </summary>
public abstract class AgentTest : IDisposable
{
    protected readonly PortalFixture Portal;
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "mirador-" + Guid.NewGuid().ToString("N"));
    private protected AgentApplicationContext App = null!;

    protected AgentTest(PortalFixture portal)
    {
        Portal = portal;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // The desktop's browser: a recording xdg-open.
        Directory.CreateDirectory(Path.Combine(Home, "bin"));
        File.WriteAllText(Path.Combine(Home, "bin", "xdg-open"), $"#!/bin/sh\necho \"$@\" > {Home}/opened\n");
        System.Diagnostics.Process.Start("chmod", $"+x {Home}/bin/xdg-open")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Start();
    }

    private protected AgentState State => Field<AgentState>(App, "state");
    private protected EnrollmentForm Form => Field<EnrollmentForm>(App, "form");
    protected string Shown(string label) => Control<Label>(label).Text;
    protected string DeviceId => Field<AgentApi>(State, "api").DeviceId;

    protected void Start()
    {
        App = new AgentApplicationContext();
        Until(() => State.Connection is "Verify staff email" or "Waiting for administrator" or "Online");
    }

    protected static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner);
    protected T Control<T>(string name) => Field<T>(Form, name);

    protected ToolStripItem TrayItem(string text) => Field<NotifyIcon>(App, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == text);

    protected void Type(string box, string text) => Control<TextBox>(box).Text = text;

    /// <summary>Clicks a button of the window and waits until the call it starts has finished.</summary>
    protected void Click(string button)
    {
        Portal.Clear();
        Control<Button>(button).PerformClick();
        Until(() => !State.IsBusy);
    }

    /// <summary>One tick of the window's check-in timer.</summary>
    protected void Tick()
    {
        typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Control<System.Windows.Forms.Timer>("timer"), [EventArgs.Empty]);
        Until(() => !State.IsBusy);
    }

    protected static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The agent never got there.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>The staff email and its code, as a person would enter them.</summary>
    protected void VerifyEmail(string email = "ana.ruiz@mirador-hotel.example")
    {
        Type("email", email);
        Click("sendCode");
        Type("verificationCode", Portal.WaitFor("verification code is (\\d{6})"));
        Click("verify");
    }

    /// <summary>The email code, then the onsite code.</summary>
    protected void Enrol()
    {
        VerifyEmail();
        Type("recoveryCode", Portal.WaitFor("onsite approval code for .*: (\\S+)"));
        Click("recover");
    }

    /// <summary>Input on the X display, so that the idle time starts again.</summary>
    protected static void TouchDisplay() => System.Diagnostics.Process.Start("xdotool", "key shift")!.WaitForExit();

    public void Dispose()
    {
        App.ExitThread();
        Application.DoEvents();
    }
}
