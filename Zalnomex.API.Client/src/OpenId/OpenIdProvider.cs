/*
 * Obtains access tokens through the OAuth 2.0 client credentials grant and validates incoming
 * tokens. Each call builds a new OpenIdClient and so fetches the provider metadata again. A
 * failure while creating the client is logged by the Execute wrapper in CreateOpenIdClient and,
 * inside GetApplicationAccountToken, logged again by the outer wrapper before propagating.
 */
using Zalnomex.API.Client.OpenId.Helpers;
using Zalnomex.API.Client.OpenId.Model;
using MFiles.VAF.Configuration.Logging;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;

namespace Zalnomex.API.Client.OpenId
{
	public class OpenIdProvider : ProviderBase
	{
		public OpenIdProvider(ILogger logger) : base(logger)
		{
		}

		private OpenIdClient CreateOpenIdClient(IdentityProvideSettings identityProviderConfiguration)
		{
			return Execute(() => new OpenIdClient(identityProviderConfiguration));
		}

		public string GetApplicationAccountToken(IdentityProvideSettings identityProviderConfiguration)
		{
			return Execute(() =>
			{
				var client = CreateOpenIdClient(identityProviderConfiguration);

				var postParams = new Dictionary<string, string>
				{
					{ "address", client.Configuration.OpenIdConnectionConfiguration.TokenEndpoint },
					{ "grant_type", "client_credentials" },
					{ "client_id", client.Configuration.ClientId },
					{ "client_secret", client.Configuration.ClientSecret},
					{ "scope", client.Configuration.Scope }
				};

				using var httpClient = new HttpClient();
				using var encodedContent = new FormUrlEncodedContent(postParams);
				// The post blocks on .Result. A non-success status throws OpenIdException carrying
				// the response body, which is null when the response has no content.
				using var response = httpClient.PostAsync(client.Configuration.OpenIdConnectionConfiguration.TokenEndpoint, encodedContent).Result;
				var responseContent = response.Content?.ReadAsStringAsync()?.Result;
				if (!response.IsSuccessStatusCode)
				{
					throw new OpenIdException(responseContent);
				}
				// A success body that lacks "access_token" yields null rather than an exception,
				// while a body that is not JSON makes JObject.Parse throw.
				return (string)JObject.Parse(responseContent)["access_token"];
			});
		}

		public void ValidateToken(IdentityProvideSettings identityProviderConfiguration, string token)
		{
			// This method is not wrapped in Execute, so failures from ValidateJwt propagate
			// without being logged here; a valid token simply returns.
			var client = CreateOpenIdClient(identityProviderConfiguration);
			client.ValidateJwt(token);
		}
	}
}
