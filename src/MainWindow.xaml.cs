/*
 * Runs a WPF administration console that signs an administrator in against a REST API and then
 * manages tenant companies, subscription plans, support tickets, diagnostics, agreements, billing
 * and password security through HTTP calls. Sign-in posts credentials, accepts only the SuperAdmin
 * role, optionally routes through an emailed one-time code, and then stores a bearer token on the
 * shared HttpClient used by every later request. Every endpoint URL is built from one configurable
 * base address. Lists of companies, plans, trace items and tickets are cached in fields and bound
 * to grids and combo boxes. Workspace panels are switched by ShowPanel. Most failures are reported
 * in message boxes or status text, or are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace CarePayrollFactoryAdmin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A single HttpClient shared by every handler in this window and handed to
        /// NotificationService.Start. Its default Authorization header is set in CompleteAdminLogin
        /// and cleared in BtnLogout_Click, so each request carries whichever token is current at
        /// the moment it is sent.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Base API address used to build every endpoint. LoadConfig may replace it, and the login
        /// screen shows it. Because each call trims trailing slashes before appending a path, a
        /// base with or without a final '/' gives the same URL: a base ending in ".../" plus
        /// "/api/auth/login" still has exactly one slash between them.
        /// </summary>
        private string _apiUrl = "https://localhost:44325/";
        /// <summary>
        /// Bearer token from the last completed login. It is empty before sign-in and after logout.
        /// Requests authenticate through the Client header rather than by reading this field.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Tenant list cached by RefreshCompanies. The whole list is replaced on each successful
        /// fetch and bound to both tenant grids and all company combo boxes, so every panel shows
        /// the same instances.
        /// </summary>
        private List<CompanyTenancyDto> _companies = new List<CompanyTenancyDto>();
        /// <summary>
        /// Plan list filled by LoadPlans during login. It is bound to the registration and billing
        /// plan pickers only when those panels are opened.
        /// </summary>
        private List<SubscriptionPlanDto> _plans = new List<SubscriptionPlanDto>();
        /// <summary>
        /// Unfiltered result of the last successful trace fetch. ApplyTraceFilter always filters
        /// from this full list, so clearing the search box restores every row without another
        /// request.
        /// </summary>
        private List<GlobalTraceItemDto> _traceLogs = new List<GlobalTraceItemDto>();
        private List<SupportTicketDto> _tickets = new List<SupportTicketDto>();
        /// <summary>
        /// Ticket chosen in the list. It survives ticket reloads so LoadTicketsAsync can find and
        /// reselect the same Id in the fresh list. Reply and resolve use its Id.
        /// </summary>
        private SupportTicketDto? _selectedTicket;
        /// <summary>
        /// Short-lived token from a login response that requires a second factor. The verify and
        /// resend calls send it back so the server can match the code to the pending login.
        /// </summary>
        private string _tempSessionToken = "";
        /// <summary>
        /// Username from the login response that required a second factor. It is set here, and no
        /// method in this window reads it back.
        /// </summary>
        private string _pendingUsername = "";
        /// <summary>
        /// Local copy of the admin's two-factor flag as last reported by the server. The toggle
        /// handler sends its negation as the requested new state.
        /// </summary>
        private bool _isAdminTwoFactorEnabled = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the configuration before filling the URL box, so the box shows the configured
        /// address instead of the built-in default.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadConfig();
            txtApiUrl.Text = _apiUrl;
        }

        /// <summary>
        /// Looks for an appSettings "add" element whose key is "ApiUrl" and uses its value as the
        /// base address. A missing file, missing section, malformed XML or any other exception
        /// leaves _apiUrl unchanged, because the catch is empty.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                string dllDir = AppDomain.CurrentDomain.BaseDirectory;
                // The deployed config named after the assembly is tried first. The plain
                // App.config in the same folder is a fallback only when the first file does not
                // exist.
                string configPath = Path.Combine(dllDir, "CarePayrollFactoryAdmin.dll.config");
                if (!File.Exists(configPath)) configPath = Path.Combine(dllDir, "App.config");

                if (File.Exists(configPath))
                {
                    var doc = XDocument.Load(configPath);
                    var appSettings = doc.Root?.Element("appSettings");
                    if (appSettings != null)
                    {
                        foreach (var add in appSettings.Elements("add"))
                        {
                            string? key = add.Attribute("key")?.Value;
                            string? value = add.Attribute("value")?.Value;
                            // Every matching element is applied in document order, so with
                            // duplicate "ApiUrl" keys the last one wins. An element without a
                            // value attribute keeps the previous address.
                            if (key == "ApiUrl") _apiUrl = value ?? _apiUrl;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Validates the fields, posts the credentials, and then branches three ways on the parsed
        /// response: reject non-SuperAdmin roles, switch to the code form when a second factor is
        /// required, or finish the login directly.
        /// </summary>
        private async void BtnSubmitLogin_Click(object sender, RoutedEventArgs e)
        {
            string username = txtUser.Text.Trim();
            string password = txtPass.Password;

            // A blank or whitespace-only username or password stops here, before the button is
            // disabled and before any request is sent.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                MessageBox.Show("Please enter username and password.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button while the request runs stops a second click from sending a
            // parallel login. The finally block re-enables it on every path.
            btnSubmitLogin.IsEnabled = false;
            btnSubmitLogin.Content = "Logging in...";

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/login";
                var payload = new { username, password };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    // Case-insensitive matching lets camelCase JSON from the server fill the
                    // PascalCase DTO properties.
                    var result = JsonSerializer.Deserialize<LoginResponseDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A body that deserializes to null falls through with no message. Only the
                    // finally block then restores the button.
                    if (result != null)
                    {
                        // The role is checked before the 2FA branch, so an account of any other
                        // role never reaches the code form and never has its token stored.
                        if (result.Role != "SuperAdmin")
                        {
                            MessageBox.Show("Only platform administrators are authorized to log in here.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                            btnSubmitLogin.IsEnabled = true;
                            btnSubmitLogin.Content = "Log In to Console";
                            return;
                        }

                        // No token is stored yet. Only the temporary session token and username
                        // are kept, and the login panel is swapped for the code panel until
                        // verification succeeds.
                        if (result.Requires2FA)
                        {
                            _tempSessionToken = result.TempSessionToken;
                            _pendingUsername = result.Username;
                            
                            // The server's masked email is shown when it is present. Otherwise a
                            // generic phrase is used.
                            lbl2FAEmail.Text = result.EmailMasked ?? "your registered email";
                            txt2FACode.Clear();
                            
                            panelLoginForm.Visibility = Visibility.Collapsed;
                            panelForgotForm.Visibility = Visibility.Collapsed;
                            panel2FAForm.Visibility = Visibility.Visible;
                            txt2FACode.Focus();
                        }
                        else
                        {
                            // The null-forgiving operator assumes that a response without a 2FA
                            // requirement carries a token. CompleteAdminLogin then installs it as
                            // the bearer header.
                            await CompleteAdminLogin(result.Token!);
                        }
                    }
                }
                else
                {
                    // Default text used when the error body is empty, is not JSON, or has no
                    // Message. A server-supplied message replaces it.
                    string errorMsg = "Invalid platform credentials.";
                    // The inner try keeps a non-JSON error body from reaching the outer catch,
                    // which would otherwise report a connection error instead of a credential
                    // failure.
                    try
                    {
                        string errJson = await response.Content.ReadAsStringAsync();
                        var errRes = JsonSerializer.Deserialize<AuthActionResponse>(errJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (errRes != null && !string.IsNullOrWhiteSpace(errRes.Message)) errorMsg = errRes.Message;
                    }
                    catch { }
                    MessageBox.Show(errorMsg, "Auth Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to connect to platform API:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs after every path, including the early return for a wrong role, so the
                // button text and enabled state are always restored.
                btnSubmitLogin.IsEnabled = true;
                btnSubmitLogin.Content = "Log In to Console";
            }
        }

        /// <summary>
        /// Installs the token, shows the workspace and then loads data in a fixed order. The header
        /// must be set before the loads because they call protected endpoints. Plans come first so
        /// the registration and billing pickers have data, then dashboard figures (which also load
        /// tickets), then companies for the grids and combo boxes.
        /// </summary>
        private async Task CompleteAdminLogin(string token)
        {
            _authToken = token;
            Client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _authToken);

            gridLogin.Visibility = Visibility.Collapsed;
            gridWorkspace.Visibility = Visibility.Visible;

            await LoadPlans();
            await RefreshDashboard();
            await RefreshCompanies();

            // Subscribe to notification navigation events and start the notification service
            NotificationService.Instance.OnNavigateToChat += () => BtnLiveChat_Click(null!, null!);
            NotificationService.Instance.OnNavigateToTrace += () => BtnGlobalTrace_Click(null!, null!);
            // The notification service receives the same HttpClient, already carrying the bearer
            // header, along with the base address.
            NotificationService.Instance.Start(Client, _apiUrl);
        }

        /// <summary>
        /// Sends the one-time code together with the temporary session token. On success it applies
        /// the same SuperAdmin role check as the password step before completing the login.
        /// </summary>
        private async void BtnVerify2FA_Click(object sender, RoutedEventArgs e)
        {
            string code = txt2FACode.Text.Trim();
            // Only the length is checked. "12345a" passes here, and the server decides whether the
            // code is valid.
            if (string.IsNullOrWhiteSpace(code) || code.Length != 6)
            {
                MessageBox.Show("Please enter the complete 6-digit OTP verification code.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnVerify2FA.IsEnabled = false;
            btnVerify2FA.Content = "Verifying...";

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/2fa/verify";
                var content = new StringContent(JsonSerializer.Serialize(new { tempSessionToken = _tempSessionToken, code }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<LoginResponseDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A successful status without a token does nothing visible. The user stays on
                    // the code form and the button is restored.
                    if (result != null && !string.IsNullOrEmpty(result.Token))
                    {
                        if (result.Role != "SuperAdmin")
                        {
                            MessageBox.Show("Only platform administrators are authorized to log in here.", "Access Denied", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Going back to the login form also hides the code panel. The
                            // temporary token stays in the field until the next login overwrites
                            // it.
                            BtnBackToLogin_Click(sender, e);
                            return;
                        }
                        await CompleteAdminLogin(result.Token);
                    }
                }
                else
                {
                    MessageBox.Show("Invalid or expired 2FA code. Please try again or request a new code.", "Verification Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("2FA verification failed:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnVerify2FA.IsEnabled = true;
                btnVerify2FA.Content = "Verify & Enter Console";
            }
        }

        /// <summary>
        /// Requests a new code for the pending session. It sends only the temporary token, so it
        /// depends on a 2FA login having been started first.
        /// </summary>
        private async void BtnResend2FA_Click(object sender, RoutedEventArgs e)
        {
            btnResend2FA.IsEnabled = false;
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/2fa/resend";
                var content = new StringContent(JsonSerializer.Serialize(new { tempSessionToken = _tempSessionToken }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("A fresh 6-digit OTP code has been sent to your registered platform email.", "Code Resent", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Failed to resend code. Please return to login and sign in again.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to resend code: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { btnResend2FA.IsEnabled = true; }
        }

        // === FORGET PASSWORD HANDLERS ===
        private void BtnForgotLink_Click(object sender, RoutedEventArgs e)
        {
            // Hides both other auth panels and shows the two-step recovery form, always starting
            // at the request step even if the reset step was shown last time.
            panelLoginForm.Visibility = Visibility.Collapsed;
            panel2FAForm.Visibility = Visibility.Collapsed;
            panelForgotForm.Visibility = Visibility.Visible;

            step1Request.Visibility = Visibility.Visible;
            step2Reset.Visibility = Visibility.Collapsed;

            // Prefills the recovery box with whatever was typed as a username, so the user does
            // not have to type it again.
            txtForgotUserOrEmail.Text = txtUser.Text.Trim();
            txtForgotUserOrEmail.Focus();
        }

        /// <summary>
        /// Asks the server to email a reset code for the given username or email. Only on a
        /// successful status does it advance to step two.
        /// </summary>
        private async void BtnSendForgotOtp_Click(object sender, RoutedEventArgs e)
        {
            string username = txtForgotUserOrEmail.Text.Trim();
            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show("Please enter your registered SuperAdmin username or email address.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSendForgotOtp.IsEnabled = false;
            btnSendForgotOtp.Content = "Sending OTP...";

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/forgot-password";
                var content = new StringContent(JsonSerializer.Serialize(new { username }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<ForgotPasswordResponseDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // If the body is empty or lacks EmailMasked, the null-conditional falls back
                    // to a generic phrase instead of failing.
                    lblForgotMaskedEmail.Text = "6-Digit Reset OTP has been sent to " + (result?.EmailMasked ?? "your registered email") + ".";
                    
                    step1Request.Visibility = Visibility.Collapsed;
                    step2Reset.Visibility = Visibility.Visible;
                    
                    // The code and both password boxes are cleared so a previous attempt's values
                    // are not resubmitted.
                    txtForgotOtpCode.Clear();
                    txtForgotNewPass.Clear();
                    txtForgotConfirmPass.Clear();
                    txtForgotOtpCode.Focus();
                }
                else
                {
                    MessageBox.Show("Could not process password recovery. Please verify the username/email exists.", "Request Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) 
            { 
                MessageBox.Show("Failed to send recovery code:\n" + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error); 
            }
            finally
            {
                btnSendForgotOtp.IsEnabled = true;
                btnSendForgotOtp.Content = "📧 Send Reset Code (OTP)";
            }
        }

        /// <summary>
        /// Checks run in a fixed order, code length first, then password length, then confirmation.
        /// Only the first failing check is reported. A password of 11 characters with a valid code
        /// stops at the second check.
        /// </summary>
        private async void BtnSubmitForgotReset_Click(object sender, RoutedEventArgs e)
        {
            // The username is read again from the step-one box, which still holds the value the
            // code was requested for unless the user edits it.
            string username = txtForgotUserOrEmail.Text.Trim();
            string otp = txtForgotOtpCode.Text.Trim();
            string pass = txtForgotNewPass.Password;
            string confirm = txtForgotConfirmPass.Password;

            if (string.IsNullOrWhiteSpace(otp) || otp.Length != 6)
            {
                MessageBox.Show("Please enter the 6-digit reset code received in your email.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The minimum of 12 counts characters as entered, with no trimming, so spaces count
            // toward the length.
            if (string.IsNullOrWhiteSpace(pass) || pass.Length < 12)
            {
                MessageBox.Show("Password must be at least 12 characters long.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pass != confirm)
            {
                MessageBox.Show("New password and confirm password do not match.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSubmitForgotReset.IsEnabled = false;
            btnSubmitForgotReset.Content = "Saving Password...";

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/reset-password";
                // The JSON property names are fixed by the anonymous type: "username", "otp" and
                // "newPassword".
                var content = new StringContent(JsonSerializer.Serialize(new { username, otp, newPassword = pass }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Your SuperAdmin password has been reset successfully! You can now sign in.", "Password Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    // After a successful reset, the handler reuses the back-to-login logic to hide
                    // the recovery panel and show the sign-in form.
                    BtnBackToLogin_Click(sender, e);
                }
                else
                {
                    MessageBox.Show("Failed to reset password. The 6-digit code may be invalid or expired.", "Reset Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Password reset error:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSubmitForgotReset.IsEnabled = true;
                btnSubmitForgotReset.Content = "💾 Update & Save Password";
            }
        }

        /// <summary>
        /// Shared by logout, the recovery flow and the role rejection in 2FA. It changes panel
        /// visibility only and does not touch fields or tokens.
        /// </summary>
        private void BtnBackToLogin_Click(object sender, RoutedEventArgs e)
        {
            panel2FAForm.Visibility = Visibility.Collapsed;
            panelForgotForm.Visibility = Visibility.Collapsed;
            panelLoginForm.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the token and the default Authorization header, so any later request is sent
        /// without credentials. Cached lists and bound grids keep their data until the next login
        /// reloads them.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            _authToken = "";
            Client.DefaultRequestHeaders.Authorization = null;
            txtUser.Clear(); txtPass.Clear();
            
            BtnBackToLogin_Click(sender, e);
            
            gridWorkspace.Visibility = Visibility.Collapsed;
            gridLogin.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the panel first and then refreshes the figures, so the panel appears immediately
        /// and fills in when the request returns.
        /// </summary>
        private async void BtnDashboard_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelDashboard, "Platform Dashboard");
            await RefreshDashboard();
        }

        private void BtnViewTenants_Click(object sender, RoutedEventArgs e) => ShowPanel(panelTenants, "Manage Tenants");
        /// <summary>
        /// Plans are bound each time the panel opens, which picks up a list replaced by a later
        /// LoadPlans. The first plan is preselected when any exist.
        /// </summary>
        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelRegister, "Onboard New Company");
            regPlan.ItemsSource = _plans;
            if (_plans.Count > 0) regPlan.SelectedIndex = 0;
        }

        private async void BtnGlobalTrace_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelGlobalTrace, "Transaction Tracer & Settlement Audit");
            await LoadGlobalTraceAsync();
        }

        /// <summary>
        /// Rebinds the cached companies and preselects the first. With an empty cache the combo
        /// stays unselected and the run button shows a selection warning.
        /// </summary>
        private void BtnDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelDiagnostics, "Tenant ID Health Diagnostic & Auto-Resolver");
            cmbDiagCompany.ItemsSource = _companies;
            if (_companies.Count > 0) cmbDiagCompany.SelectedIndex = 0;
        }

        private async void BtnLiveChat_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelLiveChat, "Employer Support Desk & Live Chat");
            await LoadTicketsAsync();
        }

        private void BtnEmailReport_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelEmailReport, "Email Incident & Audit Reports");
            cmbEmailCompany.ItemsSource = _companies;
            if (_companies.Count > 0) cmbEmailCompany.SelectedIndex = 0;
        }

        private void BtnSlaManager_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelSla, "Draft & Edit SLAs");
            cmbSlaCompany.ItemsSource = _companies;
            if (_companies.Count > 0) cmbSlaCompany.SelectedIndex = 0;
        }

        private void BtnBilling_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelBilling, "Renewals & Receipts");
            cmbBillingCompany.ItemsSource = _companies;
            if (_companies.Count > 0) cmbBillingCompany.SelectedIndex = 0;
            cmbBillingPlan.ItemsSource = _plans;
            if (_plans.Count > 0) cmbBillingPlan.SelectedIndex = 0;
        }

        private async void BtnSecurity_Click(object sender, RoutedEventArgs e)
        {
            ShowPanel(panelSecurity, "Platform Security & Access Controls");
            cmbTenantSecurityCompany.ItemsSource = _companies;
            // The first company is selected only when nothing is selected yet, so reopening the
            // panel keeps the admin's earlier choice.
            if (_companies.Count > 0 && cmbTenantSecurityCompany.SelectedIndex < 0)
                 cmbTenantSecurityCompany.SelectedIndex = 0;
            // The panel is shown before the status request, so the status text appears as
            // "Checking status..." until the response arrives.
            await LoadAdminSecurityStatus();
        }

        /// <summary>
        /// Collapses all ten workspace panels and then shows the requested one and sets the header.
        /// A new panel must be added to this list, or it will stay visible alongside others.
        /// </summary>
        private void ShowPanel(FrameworkElement activePanel, string headerTitle)
        {
            panelDashboard.Visibility = Visibility.Collapsed;
            panelTenants.Visibility = Visibility.Collapsed;
            panelRegister.Visibility = Visibility.Collapsed;
            panelGlobalTrace.Visibility = Visibility.Collapsed;
            panelDiagnostics.Visibility = Visibility.Collapsed;
            panelLiveChat.Visibility = Visibility.Collapsed;
            panelEmailReport.Visibility = Visibility.Collapsed;
            panelSla.Visibility = Visibility.Collapsed;
            panelBilling.Visibility = Visibility.Collapsed;
            panelSecurity.Visibility = Visibility.Collapsed;

            activePanel.Visibility = Visibility.Visible;
            txtHeader.Text = headerTitle;
        }

        /// <summary>
        /// Fetches all trace items and re-applies the current search text. On a non-success status
        /// the previous list and count stay as they were. Exceptions appear in the count label.
        /// </summary>
        private async Task LoadGlobalTraceAsync()
        {
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/platform/transactions/trace";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    _traceLogs = JsonSerializer.Deserialize<List<GlobalTraceItemDto>>(json, options) ?? new List<GlobalTraceItemDto>();
                    ApplyTraceFilter();
                }
            }
            catch (Exception ex)
            {
                lblTraceCount.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Keeps an item when any of its four text fields contains the search text, ignoring case.
        /// Null fields are skipped. Searching "ref12" matches a reference "REF1234" and also any
        /// session, counterparty or type that contains it.
        /// </summary>
        private void ApplyTraceFilter()
        {
            string search = txtTraceSearch.Text.Trim();
            var filtered = _traceLogs.AsEnumerable();
            if (!string.IsNullOrEmpty(search))
            {
                filtered = filtered.Where(x => 
                    (x.TransactionReference != null && x.TransactionReference.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (x.SessionId != null && x.SessionId.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (x.CounterpartyName != null && x.CounterpartyName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (x.TransactionType != null && x.TransactionType.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0)
                );
            }
            // The query is materialized once, so the grid and the count label use the same
            // snapshot and the filter is not evaluated twice.
            var list = filtered.ToList();
            dgGlobalTrace.ItemsSource = list;
            lblTraceCount.Text = $"{list.Count} Transactions Found";
        }

        /// <summary>
        /// The filter is re-run on every keystroke against the cached list, without a network call.
        /// </summary>
        private void TxtTraceSearch_TextChanged(object sender, TextChangedEventArgs e) => ApplyTraceFilter();
        private async void BtnRefreshTrace_Click(object sender, RoutedEventArgs e) => await LoadGlobalTraceAsync();

        // === TENANT DIAGNOSTICS HANDLERS ===
        private async void BtnRunDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Posts an empty JSON object to the inspect endpoint for the chosen company and
            // formats the returned report as fixed-width text.
            var selected = cmbDiagCompany.SelectedItem as CompanyTenancyDto;
            if (selected == null) { MessageBox.Show("Please select an employer company.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            btnRunDiagnostics.IsEnabled = false;
            // The starting banner is replaced completely on success. On an error status or an
            // exception, the error line is appended below it.
            txtDiagOutput.Text = $"[DIAGNOSTIC SCAN INITIATED]\nTarget Employer ID: {selected.Id} ({selected.Name})\nRunning health inspection on virtual accounts, wallet ledger, employee NIP routing codes, and payment instructions...\n";

            try
            {
                string url = $"{_apiUrl.TrimEnd('/')}/api/platform/diagnostics/inspect/{selected.Id}";
                var response = await Client.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json"));
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };
                    var report = JsonSerializer.Deserialize<TenantDiagnosticReportDto>(json, options);
                    if (report != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("================================================================================");
                        sb.AppendLine($"DIAGNOSTIC HEALTH REPORT: {report.CompanyName} (ID: {report.CompanyId})");
                        // The status word comes from IsActive, and the timestamp is formatted as
                        // year-month-day hours:minutes:seconds with "UTC" appended.
                        sb.AppendLine($"Timestamp: {report.DiagnosticTimestampUtc:yyyy-MM-dd HH:mm:ss} UTC | Status: {(report.IsActive ? "ACTIVE" : "SUSPENDED")}");
                        sb.AppendLine("================================================================================");
                        sb.AppendLine($"Providus Dedicated Virtual Account:   {report.VirtualAccountNumber}");
                        // The :N2 format uses group separators and two decimals, so 1234567.5
                        // prints as "1,234,567.50" under an English culture.
                        sb.AppendLine($"Live Wallet Balance:                   NGN {report.WalletBalance:N2}");
                        sb.AppendLine($"Calculated Ledger Net Total:           NGN {report.CalculatedWalletLedgerTotal:N2}");
                        sb.AppendLine($"Ledger Variance:                       NGN {report.WalletVariance:N2}");
                        sb.AppendLine($"Total Active Employees:                {report.TotalEmployees}");
                        sb.AppendLine($"Employees Missing Bank Codes:          {report.EmployeesMissingBankCode}");
                        sb.AppendLine($"Total Payroll Batches:                 {report.TotalPayrollBatches}");
                        sb.AppendLine($"Pending/Stuck Payment Instructions:    {report.PendingStuckTransactions}");
                        sb.AppendLine($"Failed Transactions:                   {report.FailedTransactionsCount}");
                        sb.AppendLine("--------------------------------------------------------------------------------");
                        // The headers print the item counts, then each issue and action on its own
                        // marked line in the order the server returned them.
                        sb.AppendLine($"DETECTED ISSUES ({report.DetectedIssues.Count}):");
                        foreach(var issue in report.DetectedIssues) sb.AppendLine($"  [!] {issue}");
                        sb.AppendLine("--------------------------------------------------------------------------------");
                        sb.AppendLine($"RECOMMENDED ACTIONS ({report.RecommendedActions.Count}):");
                        foreach(var act in report.RecommendedActions) sb.AppendLine($"  [->] {act}");
                        sb.AppendLine("================================================================================");
                        txtDiagOutput.Text = sb.ToString();
                    }
                }
                else
                {
                    txtDiagOutput.Text += "\n[ERROR] Inspection failed: " + response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                txtDiagOutput.Text += "\n[ERROR] Diagnostic error: " + ex.Message;
            }
            finally
            {
                btnRunDiagnostics.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks for confirmation and then posts to the repair endpoint. On success it appends a
        /// summary to the diagnostic output and reloads companies, which may have changed state.
        /// </summary>
        private async void BtnAutoRepair_Click(object sender, RoutedEventArgs e)
        {
            if (!(cmbDiagCompany.SelectedItem is CompanyTenancyDto selectedComp)) { MessageBox.Show("Please select an employer company to repair.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var confirm = MessageBox.Show($"Are you sure you want to execute automated repair and resync for Employer ID {selectedComp.Id} ({selectedComp.Name})?\n\nThis will map missing NIP bank codes, reconcile stuck instructions, and ensure dedicated virtual account provisioning.", "Confirm Auto-Repair", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the dialog, cancels before the button
            // is disabled.
            if (confirm != MessageBoxResult.Yes) return;

            btnAutoRepair.IsEnabled = false;
            txtDiagOutput.Text += $"\n\n[EXECUTING 1-CLICK AUTO-REPAIR FOR ID {selectedComp.Id}...]";
            try
            {
                string url = $"{_apiUrl.TrimEnd('/')}/api/platform/diagnostics/repair/{selectedComp.Id}";
                var response = await Client.PostAsync(url, new StringContent("{}", Encoding.UTF8, "application/json"));
                // A non-success status adds nothing beyond the "executing" line, because only the
                // success branch writes a result.
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var repairRes = JsonSerializer.Deserialize<TenantRepairResultDto>(json, options);
                    // Null-conditional access means an empty or null body still writes the REPAIR
                    // COMPLETE block, with blanks where the values would be.
                    txtDiagOutput.Text += $"\n[REPAIR COMPLETE]\n{repairRes?.SummaryMessage}\nBank Codes Fixed: {repairRes?.BankCodesRepaired} | Stuck Reconciled: {repairRes?.StuckTransactionsReconciled}\nWallet Resynced: {repairRes?.WalletResynced}\n";
                    MessageBox.Show("Auto-repair successfully executed for " + selectedComp.Name + "!", "Repair Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    await RefreshCompanies();
                }
            }
            catch (Exception ex)
            {
                txtDiagOutput.Text += "\n[REPAIR ERROR] " + ex.Message;
            }
            finally
            {
                btnAutoRepair.IsEnabled = true;
            }
        }

        // === LIVE CHAT / SUPPORT TICKET HANDLERS ===
        private async Task LoadTicketsAsync()
        {
            // Loads all tickets, binds them and updates the open count. Any exception is ignored,
            // so the list keeps its previous contents.
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/platform/support/tickets";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    _tickets = JsonSerializer.Deserialize<List<SupportTicketDto>>(json, options) ?? new List<SupportTicketDto>();
                    lstTickets.ItemsSource = _tickets;
                    // Only "Open" and "In_Progress" count. The comparison is exact and
                    // case-sensitive, so "open" or "Resolved" are not counted.
                    txtOpenTicketsCount.Text = _tickets.Count(t => t.Status == "Open" || t.Status == "In_Progress").ToString();

                    // Reselects the previously chosen ticket by Id. If it is gone, or none was
                    // chosen, the first ticket is used. With tickets 7, 9 and 12 and ticket 9
                    // selected before a reload, ticket 9 is selected again.
                    if (_tickets.Count > 0)
                        lstTickets.SelectedItem = _tickets.FirstOrDefault(t => t.Id == _selectedTicket?.Id) ?? _tickets[0];
                }
            }
            catch { }
        }

        /// <summary>
        /// Renders the chosen ticket's header and message thread as text. Setting SelectedItem in
        /// LoadTicketsAsync raises this handler as well, so a reload redraws the thread.
        /// </summary>
        private void LstTickets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstTickets.SelectedItem is SupportTicketDto ticket)
            {
                _selectedTicket = ticket;
                lblChatSubject.Text = $"Ticket #{ticket.Id}: {ticket.Subject}";
                lblChatCompany.Text = $"Employer: {ticket.CompanyName} (ID: {ticket.CompanyId}) | Status: {ticket.Status} | Priority: {ticket.Priority}";

                // The resolve button is hidden only for the exact status "Resolved". Every other
                // status leaves it visible.
                btnResolveTicket.Visibility = ticket.Status != "Resolved" ? Visibility.Visible : Visibility.Collapsed;

                StringBuilder sb = new StringBuilder();
                if (ticket.Messages != null && ticket.Messages.Count > 0)
                {
                    foreach (var msg in ticket.Messages)
                    {
                        // Messages from the SuperAdmin role get the support label. Every other
                        // role, including null, is labeled as the employer side.
                        string senderLabel = msg.SenderRole == "SuperAdmin" ? "🛡️ QUADEREN SUPPORT" : "🏢 EMPLOYER ADMIN";
                        sb.AppendLine($"[{msg.SentAtUtc:yyyy-MM-dd HH:mm}] {senderLabel} ({msg.SenderName}):");
                        sb.AppendLine($"  {msg.MessageText}");
                        sb.AppendLine("--------------------------------------------------------------------------------");
                    }
                }
                else
                {
                    sb.AppendLine("No messages in this thread yet.");
                }
                txtChatThread.Text = sb.ToString();
            }
        }

        /// <summary>
        /// Posts the reply text for the selected ticket and then reloads all tickets, so the new
        /// message appears through the reselection logic.
        /// </summary>
        private async void BtnSendReply_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTicket == null) { MessageBox.Show("Please select a ticket first.", "No Ticket Selected", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var text = txtChatReply.Text.Trim();
            // Empty or whitespace-only text returns silently, after the ticket check but before
            // the button is disabled.
            if (string.IsNullOrEmpty(text)) return;

            btnSendReply.IsEnabled = false;
            try
            {
                // The sender role and display name are fixed values. The role matches the one the
                // thread renderer checks to label support messages.
                var payload = new { message = text, senderRole = "SuperAdmin", senderName = "QuadeRen Platform Support" };
                string url = $"{_apiUrl.TrimEnd('/')}/api/platform/support/tickets/{_selectedTicket.Id}/reply";
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    txtChatReply.Clear();
                    await LoadTicketsAsync();
                }
            }
            catch (Exception ex) { MessageBox.Show("Failed to send reply: " + ex.Message, "Chat Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { btnSendReply.IsEnabled = true; }
        }

        /// <summary>
        /// Sets the selected ticket's status to "Resolved" and reloads. Errors and non-success
        /// statuses produce no message.
        /// </summary>
        private async void BtnResolveTicket_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedTicket == null) return;
            try
            {
                var payload = new { status = "Resolved" };
                string url = $"{_apiUrl.TrimEnd('/')}/api/platform/support/tickets/{_selectedTicket.Id}/status";
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show("Ticket marked as Resolved.", "Ticket Closed", MessageBoxButton.OK, MessageBoxImage.Information);
                    await LoadTicketsAsync();
                }
            }
            catch { }
        }

        private async void BtnRefreshTickets_Click(object sender, RoutedEventArgs e) => await LoadTicketsAsync();

        // === EMAIL AUDIT HANDLERS ===
        private void CmbEmailCompany_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Prefills the recipient, subject and preview when a company is chosen. Any edits in
            // those boxes are overwritten on each selection change.
            if (cmbEmailCompany.SelectedItem is CompanyTenancyDto comp)
            {
                txtEmailRecipient.Text = !string.IsNullOrWhiteSpace(comp.AdminUsername) && comp.AdminUsername.Contains("@") ? comp.AdminUsername : "admin@" + comp.Name.ToLower().Replace(" ", "") + ".com";
                txtEmailSubject.Text = "CarePayroll Settlement & Audit Report - " + comp.Name;
                // The preview reads the recipient box just set above, so it shows the derived
                // address.
                txtEmailPreview.Text = $"[AUDIT REPORT PREVIEW]\nCompany: {comp.Name} (ID: {comp.Id})\nRecipient: {txtEmailRecipient.Text}\nDedicated Virtual Account: {comp.VirtualAccountNumber}\nReady to compile and dispatch report...";
            }
        }

        /// <summary>
        /// Sends the chosen company, recipient, subject and notes to the email-audit endpoint and
        /// shows the server's report preview.
        /// </summary>
        private async void BtnSendEmailAudit_Click(object sender, RoutedEventArgs e)
        {
            var selected = cmbEmailCompany.SelectedItem as CompanyTenancyDto;
            if (selected == null) { MessageBox.Show("Please select an employer.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            
            string recipient = txtEmailRecipient.Text.Trim();
            // Only emptiness is checked here. The recipient's format is not validated in this
            // method.
            if (string.IsNullOrEmpty(recipient)) { MessageBox.Show("Please enter a valid recipient email address.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            btnSendEmailAudit.IsEnabled = false;
            try
            {
                // The notes box is sent as supportCaseNumber. An empty string is sent when the box
                // is blank.
                var payload = new 
                { 
                    companyId = selected.Id, 
                    emailRecipient = recipient, 
                    subject = txtEmailSubject.Text.Trim(), 
                    supportCaseNumber = txtEmailNotes.Text.Trim() 
                };
                
                string url = _apiUrl.TrimEnd('/') + "/api/platform/reports/email-audit";
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var res = JsonSerializer.Deserialize<EmailAuditReportResponseDto>(json, options);
                    
                    // The server's preview replaces the local one. A fixed message is shown when
                    // the body has no preview.
                    txtEmailPreview.Text = res?.ReportContentPreview ?? "Report compiled successfully.";
                    MessageBox.Show("Audit report successfully dispatched to " + recipient + "!", "Report Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { MessageBox.Show("Failed to send email report:\n" + ex.Message, "Dispatch Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { btnSendEmailAudit.IsEnabled = true; }
        }

        // === ONBOARDING API QUERIES ===
        private async Task LoadPlans()
        {
            // Replaces the plan cache on success. Failures leave the cache unchanged with no
            // message, and the pickers then bind whatever the cache holds.
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/sales/plans";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    _plans = JsonSerializer.Deserialize<List<SubscriptionPlanDto>>(json, options) ?? new List<SubscriptionPlanDto>();
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills the three dashboard figures and then always reloads tickets, even after a
        /// non-success status. An exception skips the ticket load.
        /// </summary>
        private async Task RefreshDashboard()
        {
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/sales/dashboard";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var dash = JsonSerializer.Deserialize<SalesDashboardDto>(json, options);
                    if (dash != null)
                    {
                        txtTotalTenants.Text = dash.TotalTenancies.ToString();
                        txtActiveSubs.Text = dash.ActiveSubscriptions.ToString();
                        txtTotalRevenue.Text = $"{dash.TotalRevenueNgn:N2}";
                    }
                }
                // Loading tickets here keeps the open-ticket count current whenever the dashboard
                // is refreshed.
                await LoadTicketsAsync();
            }
            catch { }
        }

        /// <summary>
        /// Replaces the company cache and rebinds it to every grid and combo box that lists
        /// companies. Assigning a new ItemsSource can clear a combo's current selection.
        /// </summary>
        private async Task RefreshCompanies()
        {
            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/sales/tenants";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    _companies = JsonSerializer.Deserialize<List<CompanyTenancyDto>>(json, options) ?? new List<CompanyTenancyDto>();
                    dgTenants.ItemsSource = _companies;
                    dgDashboardTenants.ItemsSource = _companies;
                    cmbDiagCompany.ItemsSource = _companies;
                    cmbEmailCompany.ItemsSource = _companies;
                    cmbSlaCompany.ItemsSource = _companies;
                    cmbBillingCompany.ItemsSource = _companies;
                    cmbTenantSecurityCompany.ItemsSource = _companies;
                }
            }
            catch { }
        }

        private async void BtnRefreshTenants_Click(object sender, RoutedEventArgs e) => await RefreshCompanies();

        /// <summary>
        /// Posts an empty body to flip the selected tenant's active flag, then reloads companies to
        /// show the new state. With no selection nothing happens.
        /// </summary>
        private async void BtnToggleActive_Click(object sender, RoutedEventArgs e)
        {
            if (dgTenants.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/tenants/{c.Id}/toggle-active";
                    var response = await Client.PostAsync(url, new StringContent(""));
                    if (response.IsSuccessStatusCode) { await RefreshCompanies(); }
                }
                catch { }
            }
        }

        /// <summary>
        /// Collects onboarding fields, checks the required ones, and posts a registration. On
        /// success it clears most inputs, reloads companies and switches to the tenant list.
        /// </summary>
        private async void BtnSubmitRegister_Click(object sender, RoutedEventArgs e)
        {
            string name = regName.Text.Trim();
            // When SelectedValue is not an int, for example when no plan is selected, plan id 1 is
            // sent.
            int planId = regPlan.SelectedValue is int val ? val : 1;
            string regNum = regNo.Text.Trim();
            string taxNum = regTax.Text.Trim();
            string currency = regCurrency.Text.Trim();
            string country = regCountry.Text.Trim();
            string address = regAddress.Text.Trim();
            string contactPerson = regContactPerson.Text.Trim();
            string contactPhone = regContactPhone.Text.Trim();
            string contactEmail = regContactEmail.Text.Trim();
            string user = regAdminUser.Text.Trim();
            string pass = regAdminPass.Text.Trim();

            // Name, registration number, contact person, phone, email, admin username and password
            // are required. Tax number, currency, country and address may be empty and are still
            // sent as empty strings.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(regNum) || 
                string.IsNullOrEmpty(contactPerson) || string.IsNullOrEmpty(contactPhone) || 
                string.IsNullOrEmpty(contactEmail) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                MessageBox.Show("Please fill in all compulsory onboarding parameters:\n\n• Company Name *\n• Registration Number (CAC / RC No) * (Compulsory)\n• Contact Person Full Name * (Compulsory)\n• Contact Phone Number * (Compulsory)\n• Contact / 2FA Email Address * (Compulsory - used for 2FA OTP codes & Password Reset)\n• Default Admin Username *\n• Default Admin Password *\n\n(Tax Identifier TIN is optional and can be configured later in Company Profile).", "Compulsory Information Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSubmitRegister.IsEnabled = false;
            try
            {
                // The contact email is sent twice, as contactEmail and as adminEmail, so both
                // fields hold the same address.
                var payload = new { 
                    name, 
                    subscriptionPlanId = planId, 
                    companyRegistrationNumber = regNum, 
                    taxIdentificationNumber = taxNum, 
                    currencyCode = currency, 
                    country, 
                    registeredAddress = address, 
                    contactPerson, 
                    contactPhone, 
                    contactEmail,
                    adminUsername = user, 
                    adminPassword = pass,
                    adminEmail = contactEmail
                };

                string url = _apiUrl.TrimEnd('/') + "/api/sales/tenants/register";
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show($"Company '{name}' onboarded successfully!\n\n" +
                                    $"• Primary Contact: {contactPerson} ({contactPhone})\n" +
                                    $"• 2FA & Notification Email: {contactEmail}\n" +
                                    $"• Dedicated Providus Virtual Account Generated\n" +
                                    $"• Admin User '{user}' Initialized with Email 2FA Security Channel\n\n" +
                                    "Login credentials and 2FA authentication ready for employer access.", 
                                    "Onboarding Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Currency and country are not cleared, so they carry over to the next
                    // registration.
                    regName.Clear(); regNo.Clear(); regTax.Clear(); regAddress.Clear(); 
                    regContactPerson.Clear(); regContactPhone.Clear(); regContactEmail.Clear(); 
                    regAdminUser.Clear(); regAdminPass.Clear();
                    
                    await RefreshCompanies(); ShowPanel(panelTenants, "Manage Tenants");
                }
                else { MessageBox.Show("Registration failed:\n" + await response.Content.ReadAsStringAsync(), "Registration Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            catch (Exception ex) { MessageBox.Show("Registration error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { btnSubmitRegister.IsEnabled = true; }
        }

        private async void CmbSlaCompany_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loading a company's agreement replaces the editor text. A null agreement clears the
            // editor, and a failed request leaves the previous text in place.
            if (cmbSlaCompany.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/sla/{c.Id}";
                    var response = await Client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var sla = JsonSerializer.Deserialize<SlaContractDto>(json, options);
                        txtSlaBody.Text = sla?.AgreementText ?? "";
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Saves the editor text as a draft for the selected company. A non-success status is
        /// reported with its code, and exceptions are ignored.
        /// </summary>
        private async void BtnSaveSlaDraft_Click(object sender, RoutedEventArgs e)
        {
            if (cmbSlaCompany.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    var payload = new { agreementText = txtSlaBody.Text };
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/sla/{c.Id}/save-draft";
                    var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    var response = await Client.PostAsync(url, content);
                    if (response.IsSuccessStatusCode)
                        MessageBox.Show("SLA draft saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    else { MessageBox.Show($"SLA draft was not saved (status {response.StatusCode}).", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
                catch { }
            }
        }

        private async void BtnAgreeSla_Click(object sender, RoutedEventArgs e)
        {
            if (cmbSlaCompany.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    // The agreement is sent with the fixed name "SuperAdmin" in employerName.
                    // After success, companies are reloaded to reflect the change.
                    var payload = new { agreementText = txtSlaBody.Text, employerName = "SuperAdmin" };
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/sla/{c.Id}/agree";
                    var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                    var response = await Client.PostAsync(url, content);
                    if (response.IsSuccessStatusCode)
                    {
                        MessageBox.Show("SLA agreed and committed digitally.", "SLA Committed", MessageBoxButton.OK, MessageBoxImage.Information);
                        await RefreshCompanies();
                    }
                    else { MessageBox.Show($"SLA was not agreed (status {response.StatusCode}).", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
                catch { }
            }
        }

        private async void CmbBillingCompany_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the selected company's audit log entries in the billing grid. A null body sets
            // the grid to no items.
            if (cmbBillingCompany.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/audit/{c.Id}";
                    var response = await Client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var logs = JsonSerializer.Deserialize<List<AuditLogDto>>(json, options);
                        dgAuditLogs.ItemsSource = logs;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Renews the selected company on the selected plan for a fixed 12 months. Nothing is sent
        /// unless both a company and an integer plan value are selected.
        /// </summary>
        private async void BtnRenewSub_Click(object sender, RoutedEventArgs e)
        {
            if (cmbBillingCompany.SelectedItem is CompanyTenancyDto c)
            {
                if (cmbBillingPlan.SelectedValue is int planId)
                {
                    try
                    {
                        var payload = new { newPlanId = planId, months = 12 };
                        string url = $"{_apiUrl.TrimEnd('/')}/api/sales/tenants/{c.Id}/renew";
                        var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                        var response = await Client.PostAsync(url, content);
                        if (response.IsSuccessStatusCode)
                        {
                            MessageBox.Show("Subscription renewed for 12 months!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            // Companies and then dashboard totals are reloaded, since a renewal
                            // can change both.
                            await RefreshCompanies(); await RefreshDashboard();
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Posts an empty body to email the company's invoice. Only success shows a message, and
        /// failures are silent.
        /// </summary>
        private async void BtnMailReceipt_Click(object sender, RoutedEventArgs e)
        {
            if (cmbBillingCompany.SelectedItem is CompanyTenancyDto c)
            {
                try
                {
                    string url = $"{_apiUrl.TrimEnd('/')}/api/sales/tenants/{c.Id}/mail-invoice";
                    var response = await Client.PostAsync(url, new StringContent(""));
                    if (response.IsSuccessStatusCode)
                        MessageBox.Show("Invoice & receipt dispatched to employer email.", "Sent", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch { }
            }
        }

        /// <summary>
        /// Shows a plan card in one of two modes. A positive disbursement fee shows a percentage
        /// rate with unlimited headcount. Otherwise the annual price and headcount limit are shown.
        /// </summary>
        private void RegPlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (regPlan.SelectedItem is SubscriptionPlanDto p)
            {
                cardPlanDetails.Visibility = Visibility.Visible;
                txtPlanCardName.Text = p.Name;
                if (p.DisbursementFeePercent > 0)
                {
                    // F1 prints one decimal, so a fee of 4 shows "4.0%" and 2.25 shows "2.3%"
                    // under an English culture.
                    txtPlanCardPrice.Text = $"{p.DisbursementFeePercent:F1}% of every salary disbursement (Pay As You Go)";
                    txtPlanCardCapacity.Text = $"👥 Headcount Limit: Unlimited Staff (Calculated dynamically per disbursement)";
                    // The built-in description is used only when the plan's own description is
                    // null or whitespace.
                    txtPlanCardDesc.Text = !string.IsNullOrWhiteSpace(p.Description) ? p.Description : "Zero Upfront (Pay-as-you-go) model. 4% platform fee is charged to the employer's funding wallet during payroll funding/disbursement and is NEVER deducted from staff salaries.";
                }
                else
                {
                    txtPlanCardPrice.Text = $"NGN {p.EffectivePrice:N2} / year";
                    // A limit is shown only when MaxEmployees is above 0 and below 90000. A value
                    // of 50 shows "Up to 50", while 0 or 90000 shows unlimited.
                    txtPlanCardCapacity.Text = p.MaxEmployees > 0 && p.MaxEmployees < 90000 ? $"👥 Headcount Limit: Up to {p.MaxEmployees} Active Employees" : $"👥 Headcount Limit: Unlimited Employees";
                    txtPlanCardDesc.Text = !string.IsNullOrWhiteSpace(p.Description) ? p.Description : "Standard payroll automation with dedicated Providus virtual account, automated PAYE tax & pension calculation, NIP salary transfer gateway, and live chat support desk.";
                }
            }
        }

        /// <summary>
        /// Uses the same two-mode rule and the same 0 to 90000 limit range as the registration
        /// card, with shorter wording for the billing panel.
        /// </summary>
        private void CmbBillingPlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbBillingPlan.SelectedItem is SubscriptionPlanDto p)
            {
                cardBillingPlanDetails.Visibility = Visibility.Visible;
                txtBillingCardPlan.Text = p.Name;
                if (p.DisbursementFeePercent > 0)
                {
                    txtBillingCardPrice.Text = $"Rate: {p.DisbursementFeePercent:F1}% Surcharge per Disbursement";
                    txtBillingCardCapacity.Text = $"Capacity: Unlimited Staff";
                }
                else
                {
                    txtBillingCardPrice.Text = $"Rate: NGN {p.EffectivePrice:N2} / yr";
                    txtBillingCardCapacity.Text = p.MaxEmployees > 0 && p.MaxEmployees < 90000 ? $"Capacity: Up to {p.MaxEmployees} Employees" : $"Capacity: Unlimited";
                }
            }
        }

        /// <summary>
        /// Reads the admin's two-factor state from the server and updates both the UI and the
        /// cached flag that the toggle relies on.
        /// </summary>
        private async Task LoadAdminSecurityStatus()
        {
            try
            {
                txtAdmin2FAStatus.Text = "Checking status...";
                string url = _apiUrl.TrimEnd('/') + "/api/auth/2fa/status";
                var response = await Client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var status = JsonSerializer.Deserialize<TwoFactorStatusResponse>(json, options);
                    if (status != null)
                    {
                        // The cached flag is updated only on a successful response. After a
                        // failure, the toggle still uses the older value.
                        _isAdminTwoFactorEnabled = status.TwoFactorEnabled;
                        UpdateAdmin2FAUI(status.TwoFactorEnabled, status.Email);
                    }
                }
            }
            catch { txtAdmin2FAStatus.Text = "Status: Error loading"; }
        }

        /// <summary>
        /// Switches the status text, colors and button label between the enabled and disabled
        /// states. The email hint is updated only when an email is supplied, so a null keeps the
        /// previous hint.
        /// </summary>
        private void UpdateAdmin2FAUI(bool enabled, string? email)
        {
            if (enabled)
            {
                txtAdmin2FAStatus.Text = "✅ Enabled (Active OTP Protection)";
                txtAdmin2FAStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                btnToggleAdmin2FA.Content = "Disable 2FA";
                btnToggleAdmin2FA.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
            else
            {
                txtAdmin2FAStatus.Text = "⚠️ Disabled (Password only)";
                txtAdmin2FAStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                btnToggleAdmin2FA.Content = "Enable 2FA";
                btnToggleAdmin2FA.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(59, 130, 246));
            }

            if (!string.IsNullOrEmpty(email)) txtAdmin2FAEmailHint.Text = "Registered OTP recipient: " + email;
        }

        private async void BtnToggleAdmin2FA_Click(object sender, RoutedEventArgs e)
        {
            btnToggleAdmin2FA.IsEnabled = false;
            txtAdmin2FAMsg.Visibility = Visibility.Collapsed;
            try
            {
                // The requested state is the opposite of the cached flag, so the toggle is only as
                // accurate as the last status read.
                bool newState = !_isAdminTwoFactorEnabled;
                string url = _apiUrl.TrimEnd('/') + "/api/auth/2fa/toggle";
                var content = new StringContent(JsonSerializer.Serialize(new Toggle2FARequest { Enable = newState }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);
                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var status = JsonSerializer.Deserialize<TwoFactorStatusResponse>(json, options);
                    if (status != null)
                    {
                        // The state returned by the server, not the requested newState, becomes
                        // the cached flag and drives the UI.
                        _isAdminTwoFactorEnabled = status.TwoFactorEnabled;
                        UpdateAdmin2FAUI(status.TwoFactorEnabled, status.Email);
                        txtAdmin2FAMsg.Text = status.TwoFactorEnabled ? "Two-Factor Authentication is now ENABLED." : "Two-Factor Authentication is now DISABLED.";
                        txtAdmin2FAMsg.Foreground = status.TwoFactorEnabled ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                        txtAdmin2FAMsg.Visibility = Visibility.Visible;
                    }
                }
                else { MessageBox.Show("Failed to update 2FA configuration.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
            catch (Exception ex) { MessageBox.Show("Error toggling 2FA: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { btnToggleAdmin2FA.IsEnabled = true; }
        }

        /// <summary>
        /// Validates locally in order: both fields present, new password at least 12 characters,
        /// confirmation matching. Then it posts the current and new passwords.
        /// </summary>
        private async void BtnAdminChangePass_Click(object sender, RoutedEventArgs e)
        {
            var current = txtAdminCurrentPass.Password;
            var next = txtAdminNewPass.Password;
            var confirm = txtAdminConfirmPass.Password;

            // The confirmation box is not checked for blankness here. The match check catches a
            // blank confirmation because the new password must be non-empty.
            if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(next))
            {
                MessageBox.Show("Please enter both current and new passwords.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (next.Length < 12)
            {
                MessageBox.Show("New password must be at least 12 characters long.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (next != confirm)
            {
                MessageBox.Show("New password and confirmation do not match.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnAdminChangePass.IsEnabled = false;
            btnAdminChangePass.Content = "Updating...";
            txtAdminPassMsg.Visibility = Visibility.Collapsed;

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/change-password";
                var content = new StringContent(JsonSerializer.Serialize(new { currentPassword = current, newPassword = next }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    txtAdminPassMsg.Text = "SuperAdmin password changed successfully!";
                    txtAdminPassMsg.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    txtAdminPassMsg.Visibility = Visibility.Visible;
                    // All three password boxes are cleared only on success. After a failure they
                    // keep their values so the user can correct them.
                    txtAdminCurrentPass.Password = "";
                    txtAdminNewPass.Password = "";
                    txtAdminConfirmPass.Password = "";
                    MessageBox.Show("SuperAdmin password changed successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    string msg = "Could not update password. Verify your current password.";
                    // The server's Message replaces the default text when the error body is JSON
                    // with a non-blank message. Other bodies keep the default.
                    try
                    {
                        string errJson = await response.Content.ReadAsStringAsync();
                        var errRes = JsonSerializer.Deserialize<AuthActionResponse>(errJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (errRes != null && !string.IsNullOrWhiteSpace(errRes.Message)) msg = errRes.Message;
                    }
                    catch { }
                    MessageBox.Show(msg, "Password Change Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error updating password: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnAdminChangePass.IsEnabled = true;
                btnAdminChangePass.Content = "Update Password";
            }
        }

        /// <summary>
        /// Sets a new password for the selected tenant's admin account directly through the API,
        /// identified by the company id and its AdminUsername.
        /// </summary>
        private async void BtnResetTenantPassword_Click(object sender, RoutedEventArgs e)
        {
            var company = cmbTenantSecurityCompany.SelectedItem as CompanyTenancyDto;
            if (company == null)
            {
                MessageBox.Show("Please select a tenant company from the dropdown.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password is trimmed before the length check, so leading and trailing spaces
            // neither count toward the 12 nor get sent.
            string pass = txtTenantNewPass.Password.Trim();
            if (string.IsNullOrWhiteSpace(pass) || pass.Length < 12)
            {
                MessageBox.Show("Please enter a temporary password of at least 12 characters.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnResetTenantPassword.IsEnabled = false;
            txtTenantSecurityResult.Visibility = Visibility.Collapsed;

            try
            {
                string url = $"{_apiUrl.TrimEnd('/')}/api/auth/tenants/{company.Id}/reset-admin-password";
                var content = new StringContent(JsonSerializer.Serialize(new { adminUsername = company.AdminUsername, newPassword = pass }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    txtTenantSecurityResult.Text = $"Password for the selected administrator at '{company.Name}' was reset and existing sessions were revoked.";
                    txtTenantSecurityResult.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    txtTenantSecurityResult.Visibility = Visibility.Visible;
                    // The password box is cleared only after a successful reset. On failure the
                    // value stays for a retry.
                    txtTenantNewPass.Clear();
                    MessageBox.Show("Password for the selected tenant administrator at '" + company.Name + "' was updated. The password is not displayed or logged.", "Tenant Password Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // A non-success status shows its code and suggests the email route handled by
                    // BtnSendTenantResetEmail_Click.
                    txtTenantSecurityResult.Text = $"Direct set returned status {response.StatusCode}. Try dispatching OTP email.";
                    txtTenantSecurityResult.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                    txtTenantSecurityResult.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to reset tenant password: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnResetTenantPassword.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts a password reset for the tenant's admin by calling the same forgot-password
        /// endpoint as the login screen, with the company's AdminUsername as the username.
        /// </summary>
        private async void BtnSendTenantResetEmail_Click(object sender, RoutedEventArgs e)
        {
            var company = cmbTenantSecurityCompany.SelectedItem as CompanyTenancyDto;
            if (company == null)
            {
                MessageBox.Show("Please select a tenant company.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btnSendTenantResetEmail.IsEnabled = false;
            txtTenantSecurityResult.Visibility = Visibility.Collapsed;

            try
            {
                string url = _apiUrl.TrimEnd('/') + "/api/auth/forgot-password";
                var content = new StringContent(JsonSerializer.Serialize(new { username = company.AdminUsername }), Encoding.UTF8, "application/json");
                var response = await Client.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    var result = JsonSerializer.Deserialize<ForgotPasswordResponseDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // The masked email from the server is shown when present. Otherwise the admin
                    // username is shown in its place.
                    txtTenantSecurityResult.Text = $"📧 Password reset OTP successfully emailed to {result?.EmailMasked ?? company.AdminUsername}.";
                    txtTenantSecurityResult.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                    txtTenantSecurityResult.Visibility = Visibility.Visible;
                    MessageBox.Show("Password reset OTP code successfully dispatched to tenant admin at " + (result?.EmailMasked ?? company.AdminUsername) + ".", "Reset Email Dispatched", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Could not dispatch reset email to tenant admin (" + company.AdminUsername + ").", "Dispatch Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error sending reset email: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnSendTenantResetEmail.IsEnabled = true;
            }
        }
    }
}
