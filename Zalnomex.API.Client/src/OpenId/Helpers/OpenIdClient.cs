/*
 * Downloads an OpenID Connect provider's discovery metadata at construction and uses it to
 * validate JSON Web Tokens. The constructor blocks on that download and stores the client
 * credentials and a derived scope in Configuration, which OpenIdProvider reads to request tokens.
 * ValidateJwt then checks a token against the issuer and signing keys held by the same
 * ConfigurationManager. Any failure during construction surfaces as a single invalid-issuer error,
 * and known validation failures are mapped to resource messages.
 */
using System;
using System.Text;
using Zalnomex.API.Client.Properties;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Zalnomex.API.Client.OpenId.Helpers
{
	public class OpenIdClient
	{
		public OpenIdConfiguration Configuration;
		private readonly ConfigurationManager<OpenIdConnectConfiguration> ConfigurationManager;
		private readonly JsonWebTokenHandler JsonWebTokenHandler;

		private const string WellKnownString = "/.well-known/openid-configuration";

		public OpenIdClient(IdentityProvideSettings identityProviderConfiguration)
		{
			JsonWebTokenHandler = new JsonWebTokenHandler();

			// A blank metadata address fails early with the same invalid-issuer message that
			// download failures produce.
			if (string.IsNullOrWhiteSpace(identityProviderConfiguration.IdentityProviderMetadata))
			{
				throw new Exception(Resources.ErrorText_OpenIdInvalidIssuer);
			}

			// The discovery suffix is appended only when it is missing: a base address gains
			// "/.well-known/openid-configuration", and an address already ending in it is used
			// unchanged.
			try
			{
				// Download Metadata
				var url = identityProviderConfiguration.IdentityProviderMetadata +
						  (!identityProviderConfiguration.IdentityProviderMetadata.EndsWith(WellKnownString) ?
							  WellKnownString : "");
				// The manager downloads and caches the metadata, and the next statement blocks on
				// its first fetch, so constructing this class makes a network call on the calling
				// thread.
				ConfigurationManager = new ConfigurationManager<OpenIdConnectConfiguration>(url,
					new OpenIdConnectConfigurationRetriever(),
					new HttpDocumentRetriever());

				// Get Open Id Signing Keys
				var config = ConfigurationManager.GetConfigurationAsync().GetAwaiter().GetResult();

				Configuration = new OpenIdConfiguration
				{
					OpenIdConnectionConfiguration = config,
					ClientId = identityProviderConfiguration.ClientId,
					ClientSecret = identityProviderConfiguration.ClientSecret,
					ApplicationIdUri = identityProviderConfiguration.ApplicationIdUri,
				};

				// With ApplicationIdUri set to V, the scope becomes V + "/.default"; otherwise the
				// fixed OpenID scopes are requested.
				Configuration.Scope = !string.IsNullOrWhiteSpace(Configuration.ApplicationIdUri) ? Configuration.ApplicationIdUri + "/.default" : "openid+profile+email";
			}
			catch
			{
				// The catch discards the original exception, so network, parsing and configuration
				// failures all read as the invalid-issuer message.
				throw new Exception(Resources.ErrorText_OpenIdInvalidIssuer);
			}
		}

		public void ValidateJwt(string jwt)
		{
			if (string.IsNullOrWhiteSpace(jwt))
			{
				throw new Exception("The token is invalid.");
			}

			var validationParameters = new TokenValidationParameters
			{
				ValidateIssuer = true, // Validate token issuer
				ValidateAudience = true, // Validate client id in audience field
				ValidAudience = !string.IsNullOrWhiteSpace(Configuration.ApplicationIdUri) ? Configuration.ApplicationIdUri.Replace("api://", "") : Configuration.ClientId,
				RequireAudience = true,
				RequireExpirationTime = true,
				ValidateIssuerSigningKey = true,
				ValidateLifetime = true,
				ConfigurationManager = ConfigurationManager,
			};

			// ReadJsonWebToken throws on a malformed token before any validation, so such tokens
			// bypass the resource-message mapping below.
			var jwtSecurityToken = JsonWebTokenHandler.ReadJsonWebToken(jwt);

			// If a JWT is signed with HSXXX, what we want to do is to check your signature with
			// the default configuration that we have for validate.
			if (jwtSecurityToken.Alg.StartsWith("HS"))
			{
				// Set Signing key to this type
				validationParameters.IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration.ClientSecret));
			}

			// Validate Token
			var result = JsonWebTokenHandler.ValidateTokenAsync(jwt, validationParameters).GetAwaiter().GetResult();
			// ValidateTokenAsync reports failure in its result rather than by throwing, which is
			// why the result's exception is inspected below.
			if (result.IsValid)
			{
				return;
			}

			if (!result.IsValid)
			{
				var exception = result.Exception;

				var textResource = Resources.ErrorText_OpenIdGenericError;
				if (exception is SecurityTokenSignatureKeyNotFoundException)
				{
					textResource = Resources.ErrorText_OpenIdJWKSKeyNotFound;
				}
				else if (exception is SecurityTokenInvalidSignatureException)
				{
					textResource = Resources.ErrorText_OpenIdInvalidJWTSignature;
				}
				else if (exception is SecurityTokenExpiredException)
				{
					textResource = Resources.ErrorText_OpenIdExpiredToken;
				}
				else if (exception is SecurityTokenInvalidAudienceException)
				{
					textResource = Resources.ErrorText_OpenIdInvalidAudience;
				}
				else if (exception is SecurityTokenInvalidIssuerException)
				{
					textResource = Resources.ErrorText_OpenIdInvalidIssuer;
				}

				// A recognized exception type, or a failure with no exception, throws a new
				// Exception carrying the mapped text; any other exception is rethrown as is, with
				// its own message.
				if (exception == null || textResource != Resources.ErrorText_OpenIdGenericError)
				{
					throw new Exception(textResource);
				}

				throw exception;
			}
		}
	}

	public class OpenIdConfiguration
	{
		public OpenIdConnectConfiguration OpenIdConnectionConfiguration { get; set; }
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public string ApplicationIdUri { get; set; }
		public string Scope { get; set; }
	}
}
