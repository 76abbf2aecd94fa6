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
}
