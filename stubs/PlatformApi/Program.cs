// Replacement of the CarePayroll platform API, for running the console (src/) without the real platform, which
// can't be had. A small ASP.NET Core minimal API: all state in memory (PlatformState.cs), what the platform would
// email printed on this console, every answer computed from that state and the request.
using CarePayrollFactoryAdmin;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:44325");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // keeps the mails readable
var app = builder.Build();

var state = PlatformState.Seed();
var gate = new SemaphoreSlim(1, 1);
string[] openCalls = { "/api/auth/login", "/api/auth/2fa/verify", "/api/auth/2fa/resend", "/api/auth/forgot-password", "/api/auth/reset-password" };

IResult Fail(int status, string message) => Results.Json(new AuthActionResponse { Success = false, Message = message }, statusCode: status);
IResult Done(string message) => Results.Ok(new AuthActionResponse { Success = true, Message = message });
PlatformUser Caller(HttpContext context) => (PlatformUser)context.Items["caller"]!;

// One request at a time on the shared state; every call but the five open ones needs a SuperAdmin's token.
app.Use(async (context, next) =>
{
    await gate.WaitAsync();
    try
    {
        if (!openCalls.Contains(context.Request.Path.Value, StringComparer.OrdinalIgnoreCase))
        {
            string header = context.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !state.Tokens.TryGetValue(header[7..], out var caller) || caller.Role != "SuperAdmin")
            {
                await Fail(401, "A SuperAdmin sign-in token is required.").ExecuteAsync(context);
                return;
            }
            context.Items["caller"] = caller;
        }
        await next();
    }
    finally { gate.Release(); }
});

// === SIGN-IN ===
app.MapPost("/api/auth/login", (LoginRequest req) =>
{
    var user = state.Users.FirstOrDefault(u => string.Equals(u.Username, req.Username, StringComparison.OrdinalIgnoreCase));
    if (user == null || user.Password != req.Password) return Fail(401, "Invalid username or password.");
    if (!user.TwoFactorEnabled) return Results.Ok(state.SignIn(user));

    string session = PlatformState.RandomToken();
    state.PendingSignIns[session] = state.SendCode(user, "sign-in code");
    return Results.Ok(new LoginResponseDto
    {
        Requires2FA = true, TempSessionToken = session, Role = user.Role, Username = user.Username, EmailMasked = PlatformState.MaskEmail(user.Email)
    });
});

app.MapPost("/api/auth/2fa/verify", (VerifyRequest req) =>
{
    if (!state.PendingSignIns.TryGetValue(req.TempSessionToken ?? "", out var pending) || !pending.Accepts(req.Code))
        return Fail(400, "Invalid or expired code.");
    state.PendingSignIns.Remove(req.TempSessionToken!);
    return Results.Ok(state.SignIn(pending.User));
});

app.MapPost("/api/auth/2fa/resend", (ResendRequest req) =>
{
    if (!state.PendingSignIns.TryGetValue(req.TempSessionToken ?? "", out var pending)) return Fail(400, "Unknown sign-in session.");
    state.PendingSignIns[req.TempSessionToken!] = state.SendCode(pending.User, "sign-in code");
    return Done("A new code was sent.");
});

app.MapPost("/api/auth/forgot-password", (ForgotRequest req) =>
{
    var user = state.FindUser(req.Username);
    if (user == null) return Fail(404, "No user has that username or email.");
    state.ResetCodes[user] = state.SendCode(user, "password reset code");
    string masked = PlatformState.MaskEmail(user.Email);
    return Results.Ok(new ForgotPasswordResponseDto { Success = true, Username = user.Username, EmailMasked = masked, Message = "A reset code was sent to " + masked + "." });
});

app.MapPost("/api/auth/reset-password", (ResetRequest req) =>
{
    var user = state.FindUser(req.Username);
    if (user == null || !state.ResetCodes.TryGetValue(user, out var code) || !code.Accepts(req.Otp)) return Fail(400, "Invalid or expired reset code.");
    if ((req.NewPassword ?? "").Length < 12) return Fail(400, "Password must be at least 12 characters long.");
    state.ResetCodes.Remove(user);
    state.SetPassword(user, req.NewPassword!);
    return Done("Password reset.");
});

// === SECURITY ===
app.MapGet("/api/auth/2fa/status", (HttpContext context) =>
    Results.Ok(new TwoFactorStatusResponse { TwoFactorEnabled = Caller(context).TwoFactorEnabled, Email = Caller(context).Email }));

app.MapPost("/api/auth/2fa/toggle", (HttpContext context, Toggle2FARequest req) =>
{
    var user = Caller(context);
    user.TwoFactorEnabled = req.Enable;
    return Results.Ok(new TwoFactorStatusResponse { TwoFactorEnabled = user.TwoFactorEnabled, Email = user.Email });
});

app.MapPost("/api/auth/change-password", (HttpContext context, ChangePasswordRequest req) =>
{
    var user = Caller(context);
    if (user.Password != req.CurrentPassword) return Fail(400, "The current password is wrong.");
    if ((req.NewPassword ?? "").Length < 12) return Fail(400, "New password must be at least 12 characters long.");
    user.Password = req.NewPassword!;
    return Done("Password changed.");
});

app.MapPost("/api/auth/tenants/{id:int}/reset-admin-password", (int id, AdminResetRequest req) =>
{
    var admin = state.Users.FirstOrDefault(u => u.CompanyId == id && u.Role == "EmployerAdmin" && u.Username == req.AdminUsername);
    if (admin == null) return Fail(404, "That company has no such administrator.");
    if ((req.NewPassword ?? "").Length < 12) return Fail(400, "Password must be at least 12 characters long.");
    state.SetPassword(admin, req.NewPassword!);
    return Done("Password set and sessions ended.");
});

app.Run();

record LoginRequest(string? Username, string? Password);
record VerifyRequest(string? TempSessionToken, string? Code);
record ResendRequest(string? TempSessionToken);
record ForgotRequest(string? Username);
record ResetRequest(string? Username, string? Otp, string? NewPassword);
record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
record AdminResetRequest(string? AdminUsername, string? NewPassword);
