/*
 * Checks a licence by sending a GET to a remote licence endpoint, using the given number as the
 * basic-auth user name. The call blocks until a response arrives or the wait expires, returns
 * normally only on a completed HTTP 200 response, and throws otherwise.
 */
using RestSharp;
using RestSharp.Authenticators;

using System;
using System.Net;

namespace Norbemex.Smv
{
    public class Lizenz
    {
        /// <summary>
        /// In milliseconds, so the caller is blocked for at most 30 seconds.
        /// </summary>
        private const int WAIT = 30000;

        public static void PruefeLizenz(string hochschulnummer)
        {
            var request = new RestRequest("Lizenz/SMV", Method.Get);
            var openApiUrl = "https://license-center.example/center/api";
            var options = new RestClientOptions(openApiUrl) { Authenticator = new HttpBasicAuthenticator(hochschulnummer, "<BASIC_AUTH_PASSWORD>") };

            var client = new RestClient(options);

            var task = client.ExecuteAsync(request);
            // Wait blocks the calling thread and returns false once the timeout elapses.
            if (task.Wait(WAIT))
            {
                var result = task.Result;

                // Both checks are needed, because a completed request with a non-200 status, such
                // as 401, still counts as unlicensed.
                if (result.ResponseStatus == ResponseStatus.Completed && result.StatusCode == HttpStatusCode.OK)
                {
                    return;
                }
                throw new Exception($"Die Hochschulnummer '{hochschulnummer}' ist nicht lizenziert. (Code={result.StatusCode}, Response={result.ResponseStatus})");
            }
            // Reached only when the wait timed out.
            throw new Exception($"Die Hochschulnummer '{hochschulnummer}' ist nicht lizenziert. (Timeout)");
        }
    }
}
