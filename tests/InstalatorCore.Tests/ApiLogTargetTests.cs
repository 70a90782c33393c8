/*
 * Checks that ApiLogTarget buffers ordinary log events and sends them only when an error carries
 * the sendToApi property. It first fetches a bearer token from a local server and then posts the
 * buffer, merged with the error, to the logs address. A second such error sends only what was
 * logged after the first send, and it sends without a new token request.
 */
using InstalatorCore.Commons;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using Xunit;

namespace InstalatorCore.Tests
{
    public class ApiLogTargetTests
    {
        [Fact]
        public void ErrorForTheApi_SendsTheMergedBufferWithTheBearerToken()
        {
            // The local server answers /token with a bearer token response and every other path
            // with an empty body.
            using (var server = new LocalServer(request => request.Url == "/token" ? @"{""access_token"":""t0k3n"",""token_type"":""bearer""}" : ""))
            {
                var target = new ApiLogTarget { Host = server.Url + "logs", TokenSource = () => LogApi.GetAuthorizationToken(server.Url + "token") };
                target.Parameters.Add(new MethodCallParameter("guid", Guid.NewGuid().ToString()));
                target.Parameters.Add(new MethodCallParameter("processorCount", "2"));
                target.Parameters.Add(new MethodCallParameter("message", "${message}"));
                var configuration = new LoggingConfiguration();
                configuration.AddRuleForAllLevels(target);
                var logger = new LogFactory(configuration).GetLogger("Instalator");

                logger.Info("Pobieranie katalogu");
                // An Info event alone sends nothing; it is only buffered.
                Assert.Empty(server.Requests);
                var error = new LogEventInfo(LogLevel.Error, "Instalator", "Instalacja nie powiodła się");
                // This property is what makes the target send; an error level alone is not tested.
                error.Properties["sendToApi"] = true;
                logger.Log(error);

                // Two requests: the token fetch first, then the log post.
                Assert.Equal(2, server.Requests.Count);
                Assert.Contains("grant_type=client_credentials", server.Requests[0].Body);
                Assert.Equal("POST", server.Requests[1].Method);
                Assert.Equal("/logs", server.Requests[1].Url);
                // The token type bearer turns into an Authorization header made of Bearer and the
                // access token.
                Assert.Equal("Bearer t0k3n", server.Requests[1].Authorization);
                // The earlier Info message rides along with the error in the same post.
                Assert.Contains("Pobieranie katalogu", server.Requests[1].Body);
                Assert.Contains("Instalacja nie powiodła się", server.Requests[1].Body);
                logger.Log(error);
                // Only one more request, the post, so the token is reused rather than fetched
                // again.
                Assert.Equal(3, server.Requests.Count);
                // The buffer was emptied by the first send, so the old Info message does not
                // appear again.
                Assert.DoesNotContain("Pobieranie katalogu", server.Requests[2].Body);
            }
        }
    }
}
