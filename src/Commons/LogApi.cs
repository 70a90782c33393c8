/*
 * Fetches an access token for the log API with a client-credentials POST and caches it in static
 * state shared by every caller. GetAuthorizationToken goes to the network only when no token is
 * cached or the URL differs from the one used last; otherwise it returns the cached token. The
 * credentials it sends depend on ProgramMode.Mode. A failed fetch only logs at Debug and returns
 * whatever Token already holds, which may be null.
 */
using InstalatorCore.Configuration;
using NLog;
using RestSharp;
using System.Net;

namespace InstalatorCore.Commons
{
    public class LogApi
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Target type for RestSharp's JSON deserialisation of the token response. Only
        /// Access_Token is read.
        /// </summary>
        private class JsonWebToken
        {
            public string Access_Token { get; set; }
            public string Token_Type { get; set; }
            public string Expires_In { get; set; }
            public string Scope { get; set; }
        }

        /// <summary>
        /// Assigned only on a successful response. Failures never clear it.
        /// </summary>
        public static string Token { get; private set; }

        public static string LastUrl { get; set; }

        public static string GetAuthorizationToken(string url)
        {
            // The cached token is reused for as long as the URL matches, whatever Expires_In says.
            if (string.IsNullOrEmpty(Token) || url != LastUrl)
            {
                var client = new RestClient(url);
                var request = new RestRequest("", Method.POST);
                // Test mode and any other mode send different client credential pairs.
                if (ProgramMode.Mode == Mode.Test)
                {
                    request.AddParameter("client_secret", "<test-client-secret>");
                    request.AddParameter("client_id", "<test-client-id>");
                }
                else
                {
                    request.AddParameter("client_secret", "<prod-client-secret>");
                    request.AddParameter("client_id", "<prod-client-id>");
                }

                // On a POST with no explicit body, RestSharp sends these parameters form-encoded
                // in the request body.
                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("scope", "install");
                // Timeout in milliseconds, so the call gives up after 4 seconds.
                request.Timeout = 4000;

                var response = client.Execute<JsonWebToken>(request);

                // A 200 whose body does not deserialise leaves Data null and is treated like a
                // failure.
                if (response.StatusCode == HttpStatusCode.OK && response.Data != null)
                    Token = response.Data.Access_Token;
                else
                {
                    _logger.Debug($"Nie udało się pobrać tokenu do serwisu logowania błędów - {response.StatusCode}");
                }
            }
            // Updated even when the fetch failed. Later calls with the same url retry only while
            // Token is still empty.
            LastUrl = url;
            return Token;
        }
    }
}
