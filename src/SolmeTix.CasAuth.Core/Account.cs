/*
 * Holds the ticket that a successful authentication carries; the ticket may be null.
 */
namespace SolmeTix.CasAuth.Core
{
    public class Account
    {
        public string? Ticket { get; }

        public Account(string? ticket = null)
        {
            Ticket = ticket;
        }
    }
}
