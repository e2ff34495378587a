/*
 * Builds an HttpClient with gzip/deflate decompression, the caller's timeout and optional
 * User-Agent, and an X-Client header on every request. When the ALSANOR_TLS_SHA256 environment
 * variable is set, a server is accepted only if the SHA-256 of its certificate matches that value.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BriveRio
{
    /// <summary>
    /// Construction d'un HttpClient durci.
    /// - Dézip automatique (gzip/deflate)
    /// - (optionnel) Certificate pinning via env ALSANOR_TLS_SHA256
    /// - (optionnel) User-Agent fourni par l'appelant
    /// - En-tête X-Client: Alsanor.Sandbox (utile pour le proxy)
    /// </summary>
    internal static class AlsanorNet
    {
        public static HttpClient BuildHttpClient(TimeSpan timeout, string userAgent = null)
        {
            // Read at each build, so changing the variable affects only clients built afterwards.
            var pinHex = Environment.GetEnvironmentVariable("ALSANOR_TLS_SHA256");
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            if (!string.IsNullOrWhiteSpace(pinHex))
            {
                // Normalized to uppercase hex without hyphens, so the pin may be given in either
                // case and with BitConverter-style separators.
                var pinUpper = pinHex.Trim().Replace("-", "").ToUpperInvariant();
                // This callback replaces default validation: chain and policy errors are ignored,
                // and only the hash comparison decides.
                handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage msg, X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) =>
                {
                    try
                    {
                        using (var sha = SHA256.Create())
                        {
                            var hash = sha.ComputeHash(cert.RawData);
                            var got = BitConverter.ToString(hash).Replace("-", "");
                            return string.Equals(got, pinUpper, StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch { return false; }
                };
            }

            var http = new HttpClient(handler) { Timeout = timeout };
            if (!string.IsNullOrWhiteSpace(userAgent))
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);

            // Marqueur pour le proxy (facultatif mais utile)
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client", "Alsanor.Sandbox");
            return http;
        }
    }
}
