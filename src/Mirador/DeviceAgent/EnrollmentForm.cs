/*
 * Shows a WinForms window where a staff member enrolls this computer and, once it is approved,
 * controls it. All data lives in a shared AgentState. The form calls its async methods from button
 * clicks and a 30-second timer, and redraws itself whenever the state raises Changed. The state is
 * initialized only after the window is first shown, and the timer starts after that. Local checks
 * on each input decide whether a request reaches the state at all; otherwise they only set the
 * error text.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace Mirador.DeviceAgent;

sealed class EnrollmentForm : Form
{
    /// <summary>
    /// Shared with the rest of the agent; the form reads its properties and never keeps its own
    /// copy of the enrollment status.
    /// </summary>
    readonly AgentState state;
    readonly Label connection = new(), statusDetail = new(), error = new(), security = new();
    readonly TextBox email = new() { PlaceholderText = "Registered staff email" }, verificationCode = new() { PlaceholderText = "Six-digit email code", MaxLength = 6 }, recoveryCode = new() { PlaceholderText = "One-time onsite approval code", MaxLength = 20 };
    readonly Button sendCode = new() { Text = "Send verification code" }, verify = new() { Text = "Verify email" }, recover = new() { Text = "Use onsite code" }, openPortal = new() { Text = "Open hotel portal" }, lockNow = new() { Text = "Lock now" }, signOut = new() { Text = "Sign out employee" };
    /// <summary>
    /// Interval is in milliseconds, so each tick runs state.TickAsync every 30 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 30000 };

    public EnrollmentForm(AgentState state)
    {
        this.state = state;
        Text = "Mirador Hotel Device Agent"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(520, 650); Size = new Size(560, 720); BackColor = Color.FromArgb(244,247,248); Font = new Font("Segoe UI", 10F); Icon = SystemIcons.Application;
        BuildInterface();
        // Subscribing before the Shown handler runs means the first state changes from
        // InitializeAsync are already reflected on screen.
        state.Changed += RefreshState;
        // Initialization waits for the first Shown event, and the timer starts only after it
        // completes, so ticks never run against an uninitialized state.
        Shown += async (_, _) => { await state.InitializeAsync(); timer.Start(); };
        // A user close only hides the window and keeps the agent running; closes for other
        // reasons, such as Windows shutdown, go through.
        FormClosing += (_, eventArgs) => { if (eventArgs.CloseReason == CloseReason.UserClosing) { eventArgs.Cancel = true; Hide(); } };
        timer.Tick += async (_, _) => await state.TickAsync();
        sendCode.Click += async (_, _) => await RequestCodeAsync();
        verify.Click += async (_, _) => await VerifyAsync();
        recover.Click += async (_, _) => await RecoverAsync();
        openPortal.Click += async (_, _) => await state.OpenPortalAsync(); lockNow.Click += async (_, _) => await state.LockNowAsync(); signOut.Click += async (_, _) => await state.SignOutAsync();
        RefreshState();
    }

    void BuildInterface()
    {
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 8, AutoScroll = true };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var title = new Label { Text = "Mirador Hotel\nSecure computer connection", AutoSize = true, ForeColor = Color.FromArgb(13,43,66), Font = new Font("Segoe UI", 20F, FontStyle.Bold), Margin = new Padding(0,0,0,17) };
        shell.Controls.Add(title);
        // Inside this method the local name state is a card panel and shadows the AgentState
        // field.
        var state = Card(); connection.AutoSize = true; connection.Font = new Font("Segoe UI", 13F, FontStyle.Bold); connection.ForeColor = Color.FromArgb(18,126,112); statusDetail.AutoSize = true; statusDetail.MaximumSize = new Size(450,0); statusDetail.ForeColor = Color.FromArgb(96,118,128); state.Controls.Add(connection); state.Controls.Add(statusDetail); shell.Controls.Add(state);
        var device = Card(); device.Controls.Add(Heading("THIS COMPUTER")); device.Controls.Add(Value($"{DeviceMetadata.ComputerName}\n{DeviceMetadata.DeviceType} · {DeviceMetadata.ModelName}\n{DeviceMetadata.OsVersion}\n{DeviceMetadata.NetworkTransport} connection")); security.AutoSize = true; security.ForeColor = Color.FromArgb(96,118,128); device.Controls.Add(security); shell.Controls.Add(device);
        var verification = Card(); verification.Controls.Add(Heading("STAFF VERIFICATION")); verification.Controls.Add(Value("Use the personal sign-in email already registered with your active hotel staff profile.")); AddInput(verification, email); AddButton(verification, sendCode, true); AddInput(verification, verificationCode); AddButton(verification, verify, false); AddInput(verification, recoveryCode); AddButton(verification, recover, false); shell.Controls.Add(verification);
        error.AutoSize = true; error.MaximumSize = new Size(460,0); error.ForeColor = Color.FromArgb(177,49,49); error.Margin = new Padding(2,8,2,8); shell.Controls.Add(error);
        var controls = new FlowLayoutPanel { AutoSize=true, Dock=DockStyle.Fill, WrapContents=true, Margin=new Padding(0,10,0,12) }; StyleButton(openPortal,true); StyleButton(lockNow,false); StyleButton(signOut,false); controls.Controls.Add(openPortal); controls.Controls.Add(lockNow); controls.Controls.Add(signOut); shell.Controls.Add(controls);
        // Added last to the window because it sits inside the shell, which fills the whole client
        // area.
        var note = new Label { AutoSize=true, MaximumSize=new Size(460,0), Text="The companion reports device identity, operating system, connection type, portal activity state, and the public IP observed by the server. It does not capture screenshots, files, messages, Wi-Fi passwords, or precise location.", ForeColor=Color.FromArgb(115,134,143), Font=new Font("Segoe UI",8.5F)}; shell.Controls.Add(note); Controls.Add(shell);
    }

    async Task RequestCodeAsync()
    {
        // The only check is for an '@'; any further validation is left to
        // RequestVerificationAsync.
        if (!email.Text.Contains('@')) { error.Text="Enter your registered email address."; return; }
        await state.RequestVerificationAsync(email.Text);
    }
    async Task VerifyAsync()
    {
        // Only digits are counted, and MaxLength is 6, so the text must be exactly six digits:
        // "12345a" has five digits and is rejected. The text is then passed on as typed.
        if (new string(verificationCode.Text.Where(char.IsDigit).ToArray()).Length != 6) { error.Text="Enter the six-digit email code."; return; }
        await state.VerifyEnrollmentAsync(verificationCode.Text); verificationCode.Clear();
    }
    async Task RecoverAsync()
    {
        // Surrounding spaces don't count toward the 8-character minimum, but the untrimmed text is
        // what gets sent.
        if (recoveryCode.Text.Trim().Length < 8) { error.Text="Enter the one-time onsite approval code."; return; }
        await state.RecoverEnrollmentAsync(recoveryCode.Text); recoveryCode.Clear();
    }
    void RefreshState()
    {
        // Changed can be raised off the UI thread, so the call is queued onto the form's thread
        // before any control is touched.
        if (InvokeRequired) { BeginInvoke(RefreshState); return; }
        // A message from the state takes precedence; without one the detail line follows approval,
        // then the "awaiting_approval" status, and otherwise asks for verification. An error of
        // null clears the previous error text.
        connection.Text = state.Connection; statusDetail.Text = state.EnrollmentMessage ?? (state.IsApproved ? "This computer is approved and checking in securely." : state.Status == "awaiting_approval" ? "Identity verified. A hotel administrator must approve this computer." : "Verify your staff identity to request access."); security.Text = state.IsHardwareBacked ? "TPM-backed device signing key" : "Windows-protected device signing key"; error.Text = state.ErrorMessage ?? string.Empty;
        // The two modes exclude each other because they need different Status values: email
        // verification needs "pending" and no approval, onsite recovery needs "awaiting_approval".
        bool verifying = state.Status == "pending" && !state.IsApproved; bool recovering = state.Status == "awaiting_approval";
        // The code box and Verify button stay disabled until VerificationDestination is set, that
        // is until a code has been requested, and every input is locked while IsBusy is true.
        email.Enabled = verifying && !state.IsBusy; sendCode.Enabled = verifying && !state.IsBusy; verificationCode.Visible = verifying; verify.Visible = verifying; verificationCode.Enabled = verifying && state.VerificationDestination != null && !state.IsBusy; verify.Enabled=verificationCode.Enabled; recoveryCode.Visible=recovering; recover.Visible=recovering; recoveryCode.Enabled=recovering && !state.IsBusy; recover.Enabled=recoveryCode.Enabled;
        // The three device actions need approval and no pending work; only the send button's
        // caption changes to show that work is running.
        openPortal.Enabled = state.IsApproved && !state.IsBusy; lockNow.Enabled = state.IsApproved && !state.IsBusy; signOut.Enabled = state.IsApproved && !state.IsBusy; sendCode.Text = state.IsBusy ? "Working…" : "Send verification code";
    }
    /// <summary>
    /// Grows and shrinks with its contents, so each card's height depends on the controls added to
    /// it.
    /// </summary>
    static FlowLayoutPanel Card() => new FlowLayoutPanel { AutoSize=true, AutoSizeMode=AutoSizeMode.GrowAndShrink, Dock=DockStyle.Top, FlowDirection=FlowDirection.TopDown, WrapContents=false, Padding=new Padding(18), Margin=new Padding(0,0,0,13), BackColor=Color.White };
    static Label Heading(string text) => new Label { Text=text, AutoSize=true, ForeColor=Color.FromArgb(19,119,106), Font=new Font("Segoe UI",8.5F,FontStyle.Bold), Margin=new Padding(0,0,0,7)};
    static Label Value(string text) => new Label { Text=text, AutoSize=true, MaximumSize=new Size(440,0), ForeColor=Color.FromArgb(53,78,90), Margin=new Padding(0,0,0,10)};
    static void AddInput(Control parent, TextBox input) { input.Width=440; input.Margin=new Padding(0,5,0,6); parent.Controls.Add(input); }
    /// <summary>
    /// The fixed width is set after StyleButton turns on AutoSize, so the button can still grow
    /// wider than 210 pixels for its text.
    /// </summary>
    static void AddButton(Control parent, Button button,bool primary){StyleButton(button,primary);button.Width=210;parent.Controls.Add(button);}    
    /// <summary>
    /// Primary buttons are filled teal and borderless; secondary ones are white with a 1-pixel
    /// border.
    /// </summary>
    static void StyleButton(Button button,bool primary){button.AutoSize=true;button.Padding=new Padding(13,7,13,7);button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=primary?0:1;button.BackColor=primary?Color.FromArgb(18,126,112):Color.White;button.ForeColor=primary?Color.White:Color.FromArgb(47,78,91);button.Margin=new Padding(0,4,8,4);}
}
/// <summary>
/// WinForms needs a single-threaded apartment on the UI thread; the message loop runs under
/// AgentApplicationContext, so the application is not tied to this window staying open.
/// </summary>
static class Program { [STAThread] static void Main() { ApplicationConfiguration.Initialize(); Application.Run(new AgentApplicationContext()); } }
