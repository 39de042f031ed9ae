// Stand-in: the hotel portal, the server that commands the hotel's computers. It is not the real
// portal but a plain in-memory server that answers the device agent's calls as AgentApi sends and
// reads them, prints one line a request, and takes the administrator's lines on its console:
// approve, lock, unlock, sign_out, require_full_login, devices.
// Start: dotnet PortalStub.dll [--urls http://127.0.0.1:5080] [--idle-warning 480] [--idle-lock 600]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
builder.WebHost.UseUrls(urls);
int idleWarning = builder.Configuration.GetValue("idle-warning", 480), idleLock = builder.Configuration.GetValue("idle-lock", 600);
var staff = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "staff.txt")).Where(line => line.Contains(' '))
    .ToDictionary(line => line[..line.IndexOf(' ')], line => line[(line.IndexOf(' ') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
var devices = new List<Device>();
var app = builder.Build();

app.Run(async context =>
{
    var path = context.Request.Path.Value ?? "";
    if (HttpMethods.IsGet(context.Request.Method))
    {
        // The launch URL: what the desktop's browser opens.
        string? employee;
        lock (devices) employee = devices.FirstOrDefault(d => d.Id == context.Request.Query["device"])?.CurrentEmployee;
        await context.Response.WriteAsync($"Mirador Hotel portal stand-in: {employee ?? "nobody"} is signed in.");
        return;
    }
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer);
    var body = buffer.ToArray();
    Device? device = null;
    int status;
    object answer;
    lock (devices)
    {
        (status, answer) = Handle(context.Request, path, body, ref device);
        Console.WriteLine($"{path} device={device?.Id ?? "-"} {status} {(answer is Error error ? error.message : "accepted")}");
    }
    context.Response.StatusCode = status;
    await context.Response.WriteAsJsonAsync(answer, answer.GetType());
});

(int, object) Handle(HttpRequest request, string path, byte[] body, ref Device? device)
{
    using var json = JsonDocument.Parse(body.Length > 0 ? body : "{}"u8.ToArray());
    string Field(string name) => json.RootElement.TryGetProperty(name, out var value) ? value.ToString() : "";
    if (path == "/api/device/register")
    {
        var publicKey = Field("public_key");
        // A device is its public key.
        device = devices.FirstOrDefault(d => d.PublicKeyPem == publicKey);
        if (device is null) devices.Add(device = new Device("dev-" + RandomHex(4), publicKey));
        return (200, new { device_id = device.Id, status = device.Status, activation_code = RandomHex(4), activation_expires_at = DateTimeOffset.UtcNow.AddMinutes(15).ToString("o") });
    }
    var id = request.Headers["X-Device-ID"].ToString();
    device = devices.FirstOrDefault(d => d.Id == id);
    if (device is null) return (401, new Error("This computer is not registered with the portal."));
    var digest = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
    var message = Encoding.UTF8.GetBytes($"POST\n{path}\n{request.Headers["X-Device-Timestamp"]}\n{request.Headers["X-Device-Nonce"]}\n{digest}");
    using var key = ECDsa.Create();
    key.ImportFromPem(device.PublicKeyPem);
    bool valid;
    try { valid = key.VerifyData(message, Convert.FromBase64String(request.Headers["X-Device-Signature"].ToString()), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
    catch (FormatException) { valid = false; }
    if (!valid) return (401, new Error("The request signature is not valid."));
    switch (path)
    {
        case "/api/device/enrollment/request":
            var email = Field("email");
            if (!staff.TryGetValue(email, out var name)) return (404, new Error("No active staff profile uses that email."));
            device.EmailCode = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            device.EmailStaff = name;
            var destination = email[0] + "***" + email[email.IndexOf('@')..];
            Console.WriteLine($"  email to {email}: your verification code is {device.EmailCode}");
            return (200, new { status = "code_sent", destination, message = $"A six-digit code was sent to {destination}.", expires_in_seconds = 600 });
        case "/api/device/enrollment/verify":
            if (device.EmailCode is null || Field("code") != device.EmailCode) return (400, new Error("That verification code is not valid."));
            device.EmailCode = null;
            device.Status = "awaiting_approval";
            device.RequestedStaff = device.EmailStaff;
            device.OnsiteCode = RandomHex(5);
            Console.WriteLine($"  onsite approval code for {device.Id} ({device.RequestedStaff}): {device.OnsiteCode}");
            return (200, new { status = device.Status, message = "Email verified. A hotel administrator must approve this computer.", requested_staff = device.RequestedStaff });
        case "/api/device/enrollment/recover":
            if (device.OnsiteCode is null || Field("code") != device.OnsiteCode) return (400, new Error("That onsite approval code is not valid."));
            device.OnsiteCode = null;
            device.Status = "approved";
            return (200, new { status = device.Status, message = "This computer is approved.", requested_staff = device.RequestedStaff });
    }
    if (device.Status != "approved") return (403, new Error("This computer is not approved."));
    switch (path)
    {
        case "/api/device/heartbeat":
            device.State = Field("state");
            device.IdleSeconds = Field("idle_seconds");
            device.CommandAck = Field("command_ack");
            // The employee is signed out once the computer acknowledges the sign-out.
            if (device.CommandAck == "sign_out") device.CurrentEmployee = null;
            return (200, new { status = device.Status, command = device.Commands.Count > 0 ? device.Commands.Dequeue() : null, current_employee = device.CurrentEmployee, idle_warning_seconds = idleWarning, idle_lock_seconds = idleLock });
        case "/api/device/launch":
            device.CurrentEmployee = device.RequestedStaff;
            return (200, new { launch_url = $"{request.Scheme}://{request.Host}/portal?device={device.Id}" });
        case "/api/device/action":
            var action = Field("action");
            if (action is not ("lock" or "sign_out")) return (400, new Error("Unknown action."));
            if (action == "sign_out") device.CurrentEmployee = null;
            return (200, new { action, status = "done" });
    }
    return (404, new Error("Unknown call."));
}

static string RandomHex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

// The administrator's side.
_ = Task.Run(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
    {
        var command = line.Trim();
        lock (devices)
        {
            foreach (var device in devices)
            {
                if (command == "approve" && device.Status == "awaiting_approval") device.Status = "approved";
                if (command is "lock" or "unlock" or "sign_out" or "require_full_login" && device.Status == "approved") device.Commands.Enqueue(command);
                if (command == "devices") Console.WriteLine($"{device.Id} status={device.Status} state={device.State} idle={device.IdleSeconds} employee={device.CurrentEmployee} ack={device.CommandAck}");
            }
            Console.WriteLine($"> {command}: done for {devices.Count} device(s)");
        }
    }
});
Console.WriteLine($"Portal stand-in on {urls}; idle warning {idleWarning} s, lock {idleLock} s");
app.Run();

sealed class Device(string id, string publicKeyPem)
{
    public string Id => id;
    public string PublicKeyPem => publicKeyPem;
    public string Status = "pending";
    public string? EmailCode, EmailStaff, RequestedStaff, OnsiteCode, CurrentEmployee, State, IdleSeconds, CommandAck;
    public Queue<string> Commands = new();
}

sealed record Error(string message);
