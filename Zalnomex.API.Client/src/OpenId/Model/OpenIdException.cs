/*
 * Exception whose Message and ResponseContent both hold an error response body.
 */
using System;

namespace Zalnomex.API.Client.OpenId.Model
{
	public class OpenIdException : Exception
	{
		public OpenIdException(string responseContent) : base(responseContent)
		{
			ResponseContent = responseContent;
		}

		public string ResponseContent { get; set; }
	}
}
