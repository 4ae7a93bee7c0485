/*
 * Builds and sends one HTTP call with a fluent chain: OnModule and OnRoute set the relative path,
 * the WithBody and header methods store a body and extra headers on the instance, and a verb
 * method such as Get or Post finishes it. Each verb goes through CraftHttpWebRequest, which
 * resolves the URL, adds the bearer and federated headers, copies the stored headers and writes
 * the body. The response is then read as text for typed calls or as bytes for untyped calls. Error
 * statuses still come back as a response object; only a call with no response at all throws.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Zalnomex.API.Client
{
    internal class ApiRequest
    {
        private readonly string apiUrl;
        private string module;
        private string endpoint;
        /// <summary>
        /// module and endpoint are joined into one relative path; when both bodies are set,
        /// jsonBody takes precedence over rawBody.
        /// </summary>
        private string jsonBody;
        private byte[] rawBody;
        private readonly string token;
        /// <summary>
        /// Holds the headers added by the With... methods until ProcessHeaders copies them onto the
        /// real request; restricted ones are stored as text and parsed back there.
        /// </summary>
        private readonly WebHeaderCollection headers;
        private readonly FederatedAuthConfiguration federatedAuthConfig;


        private const string AuthTypeHttpHeaderName = "X-ZalnomexAuthType";
        private const string CompanyHttpHeaderName = "X-ZalnomexCompany";
        private const string AuthConfigHttpHeaderName = "X-ZalnomexAuthConfig";


        public ApiRequest(string apiUrl, string accessToken, FederatedAuthConfiguration federatedAuthConfig = null)
        {
            this.apiUrl = apiUrl;
            this.token = accessToken;
            this.federatedAuthConfig = federatedAuthConfig;
            headers = new WebHeaderCollection();
        }

        public ApiRequest OnModule(string module)
        {
            this.module = module;
            return this;
        }

        public ApiRequest OnRoute(string route, params object[] routeParams)
        {
            // The route is a composite format string, so "items/{0}/files/{1}" with 7 and 2 gives
            // "items/7/files/2"; literal braces must be doubled.
            this.endpoint = string.Format(route, routeParams);
            return this;
        }

        /// <summary>
        /// Attaches the content of the body in the Web request.
        /// </summary>
        /// <typeparam name="T">Any serializable type.</typeparam>
        /// <param name="body">The body of the request.</param>
        /// <returns>The request instance being built.</returns>
        public ApiRequest WithBody<T>(T body)
        {
            // Null properties are left out of the JSON, so the server sees them as absent rather
            // than null.
            jsonBody = JsonConvert.SerializeObject(body, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            // Uses the UTF-8 byte count, not the character count, so the header matches the
            // payload CraftHttpWebRequest writes; "é" counts as 2.
            WithContentLengthHeader(Encoding.UTF8.GetByteCount(jsonBody));
            return this;
        }

        public ApiRequest WithBody(byte[] rawContent)
        {
            rawBody = rawContent;
            WithContentLengthHeader(rawContent.Length);
            return this;
        }

        public ApiRequest WithHeader(HttpRequestHeader requestHeader, string value)
        {
            // Restricted headers can only be set through HttpWebRequest properties, so they are
            // refused here and must go through the dedicated With...Header methods.
            if (WebHeaderCollection.IsRestricted(requestHeader.ToString()))
                throw new ArgumentException($"Header {requestHeader} can't be added through the WithHeader method directly. Use a the specific With{requestHeader}Header() method instead !");
            headers.Add(requestHeader, value);
            return this;
        }

        public ApiRequest WithRangeHeader(int from, int to)
        {
            // Stored as "from-to", which ProcessHeaders splits on the hyphen to call AddRange;
            // both ends are inclusive.
            headers.Add(HttpRequestHeader.Range, $"{from}-{to}");
            return this;
        }

        public ApiRequest WithContentLengthHeader(long contentLength)
        {
            // The indexer replaces any earlier value, so a second WithBody call still leaves a
            // single Content-Length.
            headers[HttpRequestHeader.ContentLength] = contentLength.ToString();
            return this;
        }

        public ApiRequest WithRangeHeader(int length)
        {
            // Turns a length into an inclusive zero-based range: 100 gives "0-99", the first 100
            // bytes.
            headers.Add(HttpRequestHeader.Range, $"0-{length - 1}");
            return this;
        }

        /// <summary>
        /// Generic verbs keep the body as text for JSON parsing through Data; non-generic ones keep
        /// raw bytes. skipAuth omits the bearer and federated headers.
        /// </summary>
        public WebResponseDTO<T> Get<T>(bool skipAuth = false) => PerformJsonHttpRequest<T>("GET", skipAuth);
        public WebResponseDTO Get(bool skipAuth = false) => PerformBinaryHttpRequest("GET", skipAuth);
        public WebResponseDTO<T> Post<T>(bool skipAuth = false) => PerformJsonHttpRequest<T>("POST", skipAuth);
        public WebResponseDTO Post(bool skipAuth = false) => PerformBinaryHttpRequest("POST", skipAuth);
        public WebResponseDTO<T> Put<T>(bool skipAuth = false) => PerformJsonHttpRequest<T>("PUT", skipAuth);
        public WebResponseDTO Put(bool skipAuth = false) => PerformBinaryHttpRequest("PUT", skipAuth);
        public WebResponseDTO<T> Delete<T>(bool skipAuth = false) => PerformJsonHttpRequest<T>("DELETE", skipAuth);
        public WebResponseDTO Delete(bool skipAuth = false) => PerformBinaryHttpRequest("DELETE", skipAuth);

        private WebResponseDTO<T> PerformJsonHttpRequest<T>(string method, bool skipAuth)
        {
            var request = CraftHttpWebRequest(method, skipAuth);

            WebResponse webResponse;
            HttpWebResponse httpWebResponse;
            string responseContent = null;

            try
            {
                // GetResponse throws WebException for error statuses such as 404 or 500; the catch
                // still reads that body so callers can inspect StatusCode and Error.
                webResponse = request.GetResponse();
                httpWebResponse = (HttpWebResponse)webResponse;

                using (var responseStream = webResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(responseStream))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                webResponse = ex.Response;
                if (webResponse != null)
                {
                    httpWebResponse = (HttpWebResponse)webResponse;
                    using (var reader = new StreamReader(webResponse.GetResponseStream()))
                    {
                        responseContent = reader.ReadToEnd();
                    }
                }
                else
                {
                    // Reached only when there is no response, for example a name lookup or
                    // connection failure; just the message is passed on, not the WebException.
                    throw new Exception(ex.Message);
                }
            }

            // Closing releases the connection; the DTO keeps the HttpWebResponse only for its
            // status code and headers.
            webResponse.Close();
            return new WebResponseDTO<T>(responseContent, httpWebResponse);
        }

        private WebResponseDTO PerformBinaryHttpRequest(string method, bool skipAuth = false)
        {
            var request = CraftHttpWebRequest(method, skipAuth);

            WebResponse webResponse;
            HttpWebResponse httpWebResponse;
            byte[] responseContent;

            try
            {
                webResponse = request.GetResponse();
                httpWebResponse = (HttpWebResponse)webResponse;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (var responseStream = webResponse.GetResponseStream())
                    {
                        responseStream.CopyTo(ms);
                        responseContent = ms.ToArray();
                    }
                }
            }
            catch (WebException ex)
            {
                webResponse = ex.Response;
                // As in the typed variant, no response (e.g. DNS or connection failure) leaves nothing to read.
                if (webResponse == null) throw new Exception(ex.Message);
                httpWebResponse = (HttpWebResponse)webResponse;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (var responseStream = webResponse.GetResponseStream())
                    {
                        responseStream.CopyTo(ms);
                        responseContent = ms.ToArray();
                    }
                }
            }
            if (webResponse != null)
            {
                webResponse.Close();
            }

            return new WebResponseDTO(responseContent, httpWebResponse);
        }

        private HttpWebRequest CraftHttpWebRequest(string method, bool skipAuth)
        {
            // Standard URI resolution applies: if apiUrl ends with "/", module + endpoint is
            // appended to its path; otherwise its last segment is replaced, and a leading "/"
            // restarts from the host root.
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(apiUrl), module + endpoint));

            request.Method = method.ToUpper();
            // A blank token sends neither an Authorization header nor any federated header.
            if (!skipAuth && !string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {token}");
                // The configuration name header is skipped when blank, while the auth type and
                // company headers are always sent with a federated configuration.
                if (federatedAuthConfig != null)
                {
                    if (!string.IsNullOrWhiteSpace(federatedAuthConfig.ZalnomexConfigurationName))
                    {
                        request.Headers.Add(AuthConfigHttpHeaderName, federatedAuthConfig.ZalnomexConfigurationName);
                    }
                    request.Headers.Add(AuthTypeHttpHeaderName, "Client");
                    request.Headers.Add(CompanyHttpHeaderName, federatedAuthConfig.CompanyId);

                }
            }

            // Runs before the body is written because ContentLength and Range must be set before
            // GetRequestStream opens the upload.
            request = ProcessHeaders(request);

            request.ContentType = "application/json";
            if (!string.IsNullOrEmpty(jsonBody))
            {
                byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
                // Overwrites the value copied in ProcessHeaders; for JSON it equals the byte count
                // WithBody computed.
                request.ContentLength = payload.Length;
                var stream = request.GetRequestStream();
                stream.Write(payload, 0, payload.Length);
                stream.Close();
            }
            else if (rawBody != null)
            {
                request.ContentType = "application/octet-stream";
                request.ContentLength = rawBody.Length;
                var stream = request.GetRequestStream();
                stream.Write(rawBody, 0, rawBody.Length);
                stream.Close();
            }
            return request;
        }

        private HttpWebRequest ProcessHeaders(HttpWebRequest request)
        {
            foreach (var headerKey in headers.AllKeys)
            {
                var restricted = WebHeaderCollection.IsRestricted(headerKey);
                if (!restricted)
                {
                    request.Headers[headerKey] = this.headers[headerKey];
                    continue;
                }

                // Restricted names arrive in wire form such as "Content-Length"; dropping the
                // hyphens gives "ContentLength", which Enum.Parse maps to the matching
                // HttpRequestHeader member.
                var sanitizedHeader = headerKey.Trim().Replace("-", string.Empty);
                var httpRequestHeader = (HttpRequestHeader)System.Enum.Parse(typeof(HttpRequestHeader), sanitizedHeader);
                switch (httpRequestHeader)
                {
                    case HttpRequestHeader.Range:
                        // "0-99" splits into 0 and 99, and AddRange sends them as bytes=0-99.
                        var range = this.headers[headerKey].Split('-');
                        request.AddRange(int.Parse(range[0]), int.Parse(range[1]));
                        break;
                    case HttpRequestHeader.ContentLength:
                        request.ContentLength = long.Parse(this.headers[headerKey]);
                        break;
                    default:
                        // Only Range and Content-Length are handled; any other restricted header
                        // stored here stops the request before it is sent.
                        throw new NotSupportedException("Header type not supported yet.");
                }

            }

            return request;
        }
    }
}
