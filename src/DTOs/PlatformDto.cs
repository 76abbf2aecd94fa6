/*
 * Data shapes exchanged with the platform API: sales totals, subscription plans, SLA text,
 * transaction trace entries, tenant diagnostics and repair results, tenancies, support tickets
 * with their messages, email audit previews and audit log entries. The classes hold no behaviour
 * beyond two computed properties, the plan's effective price and a combined bank-and-account
 * display string. Strings start as empty strings and lists as empty lists, except where a property
 * is declared nullable.
 */
using System;
using System.Collections.Generic;

namespace CarePayrollFactoryAdmin
{
    public class SalesDashboardDto
    {
        public int TotalTenancies { get; set; }
        public int ActiveSubscriptions { get; set; }
        public int ExpiredSubscriptions { get; set; }
        public decimal TotalRevenueNgn { get; set; }
    }

    public class SubscriptionPlanDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int MaxEmployees { get; set; }
        /// <summary>
        /// Starts at zero when not set; the m suffix keeps the literal a decimal.
        /// </summary>
        public decimal DisbursementFeePercent { get; set; } = 0.00m;
        /// <summary>
        /// Zero or below makes EffectivePrice fall back to Price; e.g. PriceAnnual 0 and Price
        /// 50000 give 50000, while PriceAnnual 120000 gives 120000 whatever Price holds.
        /// </summary>
        public decimal PriceAnnual { get; set; }
        public string Description { get; set; } = "";
        public decimal Price { get; set; } // Legacy fallback property

        /// <summary>Returns the annual price when it is set, otherwise the legacy price.</summary>
        public decimal EffectivePrice => PriceAnnual > 0 ? PriceAnnual : Price;
    }

    public class SlaContractDto
    {
        public string AgreementText { get; set; } = "";
    }

    public class GlobalTraceItemDto
    {
        public int Id { get; set; }
        /// <summary>
        /// NotificationService picks the toast style by whether this contains "Inflow", ignoring
        /// case.
        /// </summary>
        public string TransactionType { get; set; } = "";
        public string Direction { get; set; } = "";
        public decimal Amount { get; set; }
        public string TransactionReference { get; set; } = "";
        public string SessionId { get; set; } = "";
        public string CounterpartyName { get; set; } = "";
        public string CounterpartyBank { get; set; } = "";
        public string CounterpartyAccount { get; set; } = "";
        public string Narration { get; set; } = "";
        public string ResponseCode { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// Joins bank and account with a spaced hyphen, e.g. bank "X" and account "0123" give "X -
        /// 0123"; when both are empty it still yields " - ".
        /// </summary>
        public string CounterpartyAccountDisplay => $"{CounterpartyBank} - {CounterpartyAccount}";
    }

    public class TenantDiagnosticReportDto
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
        public bool IsActive { get; set; }
        public decimal WalletBalance { get; set; }
        public string VirtualAccountNumber { get; set; } = "";

        public decimal CalculatedWalletLedgerTotal { get; set; }
        /// <summary>
        /// Carried as received; nothing here derives it from WalletBalance and
        /// CalculatedWalletLedgerTotal.
        /// </summary>
        public decimal WalletVariance { get; set; }

        public int TotalEmployees { get; set; }
        public int EmployeesMissingBankCode { get; set; }
        public int TotalPayrollBatches { get; set; }
        public int PendingStuckTransactions { get; set; }
        public int FailedTransactionsCount { get; set; }

        /// <summary>
        /// Both lists start empty on a new instance, so issues and actions can be added or
        /// enumerated without a null check.
        /// </summary>
        public List<string> DetectedIssues { get; set; } = new();
        public List<string> RecommendedActions { get; set; } = new();

        public DateTime DiagnosticTimestampUtc { get; set; }
    }

    public class TenantRepairResultDto
    {
        public int CompanyId { get; set; }
        public bool Success { get; set; }
        public string SummaryMessage { get; set; } = "";

        public int BankCodesRepaired { get; set; }
        public int StuckTransactionsReconciled { get; set; }
        public bool WalletResynced { get; set; }

        public DateTime RepairedAtUtc { get; set; }
    }

    public class CompanyTenancyDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string AdminUsername { get; set; } = "";
        public string VirtualAccountNumber { get; set; } = "";
        public bool IsActive { get; set; }
        public string PlanName { get; set; } = "";
        public DateTime SubscriptionExpiryUtc { get; set; }
        public bool SlaAgreed { get; set; }
    }

    public class SupportTicketDto
    {
        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Status { get; set; } = "";
        public string Priority { get; set; } = "";
        /// <summary>
        /// Nullable, unlike the lists in the diagnostic report; NotificationService skips any
        /// ticket whose Messages is null.
        /// </summary>
        public List<SupportMessageDto>? Messages { get; set; }
    }

    public class SupportMessageDto
    {
        public int Id { get; set; }
        /// <summary>
        /// NotificationService compares this with the exact, case-sensitive string "SuperAdmin" to
        /// decide whether a message raises a toast.
        /// </summary>
        public string SenderRole { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string MessageText { get; set; } = "";
        public DateTime SentAtUtc { get; set; }
    }

    public class EmailAuditReportResponseDto
    {
        public string ReportContentPreview { get; set; } = "";
    }

    public class AuditLogDto
    {
        public int Id { get; set; }
        public string Action { get; set; } = "";
        public string Details { get; set; } = "";
        public DateTime TimestampUtc { get; set; }
    }
}
