// An app's part of the login: the console stands in for the login web view.
using System;
using System.Threading.Tasks;
using SolmeTix.CasAuth.Core;

namespace SolmeTix.CasAuth.Example
{
    /// <summary>
    /// Runs the core login flow on the console, where no UI thread exists.
    /// </summary>
    public class ConsoleAuthenticator : Authenticator
    {
        public ConsoleAuthenticator(Uri casUrl, Uri serviceUrl, Action<AuthResult> resultHandler,
            IWebRedirectHandler? handler)
            : base(casUrl, serviceUrl, resultHandler, handler)
        {
        }

        /// <summary>
        /// Runs the action right away on the calling thread.
        /// </summary>
        protected override void BeginInvokeOnUIThread(Action action) => action();
    }

    public class ConsoleCasService : ICasService
    {
        public async Task<AuthResult> MakeAuth(string casUrl, string serviceUrl, IWebRedirectHandler? handler = null)
        {
            // The authenticator's result handler completes this task, and the method awaits it
            // after the loop ends.
            var result = new TaskCompletionSource<AuthResult>();
            var authenticator = new ConsoleAuthenticator(new Uri(casUrl), new Uri(serviceUrl), result.SetResult, handler);
            // Returns an already finished task so closing the page does not hold back the result.
            authenticator.CloseAuthenticationPage = () =>
            {
                Console.WriteLine("Login page closed");
                return Task.CompletedTask;
            };

            Console.WriteLine("Open " + await authenticator.GetInitialUrlAsync());
            // Reads one address per line until the authenticator finishes; an empty line or end of
            // input cancels, and continue goes back to the check.
            while (!authenticator.HasFinished)
            {
                var line = Console.ReadLine();
                if (string.IsNullOrEmpty(line))
                {
                    authenticator.CompleteAsCancelled();
                    continue;
                }

                try
                {
                    // A line that is not an absolute URI throws from the Uri constructor and is
                    // reported as an error.
                    authenticator.OnPageLoading(new Uri(line));
                }
                catch (UriFormatException exception)
                {
                    authenticator.OnError(exception);
                }
            }

            return await result.Task;
        }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // The first argument is the CAS URL and the second the service URL, with no redirect
            // handler.
            var result = await new ConsoleCasService().MakeAuth(args[0], args[1]);
            Console.WriteLine(result.IsAuthenticated ? "Ticket: " + result.Account?.Ticket
                : result.IsCancelled ? "Cancelled" : "Error: " + result.ErrorMessage);
        }
    }
}
