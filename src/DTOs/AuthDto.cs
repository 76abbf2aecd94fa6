/*
 * Plain data shapes for authentication replies and requests: forgot-password results, two-factor
 * toggling and status, generic success/message replies and login results. Strings start empty
 * rather than null unless declared nullable.
 */
namespace CarePayrollFactoryAdmin
{
    public class ForgotPasswordResponseDto
    {
        public bool Success { get; set; }
        public string Username { get; set; } = "";
        public string EmailMasked { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public class Toggle2FARequest
    {
        public bool Enable { get; set; }
    }

    public class AuthActionResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    public class LoginResponseDto
    {
        /// <summary>
        /// Nullable, unlike TempSessionToken, so a login reply can carry no token at all.
        /// </summary>
        public string? Token { get; set; }
        public string Role { get; set; } = "";
        public string Username { get; set; } = "";
        public bool Requires2FA { get; set; }
        public string TempSessionToken { get; set; } = "";
        public string? EmailMasked { get; set; }
    }

    public class TwoFactorStatusResponse
    {
        public bool TwoFactorEnabled { get; set; }
        public string? Email { get; set; }
    }
}
