/*
 * AgentState keeps this computer's enrollment and heartbeat state and drives the portal server
 * through AgentApi, saving the device id and status to a JSON file under local application data.
 * Every public operation runs through RunAsync. RunAsync sets IsBusy, clears the error and raises
 * Changed before and after the work, and turns any exception into ErrorMessage and "Disconnected".
 * Until the device is approved, each tick registers again; once it is approved, each tick sends a
 * heartbeat that reports online, idle or locked from input idleness and applies any command the
 * server returns. AgentApplicationContext owns one AgentState, shows the enrollment form and a
 * tray menu wired to its operations, and disposes all of them on exit.
 */
using System.Drawing;
using System.Text.Json;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Mirador.DeviceAgent;

internal sealed class AgentState : IDisposable
{
    private static readonly string Server = Environment.GetEnvironmentVariable("MIRADOR_SERVER") ?? "https://agent-server.example";
    private readonly string statePath;
    private readonly DeviceIdentity identity;
    private readonly AgentApi api;
    /// <summary>
    /// Set by a local lock or sign-out and by the server's lock, sign_out or require_full_login
    /// commands, and cleared only by an unlock command. While it is set, every heartbeat reports
    /// locked whatever the idle time.
    /// </summary>
    private bool forcedLocked;
    /// <summary>
    /// Holds the last command received so the next heartbeat can acknowledge it. It is cleared only
    /// after that heartbeat call returns, so if the call throws, the acknowledgement is sent again
    /// on the next attempt.
    /// </summary>
    private string? lastCommand;
    /// <summary>
    /// These defaults apply only until the first heartbeat response replaces both thresholds with
    /// the server's values.
    /// </summary>
    private int warningSeconds = 480;
    private int lockSeconds = 600;

    public event Action? Changed;
    public string Status { get; private set; }
    public string? ActivationCode { get; private set; }
    public string? CurrentEmployee { get; private set; }
    public DateTimeOffset? LastCheckIn { get; private set; }
    public string Connection { get; private set; } = "Starting…";
    public string? ErrorMessage { get; private set; }
    public string? EnrollmentMessage { get; private set; }
    public string? VerificationDestination { get; private set; }
    public bool IsApproved => Status == "approved";
    public bool IsHardwareBacked { get; }
    public bool IsBusy { get; private set; }

