/*
 * Starts one in-process server per test class with a fixed token, client credentials, service
 * account address, one template and the languages "en" and "fi", and disposes of it when the class
 * is done.
 */
using System;
using Zalnomex.API.Client;
using Zalnomex.Stub;

namespace Zalnomex.Tests
{
    /// <summary>Starts the Zalnomex stand-in in-process on free ports, one per test class.</summary>
    public class ServerFixture : IDisposable
    {
        public const string Token = "integration-token";
        public readonly ZalnomexServer Server;

        public ServerFixture()
        {
            // ClientId and ClientSecret match what ClientTests' application sign-in sends.
            var options = new ServerOptions { Token = Token, ClientId = "vault-app", ClientSecret = "secret", ServiceAccountEmail = "service@example.com" };
            options.Templates.Add("Template");
            options.Languages["en"] = "English";
            options.Languages["fi"] = "Suomi";
            Server = new ZalnomexServer(options).Start();
        }

        /// <summary>
        /// Each call returns a new client that uses the fixed token.
        /// </summary>
        public ZalnomexClient Client() => new ZalnomexClient(Server.BaseUrl, Token, getBaseUrl: true);

        public void Dispose() => Server.Dispose();
    }
}
