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

// === TENANTS, PLANS, SLA AND BILLING ===
const string RenewalType = "Subscription Renewal Inflow";
Tenant? FindTenant(int id) => state.Tenants.FirstOrDefault(t => t.Id == id);
SubscriptionPlanDto PlanOf(Tenant tenant) => state.Plans.First(p => p.Id == tenant.PlanId);
CompanyTenancyDto ToDto(Tenant t) => new CompanyTenancyDto
{
    Id = t.Id, Name = t.Name, AdminUsername = t.AdminUsername, VirtualAccountNumber = t.VirtualAccountNumber, IsActive = t.IsActive,
    PlanName = PlanOf(t).Name, SubscriptionExpiryUtc = t.SubscriptionExpiryUtc, SlaAgreed = t.SlaAgreed
};
IResult UnknownCompany() => Fail(404, "Unknown company.");
string NewAccountNumber()
{
    string account;
    do account = PlatformState.RandomDigits(10); while (state.Tenants.Any(t => t.VirtualAccountNumber == account));
    return account;
}

app.MapGet("/api/sales/plans", () => state.Plans);

app.MapGet("/api/sales/dashboard", () => new SalesDashboardDto
{
    TotalTenancies = state.Tenants.Count,
    ActiveSubscriptions = state.Tenants.Count(t => t.SubscriptionExpiryUtc > DateTime.UtcNow),
    ExpiredSubscriptions = state.Tenants.Count(t => t.SubscriptionExpiryUtc <= DateTime.UtcNow),
    TotalRevenueNgn = state.Tenants.SelectMany(t => t.Transactions).Where(x => x.TransactionType == RenewalType).Sum(x => x.Amount)
});

app.MapGet("/api/sales/tenants", () => state.Tenants.Select(ToDto).ToList());

app.MapPost("/api/sales/tenants/{id:int}/toggle-active", (int id) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    tenant.IsActive = !tenant.IsActive;
    return Results.Ok(ToDto(tenant));
});

app.MapPost("/api/sales/tenants/register", (RegisterRequest req) =>
{
    string?[] compulsory = { req.Name, req.CompanyRegistrationNumber, req.ContactPerson, req.ContactPhone, req.ContactEmail, req.AdminUsername, req.AdminPassword };
    if (compulsory.Any(string.IsNullOrWhiteSpace))
        return Fail(400, "Company name, registration number, contact person, contact phone, contact email, admin username and admin password are compulsory.");
    var plan = state.Plans.FirstOrDefault(p => p.Id == req.SubscriptionPlanId);
    if (plan == null) return Fail(400, "Unknown subscription plan.");
    if (state.Users.Any(u => string.Equals(u.Username, req.AdminUsername, StringComparison.OrdinalIgnoreCase)))
        return Fail(400, $"The username '{req.AdminUsername}' is already taken.");

    string account = NewAccountNumber();
    var tenant = new Tenant
    {
        Id = state.Tenants.Max(t => t.Id) + 1, Name = req.Name!, PlanId = plan.Id, SubscriptionExpiryUtc = DateTime.UtcNow.AddMonths(12),
        VirtualAccountNumber = account, AdminUsername = req.AdminUsername!, RegistrationNumber = req.CompanyRegistrationNumber!,
        TaxIdentificationNumber = req.TaxIdentificationNumber ?? "", CurrencyCode = req.CurrencyCode ?? "", Country = req.Country ?? "",
        RegisteredAddress = req.RegisteredAddress ?? "", ContactPerson = req.ContactPerson!, ContactPhone = req.ContactPhone!, ContactEmail = req.ContactEmail!
    };
    state.Tenants.Add(tenant);
    state.Users.Add(new PlatformUser
    {
        Username = req.AdminUsername!, Email = req.AdminEmail ?? req.ContactEmail!, Password = req.AdminPassword!, Role = "EmployerAdmin", CompanyId = tenant.Id, TwoFactorEnabled = true
    });
    state.Audit(tenant, "Tenant Registered", $"{tenant.Name} onboarded on the {plan.Name} plan with virtual account {account}; admin {tenant.AdminUsername}.");
    return Results.Ok(ToDto(tenant));
});