    public AgentState()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirador Hotel", "Device Agent");
        Directory.CreateDirectory(folder);
        statePath = Path.Combine(folder, "state.json");
        // The saved state is loaded before the API client is built so the client resumes with the
        // stored device id. With no file, or an unreadable one, the status starts as pending.
        var saved = Load();
        Status = saved?.Status ?? "pending";
        identity = new DeviceIdentity();
        api = new AgentApi(Server, identity, saved?.DeviceId);
        IsHardwareBacked = identity.IsHardwareBacked;
        EnsureStartsWithWindows();
    }

    public async Task InitializeAsync() => await RegisterOrRefreshAsync();
    public async Task TickAsync()
    {
        // Skipping while busy keeps a timer tick from starting a second call while one is still
        // running.
        if (IsBusy) return;
        if (IsApproved) await RunAsync(SendHeartbeatAsync); else await RegisterOrRefreshAsync();
    }

    public async Task RequestVerificationAsync(string email)
    {
        if (IsBusy) return;
        await RunAsync(async () =>
        {
            var response = await api.RequestVerificationAsync(email.Trim());
            VerificationDestination = response.Destination;
            EnrollmentMessage = response.Message;
            Connection = "Verification required";
        });
    }

    public async Task VerifyEnrollmentAsync(string code)
    {
        if (IsBusy) return;
        await RunAsync(async () =>
        {
            // Only digits are sent, so "123 456" or "123-456" becomes "123456".
            var response = await api.VerifyEnrollmentAsync(new string(code.Where(char.IsDigit).ToArray()));
            Status = response.Status;
            EnrollmentMessage = response.Message;
            ActivationCode = null;
            Connection = "Waiting for administrator";
            Save();
        });
    }

    public async Task RecoverEnrollmentAsync(string code)
    {
        if (IsBusy) return;
        await RunAsync(async () =>
        {
            var response = await api.RecoverEnrollmentAsync(code.Trim());
            Status = response.Status;
            EnrollmentMessage = response.Message;
            Connection = IsApproved ? "Connected" : "Waiting for administrator";
            Save();
            // The heartbeat is called directly inside the same action, so IsBusy and the error
            // handling cover both calls. A nested RunAsync would clear IsBusy in its finally block
            // while the outer work was still running.
            if (IsApproved) await SendHeartbeatAsync();
        });
    }

    public async Task OpenPortalAsync()
    {
        await RunAsync(async () =>
        {
            var launch = await api.LaunchAsync();
            Process.Start(new ProcessStartInfo(launch.LaunchUrl!) { UseShellExecute = true });
        });
    }

    public async Task LockNowAsync()
    {
        // The flag is set before the call, so if the lock request fails, the next successful
        // heartbeat still reports locked.
        forcedLocked = true;
        await RunAsync(async () => { await api.ActionAsync("lock"); await SendHeartbeatAsync(); });
    }

    public async Task SignOutAsync()
    {
        forcedLocked = true;
        CurrentEmployee = null;
        await RunAsync(async () => { await api.ActionAsync("sign_out"); await SendHeartbeatAsync(); });
    }

    private async Task RegisterOrRefreshAsync() => await RunAsync(async () =>
    {
        Connection = "Registering…";
        var response = await api.RegisterAsync();
        // The server's device id is adopted first, so the Save below persists it for later runs.
        api.DeviceId = response.DeviceId;
        Status = response.Status;
        ActivationCode = response.ActivationCode;
        // Approved shows "Connected", awaiting_approval shows "Waiting for administrator", and any
        // other status, such as pending, asks for the staff email.
        Connection = IsApproved ? "Connected" : Status == "awaiting_approval" ? "Waiting for administrator" : "Verify staff email";
        Save();
        if (IsApproved) await SendHeartbeatAsync();
    });

    private async Task SendHeartbeatAsync()
    {
        int idleSeconds = DeviceMetadata.IdleSeconds;
        // Example with the default thresholds: 100 s idle gives online, 500 s gives idle, and 600
        // s or more gives locked. With forcedLocked set, any idle time gives locked.
        string state = forcedLocked || idleSeconds >= lockSeconds ? "locked"
            : idleSeconds >= warningSeconds ? "idle" : "online";
        var response = await api.HeartbeatAsync(state, idleSeconds, lastCommand);
        lastCommand = null;
        Status = response.Status;
        CurrentEmployee = response.CurrentEmployee;
        warningSeconds = response.IdleWarningSeconds;
        lockSeconds = response.IdleLockSeconds;
        LastCheckIn = DateTimeOffset.Now;
        // All three states are non-empty, so indexing the first letter is safe; "idle" is shown as
        // "Idle".
        Connection = IsApproved
            ? state[0].ToString().ToUpperInvariant() + state[1..]
            : Status;
        // The command is applied after the response fields are stored. ApplyCommand records it so
        // the next heartbeat acknowledges it.
        if (!string.IsNullOrWhiteSpace(response.Command)) ApplyCommand(response.Command);
    }

    private void ApplyCommand(string command)
    {
        lastCommand = command;
        if (command is "lock" or "require_full_login" or "sign_out") forcedLocked = true;
        if (command == "unlock") forcedLocked = false;
        if (command == "sign_out") CurrentEmployee = null;
    }

    private async Task RunAsync(Func<Task> action)
    {
        IsBusy = true;
        ErrorMessage = null;
        NotifyChanged();
        // Save and the API calls throw into this catch. A failed step leaves any earlier state
        // changes in place and shows the exception message.
        try { await action(); ErrorMessage = null; }
        catch (Exception exception) { ErrorMessage = exception.Message; Connection = "Disconnected"; }
        finally { IsBusy = false; NotifyChanged(); }
    }

    private void EnsureStartsWithWindows()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            // A per-user Run entry holding the quoted executable path makes Windows start the
            // agent at sign-in. Any registry failure is ignored so the agent still starts.
            key?.SetValue("ZalsaRel", "\"" + Environment.ProcessPath + "\"");
        }
        catch { }
    }

    private SavedState? Load()
    {
        // A missing or malformed file gives null, and the constructor then falls back to its
        // defaults.
        try { return File.Exists(statePath) ? JsonSerializer.Deserialize<SavedState>(File.ReadAllText(statePath)) : null; }
        catch { return null; }
    }
    private void Save() => File.WriteAllText(statePath, JsonSerializer.Serialize(new SavedState(api.DeviceId, Status)));
    private void NotifyChanged() => Changed?.Invoke();
    public void Dispose() { api.Dispose(); identity.Dispose(); }

    private sealed record SavedState(string? DeviceId, string Status);
}

internal sealed class AgentApplicationContext : ApplicationContext
{
    private readonly EnrollmentForm form;
    private readonly NotifyIcon tray;
    private readonly AgentState state = new AgentState();

    public AgentApplicationContext()
    {
        form = new EnrollmentForm(state);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open device agent", null, (_, _) => ShowForm());
        // These are async void handlers. Errors from the state operations are caught inside
        // RunAsync and shown through ErrorMessage.
        menu.Items.Add("Open hotel portal", null, async (_, _) => await state.OpenPortalAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Lock portal access", null, async (_, _) => await state.LockNowAsync());
        menu.Items.Add("Sign out employee", null, async (_, _) => await state.SignOutAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
        tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "Mirador Hotel Device Agent",
            Visible = true,
            ContextMenuStrip = menu,
        };
        tray.DoubleClick += (_, _) => ShowForm();
        form.Show();
    }

    protected override void ExitThreadCore()
    {
        // The icon is hidden before it is disposed so it does not stay in the notification area
        // after exit.
        tray.Visible = false;
        tray.Dispose();
        form.Dispose();
        state.Dispose();
        base.ExitThreadCore();
    }

    private void ShowForm()
    {
        if (!form.Visible) form.Show();
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }
}
