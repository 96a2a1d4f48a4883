/*
 * Lets callers inspect each page the browser reaches and optionally supply the first URL;
 * returning null selects the default.
 */
using System;

namespace SolmeTix.CasAuth.Core
{
    public interface IWebRedirectHandler
    {
        void OnRedirect(IAuthetificator authentificator, Uri pageUri, string? content, bool pageLoaded);
        Uri? BuildInitialUri(Uri casUrl, Uri serviceUrl);
    }
}
