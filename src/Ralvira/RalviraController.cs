/*
 * Base for API clients that turn typed calls into REST requests against the settings' base URL.
 * Public helpers build a relative path, serialize bodies to JSON and hand off to GetResource,
 * PostResource, PutResource or DeleteResource. Each of those prefixes a slash, joins the path to
 * BaseApiServiceUrl and passes the message to ProcessResponse. ProcessResponse adds the key and
 * secret headers, sends on the one HttpClient this instance owns, and returns the body text or
 * throws with the reason phrase. The helpers then read that text as JSON, an int or a bool, and
 * settings are read at each request, so changes to the settings object apply to the next call.
 */
using Ralvira.Data;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Ralvira
{
    /// <summary>
    /// The base for all controllers
    /// </summary>
    public abstract class RalviraController
    {
        //============================================================
        #region --------================ Properties ==================
        //============================================================

        public virtual RalviraApiSettings ApiSettings {
            get {
                return _apiSettings;
            }
            protected set {
                _apiSettings = value;
            }
        }
        /// <summary>
        /// The initializer value is overwritten by the constructor with the settings passed in.
        /// </summary>
        private RalviraApiSettings _apiSettings = new RalviraApiSettings();
        /// <summary>
        /// Created once in the constructor and reused for every request this controller sends.
        /// </summary>
        private readonly HttpClient _httpClient;

        #endregion
        //============================================================
        #region --------================ Constructors ==================
        //============================================================

        public RalviraController(RalviraApiSettings apiSettings)
        {
            // Stored by reference, so later changes to the caller's settings object affect this
            // controller.
            this.ApiSettings = apiSettings;
            _httpClient = new HttpClient();
        }

        #endregion
        //============================================================
        #region --------================ Public HELPERS =====================
        //============================================================

        public async Task<Dictionary<string,object>> CheckStatus()
        {
            try
            {
                // Any failure, whether network, non-success status or malformed JSON, yields an
                // empty dictionary instead of an exception; a literal null body yields null.
                var ret = await this.GetResource("/Status/", isProtectedResource: true);
                return this.DeserializeFromJson<Dictionary<string, object>>(ret);
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        public async Task<bool> SendError(Exception ex, Dictionary<string, string>? additionalInfo = null)
        {
            try
            {
                // When additionalInfo is null, this supplies a new dictionary through ref;
                // otherwise the caller's own dictionary gains the SyncServiceVersion entry.
                var serviceName = GatherServiceInfo(ref additionalInfo);

                // An exception that was created but never thrown has no stack trace, so the inner
                // exception's trace is used instead.
                var trace = ex.StackTrace ?? ex.InnerException?.StackTrace;
                var activityName = ExtractMethodNameFromStackTrace(trace);

                // StackTrace carries the whole exception serialized as JSON, not just the trace
                // text.
                var logRequest = new SyncException()
                {
                    ServiceName = serviceName,
                    Activity = activityName,
                    StackTrace = this.SerializeToJson(ex),
                    AdditionalInfo = this.SerializeToJson(additionalInfo),
                };

                var postData = this.SerializeToJson(logRequest);
                // The response body is ignored; any exception from building or sending the log
                // turns into a false result.
                await this.PostResource("/Log/Error", postData, isProtectedResource: false);

                return true;
            }
            catch
            {
                // log on our servers failed
                return false;
            }
        }

        public static string? ExtractMethodNameFromStackTrace(string? stackTrace)
        {
            if (stackTrace == null)
            {
                return "unknown";
            }

            var logicalMethodName = "NoMethodFound";
            var lines = stackTrace.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                var currEntry = lines[i];
                if (!currEntry.Contains("RunSync"))
                {
                    return ExtractMethodNameFromLine(currEntry);
                }
            }

            return logicalMethodName;
        }

        private static string? ExtractMethodNameFromLine(string line)
        {
            // Moves past the last " at ", which is four characters; in "   at Ns.Cls.Run(Int32 x)"
            // the match is at index 2, so the name starts at index 6, the 'N'.
            int startIndex = line.LastIndexOf(" at ") + 4;
            if (startIndex < 0)
            {
                return null;
            }

            // The first '(' after the start ends the dotted method name; a line without one yields
            // null.
            int endIndex = line.IndexOf('(', startIndex);
            if (endIndex < 0)
            {
                return null;
            }

            if (startIndex >= endIndex) {
                return null;
            }

            // "Ns.Cls.Run" splits on dots, and the last part, "Run", is the method name.
            var methodLine = line.Substring(startIndex, endIndex - startIndex);
            var methodParts = methodLine.Split('.');
            if (methodParts.Length == 0)
            {
                return null;
            }

            return methodParts.Last();
        }


        /// <summary>
        /// Works like SendError but with a fixed "Info" activity and no stack trace, posted to the
        /// info log; the caller's dictionary receives the SyncServiceVersion key as well.
        /// </summary>
        public async Task<bool> SendInfo(Dictionary<string, string> info)
        {
            try
            {
                var serviceName = GatherServiceInfo(ref info);

                var logRequest = new SyncException()
                {
                    ServiceName = serviceName,
                    Activity = "Info",
                    AdditionalInfo = this.SerializeToJson(info),
                };

                var postData = this.SerializeToJson(logRequest);
                await this.PostResource("/Log/Info", postData, isProtectedResource: false);

                return true;
            }
            catch
            {
                // log on our servers failed
                return false;
            }
        }

        /// <summary>
        /// Writes the entry assembly's version under SyncServiceVersion, overwriting any existing
        /// value, and returns the entry assembly's simple name. Any exception thrown here is caught
        /// by SendError or SendInfo and reported as false.
        /// </summary>
        private static string GatherServiceInfo(ref Dictionary<string, string>? additionalInfo)
        {
            if(additionalInfo == null)
            {
                additionalInfo = new();
            }

            var assembly = Assembly.GetEntryAssembly();
            var serviceName = assembly.GetName().Name;
            var serviceVersion = assembly.GetName().Version;
            additionalInfo["SyncServiceVersion"] = serviceVersion.ToString();

            return serviceName;
        }

        public async Task<List<Property>?> GetSyncSettings()
        {
            // Unlike CheckStatus, HTTP and parse errors propagate to the caller; a literal null
            // body returns null.
            var ret = await this.GetResource("/SyncPreferences", isProtectedResource: true);
            return this.DeserializeFromJson<List<Property>>(ret);
        }

        public async Task<List<Property>?> UpdateSyncSetting(Property property)
        {
            // Type and the escaped Value go into the path, and the request has no body.
            var ret = await this.PutResource($"/SyncPreferences/{property.Type}/{Uri.EscapeDataString(property.Value)}", null, isProtectedResource: true);
            // The response body is read as the same list shape that GetSyncSettings returns.
            return this.DeserializeFromJson<List<Property>>(ret);
        }

        public async Task<string> GetAccount()
        {
            // Takes CompanyName from the first element of the returned JSON array. An empty array
            // throws ArgumentOutOfRangeException, and a missing CompanyName throws on ToString.
            return JArray.Parse(await this.GetResource("/Accounts", isProtectedResource: true))[0]["CompanyName"]!.ToString();
        }

        /// <returns>The identity(primary key) of the Term.</returns>
        public async Task<int> AddTerm(InvoiceTerm term)
        {
            var postData = term.SerializeToJson();
            // The body posted here is replaced by the response body, which is expected to be the
            // new identity.
            postData = await this.PostResource("/Terms?ignoreOverwrite=true", postData, isProtectedResource: true);

            // TryParse leaves termId at 0 on failure, so a body of 42 returns 42, but a quoted
            // "42" or an empty body returns 0.
            int.TryParse(postData, out int termId);
            return termId;
        }

        public async Task<bool> DeleteTerm(string termDescription)
        {
            // The description is escaped for the path, so "Net 30" becomes "Net%2030".
            var ret = await this.DeleteResource($"/Terms/{Uri.EscapeDataString(termDescription)}", isProtectedResource: true);
            // bool.TryParse ignores case, so "True" and "true" both count as success; any other
            // body gives false.
            var success = bool.TryParse(ret, out var result);
            return success ? result : false;
        }

        public async Task<int> AddVendor(Vendor vendor)
        {
            var postData = vendor.SerializeToJson();
            // Sent as a PUT to the v2 endpoint; a response body that is not an integer gives 0.
            postData = await this.PutResource("/Vendors/v2?ignoreOverwrite=true", postData, isProtectedResource: true);

            if (int.TryParse(postData, out int vendorId))
            {
                return vendorId;
            }
            return 0;
        }

        public async Task DeleteVendor(string vendorNumber)
        {
            // Rejects null, empty and whitespace before any request is made.
            if (string.IsNullOrWhiteSpace(vendorNumber))
            {
                throw new Exception($"{nameof(vendorNumber)} must be set");
            }
            // The response body is discarded, and errors still surface as exceptions from
            // ProcessResponse.
            await this.DeleteResource($"/Vendors/Number/{vendorNumber}", isProtectedResource: true);
        }

        public async Task<int> AddGLCode(GLCode glcode)
        {
            var postData = glcode.SerializeToJson();
            // Same pattern as AddVendor: the returned identity, or 0 when the body is not an
            // integer.
            postData = await this.PutResource("/ChartOfAccounts?ignoreOverwrite=true", postData, isProtectedResource: true);

            if (int.TryParse(postData, out int id))
            {
                return id;
            }
            return 0;
        }

        public async Task<bool> DeleteGLCode(GLCode glcode)
        {
            // FullGLCode is escaped for the path, so "1000/01" becomes "1000%2F01".
            var postData = await this.DeleteResource($"/ChartOfAccounts/{Uri.EscapeDataString(glcode.FullGLCode)}", isProtectedResource: true);
            // result stays false when the body is not a boolean.
            bool.TryParse(postData, out bool result);
            return result;
        }

        #endregion

        //============================================================
        #region --------=============== Non-Public HELPERS ===============
        //============================================================

        /// <summary>
        /// Fetches the content of the specified resource.
        /// </summary>
        /// <param name="resourceUrl">The url of the resource to fetch.</param>
        /// <param name="isProtectedResource">Indicates whether the resource being fetched is protected (requires authentication).</param>
        /// <returns>The response body contained in the fetched content.</returns>
        protected virtual async Task<string> GetResource(string resourceUrl, bool isProtectedResource = true)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(resourceUrl))
                    throw new ArgumentException("The URL of the resource being requested cannot be null or empty.", "resourceUrl");

                // Guarantees exactly one leading slash before the path: "Status" becomes
                // "/Status". Custom base URLs have their trailing slashes trimmed, so the join
                // adds no double slash.
                resourceUrl = ((!resourceUrl.StartsWith("/")) ? "/" : "") + resourceUrl;

                // The using declaration disposes the request only after the awaited response has
                // been processed.
                using var request = new HttpRequestMessage(HttpMethod.Get, this.ApiSettings.BaseApiServiceUrl + resourceUrl);

                return await ProcessResponse(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts data to the specified resource.
        /// </summary>
        /// <param name="resourceUrl">The url of the resource to fetch.</param>
        /// <param name="postData">The data to post.</param>
        /// <param name="isProtectedResource">Indicates whether the resource being fetched is protected (requires authentication).</param>
        /// <returns>The response body contained in the fetched content.</returns>
        protected virtual async Task<string> PostResource(string resourceUrl, string? postData, bool isProtectedResource = true)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(resourceUrl))
                    throw new ArgumentException("The URL of the resource being requested cannot be null or empty.", "resourceUrl");

                resourceUrl = ((!resourceUrl.StartsWith("/")) ? "/" : "") + resourceUrl;

                using var request = new HttpRequestMessage(HttpMethod.Post, this.ApiSettings.BaseApiServiceUrl + resourceUrl);

                // Unlike PutResource, a null body is not skipped here; StringContent rejects null,
                // and that exception reaches the caller.
                request.Content = new StringContent(postData, Encoding.UTF8, "application/json");

                return await ProcessResponse(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected virtual async Task<string> PutResource(string resourceUrl, string? postData, bool isProtectedResource = true)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(resourceUrl))
                    throw new ArgumentException("The URL of the resource being requested cannot be null or empty.", "resourceUrl");

                resourceUrl = ((!resourceUrl.StartsWith("/")) ? "/" : "") + resourceUrl;

                using var request = new HttpRequestMessage(HttpMethod.Put, this.ApiSettings.BaseApiServiceUrl + resourceUrl);

                // A null body sends a PUT with no content, which UpdateSyncSetting relies on
                // because its values travel in the path.
                if (postData != null)
                {
                    request.Content = new StringContent(postData, Encoding.UTF8, "application/json");
                }

                return await ProcessResponse(request);
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected virtual async Task<string> DeleteResource(string resourceUrl, bool isProtectedResource = true)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(resourceUrl))
                    throw new ArgumentException("The URL of the resource being requested cannot be null or empty.", "resourceUrl");

                resourceUrl = ((!resourceUrl.StartsWith("/")) ? "/" : "") + resourceUrl;

                // DELETE requests carry no body; only the path identifies the resource.
                using var request = new HttpRequestMessage(HttpMethod.Delete, this.ApiSettings.BaseApiServiceUrl + resourceUrl);

                return await ProcessResponse(request);
            }
            catch (Exception)
            {
                throw;
            }
        }


        private async Task<string> ProcessResponse(HttpRequestMessage request)
        {

#pragma warning disable CS0618 // Type or member is obsolete

            // The headers are set on each request rather than on the shared client, so every send
            // carries the key and secret current at that moment.
            request.Headers.Add("x-api-key", this.ApiSettings.ApiKey);
            request.Headers.Add("x-api-password", this.ApiSettings.SecretKey);
#pragma warning restore CS0618 // Type or member is obsolete

            // Disposed when the method returns, after the body has been read.
            using var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {

                if (response == null)
                {
                    throw new Exception("Response is null.");
                }

                if (response.Content == null)
                {
                    throw new Exception("Response content is null.");
                }


                // SendAsync buffers the content by default, so blocking on Result reads data that
                // has already arrived.
                var result = response.Content.ReadAsStringAsync().Result;
                if (response.Content.Headers.ContentType != null &&
                    response.Content.Headers.ContentType.MediaType == "text/html")
                {
                    // do not stick an HTML result into our exception to avoid a long message with lots of CSS inside.
                    result = "";
                }

                // The message is the reason phrase followed by the body, for example "Bad Request:
                // {...}". CheckStatus, SendError and SendInfo turn this into an empty or false
                // result, and the other helpers let it propagate.
                throw new Exception($"{response.ReasonPhrase}: {result}");
            }
            // The raw body is returned as is, possibly empty; the caller does the parsing.
            return response.Content.ReadAsStringAsync().Result;
        }

        protected virtual Exception HandleException(Exception exception)
        {
            return exception;
        }

        /// <summary>
        /// Uses the same date settings as DataObject.SerializeToJson, so dates in log payloads
        /// match those in entity bodies.
        /// </summary>
        private string SerializeToJson(object value)
        {
            var settings = new Newtonsoft.Json.JsonSerializerSettings
            {
                DateFormatHandling = Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(value, settings);
        }
        private IDataObject? DeserializeFromJson(string rawData)
        {
            return (IDataObject?)Newtonsoft.Json.JsonConvert.DeserializeObject(rawData);
        }

        private T? DeserializeFromJson<T>(string rawData)
        {
            // Typed parsing used by the helpers; it returns null for a literal null body.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(rawData);
        }

        #endregion
    }
}