app.MapGet("/api/sales/sla/{id:int}", (int id) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    return Results.Ok(new SlaContractDto
    {
        AgreementText = tenant.SlaText ?? $"SERVICE LEVEL AGREEMENT\n\nBetween CarePayroll and {tenant.Name}, on the {PlanOf(tenant).Name} plan.\n\n" +
            "1. CarePayroll computes payroll, PAYE and pension deductions and sends salaries over NIP on the dates the employer sets.\n" +
            "2. The platform is available 99.5% of each month; support tickets are answered within one business day.\n" +
            $"3. The subscription runs until {tenant.SubscriptionExpiryUtc:yyyy-MM-dd} and is renewed on payment."
    });
});

app.MapPost("/api/sales/sla/{id:int}/save-draft", (int id, SlaRequest req) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    tenant.SlaText = req.AgreementText ?? "";
    state.Audit(tenant, "SLA Draft Saved", $"SLA draft of {tenant.SlaText.Length} characters saved.");
    return Done("SLA draft saved.");
});

app.MapPost("/api/sales/sla/{id:int}/agree", (int id, SlaRequest req) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    tenant.SlaText = req.AgreementText ?? "";
    tenant.SlaAgreed = true;
    tenant.SlaAgreedBy = req.EmployerName ?? "";
    tenant.SlaAgreedAtUtc = DateTime.UtcNow;
    state.Audit(tenant, "SLA Agreed", $"SLA agreed by {tenant.SlaAgreedBy} at {tenant.SlaAgreedAtUtc:yyyy-MM-dd HH:mm} UTC.");
    return Done("SLA agreed.");
});

app.MapGet("/api/sales/audit/{id:int}", (int id) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    return Results.Ok(tenant.AuditLogs.OrderByDescending(a => a.Id).ToList());
});

app.MapPost("/api/sales/tenants/{id:int}/renew", (int id, RenewRequest req) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    var plan = state.Plans.FirstOrDefault(p => p.Id == req.NewPlanId);
    if (plan == null) return Fail(400, "Unknown subscription plan.");

    var now = DateTime.UtcNow;
    tenant.PlanId = plan.Id;
    tenant.SubscriptionExpiryUtc = (tenant.SubscriptionExpiryUtc > now ? tenant.SubscriptionExpiryUtc : now).AddMonths(req.Months);
    var payment = state.AddTransaction(tenant, RenewalType, "Inflow", plan.EffectivePrice * req.Months / 12, tenant.Name, "Providus Bank",
        tenant.VirtualAccountNumber, $"{plan.Name} subscription, {req.Months} months", "Successful", now);
    state.Audit(tenant, "Subscription Renewed", $"Renewed on {plan.Name} for {req.Months} months: NGN {payment.Amount:N2} received ({payment.TransactionReference}); expires {tenant.SubscriptionExpiryUtc:yyyy-MM-dd}.");
    return Results.Ok(ToDto(tenant));
});

app.MapPost("/api/sales/tenants/{id:int}/mail-invoice", (int id) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    var payment = tenant.Transactions.Where(x => x.TransactionType == RenewalType).OrderByDescending(x => x.TimestampUtc).FirstOrDefault();
    PlatformState.Mail(tenant.ContactEmail, "CarePayroll invoice & receipt - " + tenant.Name,
        $"Invoice & receipt for {tenant.Name} (ID {tenant.Id})\n" +
        $"Plan: {PlanOf(tenant).Name}, NGN {PlanOf(tenant).EffectivePrice:N2} / year\n" +
        "Last payment: " + (payment == null ? "none recorded" : $"NGN {payment.Amount:N2} on {payment.TimestampUtc:yyyy-MM-dd}, reference {payment.TransactionReference}") + "\n" +
        $"Subscription expires: {tenant.SubscriptionExpiryUtc:yyyy-MM-dd}");
    state.Audit(tenant, "Invoice Mailed", "Invoice & receipt mailed to " + tenant.ContactEmail + ".");
    return Done("Invoice & receipt mailed to " + tenant.ContactEmail + ".");
});

// === TRANSACTIONS, DIAGNOSTICS, SUPPORT AND REPORTS ===
var nipBankCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["Access Bank"] = "000014", ["GTBank"] = "000013", ["Zenith Bank"] = "000015", ["First Bank"] = "000016", ["UBA"] = "000004"
};
string[] ticketStatuses = { "Open", "In_Progress", "Resolved" };
bool IsStuck(GlobalTraceItemDto x) => x.Status == "Pending" && x.TimestampUtc < DateTime.UtcNow.AddMinutes(-30);

