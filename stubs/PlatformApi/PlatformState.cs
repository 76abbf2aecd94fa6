// State of the replacement platform API (see Program.cs): plain in-memory classes and the seed data.
// Plans, transactions, audit entries and tickets are held in the console's own DTO classes, which are their exact shape.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CarePayrollFactoryAdmin
{
    public class PlatformUser
    {
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Role { get; set; } = "";
        public int? CompanyId { get; set; }
        public bool TwoFactorEnabled { get; set; }
    }

    public class OneTimeCode
    {
        public PlatformUser User { get; set; } = new();
        public string Code { get; set; } = "";
        public DateTime ExpiresUtc { get; set; }

        public bool Accepts(string? code) => ExpiresUtc > DateTime.UtcNow && Code == code;
    }

    public class Employee
    {
        public string FullName { get; set; } = "";
        public string BankName { get; set; } = "";
        public string BankCode { get; set; } = "";
        public string AccountNumber { get; set; } = "";
    }

    public class Tenant
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int PlanId { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime SubscriptionExpiryUtc { get; set; }
        public string VirtualAccountNumber { get; set; } = "";
        public string AdminUsername { get; set; } = "";
        public string RegistrationNumber { get; set; } = "";
        public string TaxIdentificationNumber { get; set; } = "";
        public string CurrencyCode { get; set; } = "NGN";
        public string Country { get; set; } = "Nigeria";
        public string RegisteredAddress { get; set; } = "";
        public string ContactPerson { get; set; } = "";
        public string ContactPhone { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public string? SlaText { get; set; }
        public bool SlaAgreed { get; set; }
        public string SlaAgreedBy { get; set; } = "";
        public DateTime? SlaAgreedAtUtc { get; set; }
        public decimal WalletBalance { get; set; }
        public List<decimal> LedgerEntries { get; set; } = new();
        public List<Employee> Employees { get; set; } = new();
        public List<string> PayrollBatches { get; set; } = new();
        public List<GlobalTraceItemDto> Transactions { get; set; } = new();
        public List<AuditLogDto> AuditLogs { get; set; } = new();
    }

    public class PlatformState
    {
        public List<PlatformUser> Users { get; } = new();
        public List<SubscriptionPlanDto> Plans { get; } = new();
        public List<Tenant> Tenants { get; } = new();
        public List<SupportTicketDto> Tickets { get; } = new();
        public Dictionary<string, PlatformUser> Tokens { get; } = new();
        public Dictionary<string, OneTimeCode> PendingSignIns { get; } = new();
        public Dictionary<PlatformUser, OneTimeCode> ResetCodes { get; } = new();
        public int NextTransactionId { get; set; } = 1;
        public int NextAuditId { get; set; } = 1;
        public int NextMessageId { get; set; } = 1;

        public static string RandomDigits(int count) =>
            string.Concat(Enumerable.Range(0, count).Select(_ => RandomNumberGenerator.GetInt32(10)));

        public static string RandomToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

        public static string MaskEmail(string email)
        {
            int at = email.IndexOf('@');
            return at < 0 ? "***" : email[..Math.Min(2, at)] + "***" + email[at..];
        }

        /// <summary>What the platform would email is written to this console.</summary>
        public static void Mail(string to, string subject, string body) =>
            Console.WriteLine($"MAIL to {to}: {subject}\n{body}\n");

        public PlatformUser? FindUser(string? usernameOrEmail) => Users.FirstOrDefault(u =>
            string.Equals(u.Username, usernameOrEmail, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(u.Email, usernameOrEmail, StringComparison.OrdinalIgnoreCase));

        public OneTimeCode SendCode(PlatformUser user, string purpose)
        {
            var code = new OneTimeCode { User = user, Code = RandomDigits(6), ExpiresUtc = DateTime.UtcNow.AddMinutes(10) };
            Mail(user.Email, "Your CarePayroll " + purpose, $"Your {purpose} is {code.Code}. It is valid for 10 minutes and works once.");
            return code;
        }

        public LoginResponseDto SignIn(PlatformUser user)
        {
            string token = RandomToken();
            Tokens[token] = user;
            return new LoginResponseDto { Token = token, Role = user.Role, Username = user.Username };
        }

        /// <summary>Sets a new password and ends every sign-in token of that user.</summary>
        public void SetPassword(PlatformUser user, string password)
        {
            user.Password = password;
            foreach (var token in Tokens.Where(t => t.Value == user).Select(t => t.Key).ToList()) Tokens.Remove(token);
        }

        public GlobalTraceItemDto AddTransaction(Tenant tenant, string type, string direction, decimal amount, string counterparty,
            string bank, string account, string narration, string status, DateTime timestampUtc)
        {
            var item = new GlobalTraceItemDto
            {
                Id = NextTransactionId++,
                TransactionType = type,
                Direction = direction,
                Amount = amount,
                TransactionReference = $"CPR-{tenant.Id}-{RandomDigits(8)}",
                SessionId = RandomDigits(30),
                CounterpartyName = counterparty,
                CounterpartyBank = bank,
                CounterpartyAccount = account,
                Narration = narration,
                ResponseCode = status == "Successful" ? "00" : status == "Failed" ? "51" : "09",
                Status = status,
                TimestampUtc = timestampUtc
            };
            tenant.Transactions.Add(item);
            return item;
        }

        public void Audit(Tenant tenant, string action, string details) => tenant.AuditLogs.Add(
            new AuditLogDto { Id = NextAuditId++, Action = action, Details = details, TimestampUtc = DateTime.UtcNow });

        public static PlatformState Seed()
        {
            var now = DateTime.UtcNow;
            var state = new PlatformState();
            state.Users.Add(new PlatformUser { Username = "superadmin", Email = "superadmin@carepayroll.test", Password = "PlatformAdmin#2026", Role = "SuperAdmin" });
            state.Users.Add(new PlatformUser { Username = "brighthomes.admin", Email = "admin@brighthomes.test", Password = "BrightHomes#2026", Role = "EmployerAdmin", CompanyId = 1, TwoFactorEnabled = true });
            state.Users.Add(new PlatformUser { Username = "sunrise.admin", Email = "admin@sunrisenursing.test", Password = "SunriseNursing#2026", Role = "EmployerAdmin", CompanyId = 2, TwoFactorEnabled = true });

            state.Plans.Add(new SubscriptionPlanDto { Id = 1, Name = "Starter", MaxEmployees = 50, PriceAnnual = 250000m, Description = "Payroll for up to 50 employees, billed yearly." });
            state.Plans.Add(new SubscriptionPlanDto { Id = 2, Name = "Enterprise", MaxEmployees = 99999, PriceAnnual = 0m, Price = 1200000m, Description = "Unlimited employees, billed yearly." });
            state.Plans.Add(new SubscriptionPlanDto { Id = 3, Name = "Pay As You Go", MaxEmployees = 0, DisbursementFeePercent = 4.0m });

            var bright = new Tenant
            {
                Id = 1, Name = "Bright Homes Care Ltd", PlanId = 1, SubscriptionExpiryUtc = now.AddDays(200), VirtualAccountNumber = "9912345670",
                AdminUsername = "brighthomes.admin", RegistrationNumber = "RC 1234567", RegisteredAddress = "12 Allen Avenue, Ikeja, Lagos",
                ContactPerson = "Ngozi Okafor", ContactPhone = "+234 803 000 1111", ContactEmail = "accounts@brighthomes.test",
                WalletBalance = 1250000m, LedgerEntries = { 2000000m, -400000m, -400000m },
                Employees =
                {
                    new Employee { FullName = "Amaka Eze", BankName = "Access Bank", BankCode = "000014", AccountNumber = "0123456789" },
                    new Employee { FullName = "Tunde Bakare", BankName = "Zenith Bank", BankCode = "000015", AccountNumber = "2034567891" },
                    new Employee { FullName = "Chidi Nwosu", BankName = "GTBank", AccountNumber = "0456789123" },
                    new Employee { FullName = "Halima Sani", BankName = "Moniepoint MFB", AccountNumber = "5012345678" }
                },
                PayrollBatches = { "September 2026 payroll", "October 2026 payroll" }
            };
            state.AddTransaction(bright, "Wallet Funding Inflow", "Inflow", 2000000m, "Bright Homes Care Ltd", "Access Bank", "0987654321", "Payroll wallet funding", "Successful", now.AddDays(-20));
            state.AddTransaction(bright, "Salary Payment", "Outflow", 400000m, "Amaka Eze", "Access Bank", "0123456789", "September 2026 salary", "Successful", now.AddDays(-10));
            state.AddTransaction(bright, "Salary Payment", "Outflow", 400000m, "Tunde Bakare", "Zenith Bank", "2034567891", "September 2026 salary", "Successful", now.AddDays(-10));
            state.AddTransaction(bright, "Salary Payment", "Outflow", 350000m, "Chidi Nwosu", "GTBank", "0456789123", "October 2026 salary", "Pending", now.AddHours(-2));
            state.AddTransaction(bright, "Salary Payment", "Outflow", 300000m, "Halima Sani", "Moniepoint MFB", "5012345678", "October 2026 salary", "Failed", now.AddHours(-1));

            var sunrise = new Tenant
            {
                Id = 2, Name = "Sunrise Nursing Services", PlanId = 2, SubscriptionExpiryUtc = now.AddDays(-30), VirtualAccountNumber = "9923456781",
                AdminUsername = "sunrise.admin", RegistrationNumber = "RC 7654321", RegisteredAddress = "5 Wuse II, Abuja",
                ContactPerson = "Musa Bello", ContactPhone = "+234 805 000 2222", ContactEmail = "finance@sunrisenursing.test",
                WalletBalance = 500000m, LedgerEntries = { 800000m, -300000m },
                Employees =
                {
                    new Employee { FullName = "Grace Adeyemi", BankName = "First Bank", BankCode = "000016", AccountNumber = "3012345678" },
                    new Employee { FullName = "Emeka Obi", BankName = "UBA", BankCode = "000004", AccountNumber = "2098765432" }
                },
                PayrollBatches = { "October 2026 payroll" }
            };
            state.AddTransaction(sunrise, "Wallet Funding Inflow", "Inflow", 800000m, "Sunrise Nursing Services", "First Bank", "3098765432", "Payroll wallet funding", "Successful", now.AddDays(-15));
            state.AddTransaction(sunrise, "Salary Payment", "Outflow", 300000m, "Grace Adeyemi", "First Bank", "3012345678", "October 2026 salary", "Successful", now.AddDays(-5));
            state.Tenants.Add(bright);
            state.Tenants.Add(sunrise);

            state.Tickets.Add(new SupportTicketDto
            {
                Id = 1, CompanyId = 1, CompanyName = bright.Name, Subject = "October salary to Chidi Nwosu still pending", Status = "Open", Priority = "High",
                Messages = new List<SupportMessageDto>
                {
                    new SupportMessageDto { Id = state.NextMessageId++, SenderRole = "EmployerAdmin", SenderName = "brighthomes.admin", MessageText = "The October salary to Chidi Nwosu has shown Pending for hours. Please check.", SentAtUtc = now.AddMinutes(-90) }
                }
            });
            return state;
        }
    }
}
