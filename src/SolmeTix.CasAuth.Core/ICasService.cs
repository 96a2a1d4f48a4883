/*
 * Declares an asynchronous authentication from CAS and service URL strings, with an optional
 * redirect handler, yielding an AuthResult.
 */
using System.Threading.Tasks;

namespace SolmeTix.CasAuth.Core
{
    public interface ICasService
    {
        Task<AuthResult> MakeAuth(string casUrl, string serviceUrl, IWebRedirectHandler? handler = null);
    }
}
