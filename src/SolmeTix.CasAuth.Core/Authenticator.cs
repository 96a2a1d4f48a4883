/*
 * Drives a CAS login shown in a web page: the host reports when each page starts and finishes
 * loading, and the redirect handler (this object unless one is injected) decides when a ticket has
 * arrived. Success, cancellation and error share one path that marks the login finished, awaits
 * the optional page-closing callback, then delivers the AuthResult through the subclass's
 * UI-thread dispatch. Only the first completion counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SolmeTix.CasAuth.Core
{
    public abstract class Authenticator : IAuthetificator, IWebRedirectHandler
    {
        public readonly Uri CasUrl;
        public readonly Uri ServiceUrl;

        private readonly IWebRedirectHandler _redirectHandler;
        private readonly Action<AuthResult> _resultHandler;

        public Func<Task>? CloseAuthenticationPage;

        protected Authenticator(Uri casUrl, Uri serviceUrl, Action<AuthResult> resultHandler,
            IWebRedirectHandler? handler = null)
        {
            CasUrl = casUrl;
            ServiceUrl = serviceUrl;
            // Falling back to this makes the explicit OnRedirect and the null-returning
            // BuildInitialUri below the defaults.
            _redirectHandler = handler ?? this;
            _resultHandler = resultHandler;
        }

        public bool HasFinished { get; private set; }
        
        public string? Host { get; set; }
        
        public string? Scheme { get; set; }

        protected abstract void BeginInvokeOnUIThread(Action action);

        public void OnPageLoading(Uri uri)
        {
            _redirectHandler.OnRedirect(this, uri, null, false);
        }

        public void OnPageLoaded(Uri uri, string content)
        {
            _redirectHandler.OnRedirect(this, uri, content, true);
        }

        void IWebRedirectHandler.OnRedirect(IAuthetificator authetificator, Uri uri, string? content, bool loaded)
        {
            // Pages on any host other than the service's, compared case-insensitively, are
            // ignored.
            if (StringComparer.OrdinalIgnoreCase.Compare(uri.Host, ServiceUrl.Host) != 0) return;

            var parameters = System.Web.HttpUtility.ParseQueryString(uri.Query);
            if (!parameters.HasKeys() || !parameters.AllKeys.Contains("ticket")) return;

            var ticket = parameters["ticket"];

            if (string.IsNullOrWhiteSpace(ticket)) return;

            // This runs for both loading and loaded of the same page; HasFinished makes the second
            // call a no-op here.
            authetificator.CompletAsSucceeded(new Account(ticket));
        }

        public void CompletAsSucceeded(Account account)
        {
            if (HasFinished) return;

            HandleResult(new AuthResult
            {
                IsAuthenticated = true,
                Account = account
            });
        }

        public void CompleteAsCancelled()
        {
            if (HasFinished) return;

            HandleResult(new AuthResult
            {
                IsCancelled = true
            });
        }

        public void CompleteAsError(string message)
        {
            if (HasFinished) return;

            HandleResult(new AuthResult
            {
                ErrorMessage = message,
                IsFault = true
            });
        }

        /// <summary>
        /// Without a custom URI, appends the escaped service URL as the service parameter, using ?
        /// when CasUrl has no query and &amp; otherwise.
        /// </summary>
        public virtual Task<Uri> GetInitialUrlAsync() =>
            Task.FromResult(_redirectHandler.BuildInitialUri(CasUrl, ServiceUrl)
                            ?? new Uri(CasUrl.OriginalString + (CasUrl.Query == "" ? "?" : "&") + "service="
                                       + Uri.EscapeDataString(ServiceUrl.OriginalString)));

        public void OnError(Exception exception)
        {
            CompleteAsError(exception.GetBaseException().Message);
        }

        private void HandleResult(AuthResult authResult)
        {
            // Set first so completions arriving while the page closes are ignored; the result
            // handler runs only after closing ends, even if closing faulted.
            HasFinished = true;

            (CloseAuthenticationPage?.Invoke() ?? Task.CompletedTask)
                .ContinueWith(_ => BeginInvokeOnUIThread(() => _resultHandler.Invoke(authResult)));
        }

        public Uri? BuildInitialUri(Uri casUrl, Uri serviceUrl)
        {
            return null;
        }
    }
}
