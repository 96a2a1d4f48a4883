/*
 * Exercises the core Authenticator through a subclass that runs UI work inline and receives its
 * result in a TaskCompletionSource, plus a handler that records every redirect it sees. The tests
 * cover how the initial URL is built, which pages count as a ticket, completion by a handler,
 * cancellation, errors, and how completions behave while the login page is still closing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace SolmeTix.CasAuth.Core.Tests
{
    public class AuthenticatorTests
    {
        private class TestAuthenticator : Authenticator
        {
            /// <summary>
            /// Filled through SetResult, which the base class gets as its result handler.
            /// </summary>
            public readonly TaskCompletionSource<AuthResult> Result;

            public TestAuthenticator(IWebRedirectHandler? handler = null)
                : this(new TaskCompletionSource<AuthResult>(), handler)
            {
            }

            /// <summary>
            /// The TaskCompletionSource must exist before the base constructor runs, so the public
            /// constructor builds it and chains here to pass one instance to both base and field.
            /// </summary>
            private TestAuthenticator(TaskCompletionSource<AuthResult> result, IWebRedirectHandler? handler)
                : base(new Uri("https://cas.example.org/login?b=2"), new Uri("https://app.example.org/?a=1"), result.SetResult, handler)
            {
                Result = result;
            }

            protected override void BeginInvokeOnUIThread(Action action) => action();

            /// <summary>
            /// The five-second timeout makes a result that never arrives fail the test instead of
            /// hanging it.
            /// </summary>
            public Task<AuthResult> Wait() => Result.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }

        private class Handler : IWebRedirectHandler
        {
            public readonly List<string> Pages = new List<string>();

            /// <summary>
            /// Each call is logged as "uri content loaded", so a null content leaves two spaces;
            /// only a loaded page completes, with its content as the ticket.
            /// </summary>
            public void OnRedirect(IAuthetificator authentificator, Uri pageUri, string? content, bool pageLoaded)
            {
                Pages.Add($"{pageUri} {content} {pageLoaded}");
                if (pageLoaded) authentificator.CompletAsSucceeded(new Account(content));
            }

            public Uri? BuildInitialUri(Uri casUrl, Uri serviceUrl) => new Uri(casUrl, "?app=" + serviceUrl.Host);
        }

        [Fact]
        public async Task InitialUrlIsCasWithServiceOrTheHandlersAddress()
        {
            // With no handler the service URL is percent-encoded and joined with "&" because the
            // CAS URL already has a query.
            Assert.Equal("https://cas.example.org/login?b=2&service=https%3A%2F%2Fapp.example.org%2F%3Fa%3D1",
                (await new TestAuthenticator().GetInitialUrlAsync()).OriginalString);
            Assert.Equal(new Uri("https://cas.example.org/login?app=app.example.org"),
                await new TestAuthenticator(new Handler()).GetInitialUrlAsync());
        }

        [Fact]
        public async Task TicketOnTheServiceHostSucceedsAndOtherPagesArePassedOver()
        {
            var auth = new TestAuthenticator();
            // Passed over are a ticket on the CAS host, a loaded service page without a ticket and
            // an empty ticket value.
            auth.OnPageLoading(new Uri("https://cas.example.org/?ticket=ST-0"));
            auth.OnPageLoaded(new Uri("https://app.example.org/?lang=en"), "");
            auth.OnPageLoading(new Uri("https://app.example.org/?ticket="));
            Assert.False(auth.HasFinished);

            // The host matches despite its different case and path, and the ticket is taken from
            // the query.
            auth.OnPageLoading(new Uri("https://APP.example.org/home?ticket=ST-1"));

            var result = await auth.Wait();
            Assert.True(result.IsAuthenticated);
            Assert.Equal("ST-1", result.Account?.Ticket);
        }

        [Fact]
        public async Task HandlerReadsEveryPageAndCompletesTheAuthenticator()
        {
            var handler = new Handler();
            var auth = new TestAuthenticator(handler);
            var page = new Uri("https://app.example.org/?ticket=ST-1");

            // With a handler the authenticator does not complete on the ticket URL itself, and it
            // leaves the handler to decide.
            auth.OnPageLoading(page);
            Assert.False(auth.HasFinished);
            auth.OnPageLoaded(page, "ST-2");

            // The ticket comes from the handler's page content, "ST-2", not the "ST-1" in the URL.
            Assert.Equal("ST-2", (await auth.Wait()).Account?.Ticket);
            Assert.Equal(new[] { $"{page}  False", $"{page} ST-2 True" }, handler.Pages);
        }

        [Fact]
        public async Task CancelGivesIsCancelled()
        {
            var auth = new TestAuthenticator();
            auth.CompleteAsCancelled();
            Assert.True((await auth.Wait()).IsCancelled);
        }

        [Fact]
        public async Task ErrorsGiveIsFaultWithTheMessage()
        {
            var auth = new TestAuthenticator();
            // Here the message reported is the inner exception's, not the outer one's.
            auth.OnError(new Exception("outer", new InvalidOperationException("inner")));
            var result = await auth.Wait();
            Assert.True(result.IsFault);
            Assert.Equal("inner", result.ErrorMessage);

            auth = new TestAuthenticator();
            auth.CompleteAsError("denied");
            Assert.Equal("denied", (await auth.Wait()).ErrorMessage);
        }

        [Fact]
        public async Task OnlyTheFirstCompletionIsHandedOnOnceThePageIsClosed()
        {
            var auth = new TestAuthenticator();
            var closing = new TaskCompletionSource<bool>();
            var closes = 0;
            // Counts calls and returns a task the test controls, so the close can be held open.
            auth.CloseAuthenticationPage = () =>
            {
                closes++;
                return closing.Task;
            };

            auth.CompleteAsCancelled();
            auth.CompletAsSucceeded(new Account("ST-3"));
            auth.CompleteAsError("late");
            await Task.Delay(100);
            // Nothing reaches the result handler while the close is still pending.
            Assert.False(auth.Result.Task.IsCompleted);
            closing.SetResult(true);

            // After the close finishes only the first completion, the cancel, is delivered, and
            // the page is closed once.
            Assert.True((await auth.Wait()).IsCancelled);
            Assert.Equal(1, closes);
        }
    }
}