TenantDiagnosticReportDto Inspect(Tenant t)
{
    decimal ledger = t.LedgerEntries.Sum();
    var report = new TenantDiagnosticReportDto
    {
        CompanyId = t.Id, CompanyName = t.Name, IsActive = t.IsActive, WalletBalance = t.WalletBalance, VirtualAccountNumber = t.VirtualAccountNumber,
        CalculatedWalletLedgerTotal = ledger, WalletVariance = t.WalletBalance - ledger, TotalEmployees = t.Employees.Count,
        EmployeesMissingBankCode = t.Employees.Count(e => e.BankCode == ""), TotalPayrollBatches = t.PayrollBatches.Count,
        PendingStuckTransactions = t.Transactions.Count(IsStuck), FailedTransactionsCount = t.Transactions.Count(x => x.Status == "Failed"),
        DiagnosticTimestampUtc = DateTime.UtcNow
    };
    void Found(bool problem, string issue, string action)
    {
        if (!problem) return;
        report.DetectedIssues.Add(issue);
        report.RecommendedActions.Add(action);
    }
    Found(report.WalletVariance != 0, $"Wallet balance differs from its ledger total by NGN {report.WalletVariance:N2}.", "Run auto-repair to resync the wallet to its ledger total.");
    Found(report.EmployeesMissingBankCode > 0, $"{report.EmployeesMissingBankCode} employee(s) have no NIP bank code.", "Run auto-repair to map bank codes from bank names; set the others in the employee records.");
    Found(report.PendingStuckTransactions > 0, $"{report.PendingStuckTransactions} payment instruction(s) pending for over 30 minutes.", "Run auto-repair to reconcile the stuck payment instructions.");
    Found(report.FailedTransactionsCount > 0, $"{report.FailedTransactionsCount} failed transaction(s).", "Review the failed transactions in the Transaction Tracer and pay them again once the beneficiary details are right.");
    Found(t.VirtualAccountNumber == "", "No dedicated virtual account.", "Run auto-repair to provision a virtual account.");
    Found(!t.IsActive, "The tenant is suspended.", "Reactivate the tenant on Manage Tenants once its account is in good standing.");
    return report;
}

app.MapGet("/api/platform/transactions/trace", () =>
    state.Tenants.SelectMany(t => t.Transactions).OrderByDescending(x => x.TimestampUtc).ToList());

app.MapPost("/api/platform/diagnostics/inspect/{id:int}", (int id) =>
{
    var tenant = FindTenant(id);
    return tenant == null ? UnknownCompany() : Results.Ok(Inspect(tenant));
});

app.MapPost("/api/platform/diagnostics/repair/{id:int}", (int id) =>
{
    var tenant = FindTenant(id);
    if (tenant == null) return UnknownCompany();
    var result = new TenantRepairResultDto { CompanyId = id, Success = true, RepairedAtUtc = DateTime.UtcNow };
    foreach (var employee in tenant.Employees.Where(e => e.BankCode == "" && nipBankCodes.ContainsKey(e.BankName)))
    {
        employee.BankCode = nipBankCodes[employee.BankName];
        result.BankCodesRepaired++;
    }
    foreach (var stuck in tenant.Transactions.Where(IsStuck).ToList())
    {
        stuck.Status = "Successful";
        stuck.ResponseCode = "00";
        result.StuckTransactionsReconciled++;
    }
    decimal ledger = tenant.LedgerEntries.Sum();
    result.WalletResynced = tenant.WalletBalance != ledger;
    tenant.WalletBalance = ledger;
    bool provisioned = tenant.VirtualAccountNumber == "";
    if (provisioned) tenant.VirtualAccountNumber = NewAccountNumber();
    result.SummaryMessage = $"{tenant.Name}: {result.BankCodesRepaired} bank code(s) mapped, {result.StuckTransactionsReconciled} stuck transaction(s) reconciled, " +
        (result.WalletResynced ? "wallet resynced to its ledger total" : "wallet already matched its ledger") + (provisioned ? ", virtual account provisioned." : ".");
    return Results.Ok(result);
});

app.MapGet("/api/platform/support/tickets", () => state.Tickets);

