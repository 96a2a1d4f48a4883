/*
 * Ways to end an authentication: success with an account, cancellation, or error.
 */
namespace SolmeTix.CasAuth.Core
{
    public interface IAuthetificator
    {
        void CompletAsSucceeded(Account account);
        void CompleteAsCancelled();
        void CompleteAsError(string message);
    }
}
