/*
 * Wraps a finished HTTP response: the base class keeps the body as bytes plus the status and
 * headers, and the generic subclass also keeps the text so Data can parse it as JSON. Success is
 * judged from the status code alone.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace Zalnomex.API.Client
{
    public class WebResponseDTO
    {
        private readonly HttpWebResponse webResponse;

        public byte[] BinaryData { get; }
        
        public ErrorResultDTO Error
        {
            get
            {
                var content = Encoding.UTF8.GetString(BinaryData);

                try
                {
                    // JSON without an "error" member yields null here; only text that is not valid
                    // JSON, such as an HTML page, reaches the catch.
                    return JsonConvert.DeserializeObject<ApiErrorResultDTO>(content)?.Error;
                }
                catch
                {
                    return new ErrorResultDTO { Type = "Server Error", Name = "IIS Exception", Message = "Trying to access Zalnomex failed: " + content };
                }

            }
        }

        public HttpStatusCode StatusCode => webResponse.StatusCode;

        public WebHeaderCollection Headers => webResponse.Headers;

        /// <summary>
        /// Only 200, 201, 202, 206 and 302 count as success; 204 and every other code read as
        /// errors.
        /// </summary>
        public bool IsSuccess => (StatusCode == HttpStatusCode.OK) || (StatusCode == HttpStatusCode.Accepted) || (StatusCode == HttpStatusCode.Created) || (StatusCode == HttpStatusCode.Found) || (StatusCode == HttpStatusCode.PartialContent);

        public bool IsError => !IsSuccess;

        public WebResponseDTO(byte[] responseContent, HttpWebResponse webResponse)
        {
            BinaryData = responseContent;
            this.webResponse = webResponse;
        }
    }

    public class WebResponseDTO<T> : WebResponseDTO
    {
        readonly string responseContent;

        public T Data
        {
            get
            {
                try
                {
                    // The text is parsed again on every read, so read Data once; a parse failure
                    // is rethrown with the raw text in its message.
                    return JsonConvert.DeserializeObject<T>(responseContent);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to parse " + responseContent, ex);
                }
            }
        }

        public WebResponseDTO(string responseContent, HttpWebResponse webResponse) : base(Encoding.UTF8.GetBytes(responseContent), webResponse)
        {
            this.responseContent = responseContent;
        }
    }
}
