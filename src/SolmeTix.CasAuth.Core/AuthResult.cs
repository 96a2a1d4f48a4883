/*
 * Outcome of an authentication: authenticated with an account, cancelled, or faulted with a
 * message; only this assembly sets it.
 */
namespace SolmeTix.CasAuth.Core
{
    public class AuthResult
    {
        public bool IsAuthenticated { get; internal set; }
        public bool IsCancelled { get; internal set; }
        public bool IsFault { get; internal set; }
        public Account? Account { get; internal set; }
        public string? ErrorMessage { get; internal set; }
    }
}