app.MapPost("/api/platform/support/tickets/{id:int}/reply", (int id, ReplyRequest req) =>
{
    var ticket = state.Tickets.FirstOrDefault(t => t.Id == id);
    if (ticket == null) return Fail(404, "Unknown ticket.");
    if (string.IsNullOrWhiteSpace(req.Message)) return Fail(400, "The message is empty.");
    var message = new SupportMessageDto
    {
        Id = state.NextMessageId++, SenderRole = req.SenderRole ?? "", SenderName = req.SenderName ?? "", MessageText = req.Message, SentAtUtc = DateTime.UtcNow
    };
    (ticket.Messages ??= new()).Add(message);
    return Results.Ok(message);
});

app.MapPost("/api/platform/support/tickets/{id:int}/status", (int id, StatusRequest req) =>
{
    var ticket = state.Tickets.FirstOrDefault(t => t.Id == id);
    if (ticket == null) return Fail(404, "Unknown ticket.");
    if (!ticketStatuses.Contains(req.Status)) return Fail(400, "Status must be Open, In_Progress or Resolved.");
    ticket.Status = req.Status!;
    return Done("Ticket " + ticket.Status + ".");
});

app.MapPost("/api/platform/reports/email-audit", (EmailAuditRequest req) =>
{
    var tenant = FindTenant(req.CompanyId);
    if (tenant == null) return UnknownCompany();
    var report = Inspect(tenant);
    var text = new System.Text.StringBuilder();
    text.AppendLine($"CAREPAYROLL SETTLEMENT & AUDIT REPORT - {tenant.Name} (ID: {tenant.Id})");
    text.AppendLine($"Compiled: {report.DiagnosticTimestampUtc:yyyy-MM-dd HH:mm} UTC | Support case: {(string.IsNullOrWhiteSpace(req.SupportCaseNumber) ? "none" : req.SupportCaseNumber)}");
    text.AppendLine($"Dedicated virtual account: {tenant.VirtualAccountNumber}");
    text.AppendLine($"Wallet balance: NGN {report.WalletBalance:N2} | Ledger total: NGN {report.CalculatedWalletLedgerTotal:N2} | Variance: NGN {report.WalletVariance:N2}");
    var missing = tenant.Employees.Where(e => e.BankCode == "").Select(e => $"{e.FullName} ({e.BankName})").ToList();
    text.AppendLine($"Employees without bank codes ({missing.Count}): {(missing.Count == 0 ? "none" : string.Join(", ", missing))}");
    text.AppendLine("Latest transactions:");
    foreach (var x in tenant.Transactions.OrderByDescending(x => x.TimestampUtc).Take(5))
        text.AppendLine($"  {x.TimestampUtc:yyyy-MM-dd HH:mm} {x.TransactionType} {x.Direction} NGN {x.Amount:N2} {x.Status} ({x.ResponseCode}) ref {x.TransactionReference} - {x.CounterpartyName}");
    PlatformState.Mail(req.EmailRecipient ?? "", req.Subject ?? "", text.ToString());
    return Results.Ok(new EmailAuditReportResponseDto { ReportContentPreview = text.ToString() });
});

app.Run();

record LoginRequest(string? Username, string? Password);
record VerifyRequest(string? TempSessionToken, string? Code);
record ResendRequest(string? TempSessionToken);
record ForgotRequest(string? Username);
record ResetRequest(string? Username, string? Otp, string? NewPassword);
record ChangePasswordRequest(string? CurrentPassword, string? NewPassword);
record AdminResetRequest(string? AdminUsername, string? NewPassword);
record RegisterRequest(string? Name, int SubscriptionPlanId, string? CompanyRegistrationNumber, string? TaxIdentificationNumber, string? CurrencyCode,
    string? Country, string? RegisteredAddress, string? ContactPerson, string? ContactPhone, string? ContactEmail, string? AdminUsername,
    string? AdminPassword, string? AdminEmail);
record SlaRequest(string? AgreementText, string? EmployerName);
record RenewRequest(int NewPlanId, int Months);
record ReplyRequest(string? Message, string? SenderRole, string? SenderName);
record StatusRequest(string? Status);
record EmailAuditRequest(int CompanyId, string? EmailRecipient, string? Subject, string? SupportCaseNumber);
