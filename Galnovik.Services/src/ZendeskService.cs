/*
 * Posts in-app feedback as a ticket to a helpdesk REST API. One static HttpClient, given JSON and
 * Basic auth headers once, serves every CreateTicket call. Each call serializes the wrapper to
 * JSON and posts it to the tickets path under the base address. The serializable classes below
 * make up the posted body: the wrapper holds the ticket, which holds the comment, requester and
 * custom fields.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Galnovik.Api.Client;
using Serilog;

namespace Galnovik.Services
{
    /// <summary>
    /// The service to handle all Zendesk API calls
    /// </summary>
    public static class ZendeskService
    {
        static readonly HttpClient httpClient;
        /// <summary>
        /// Read again on each access, so a changed environment variable applies to later calls;
        /// when it is unset, the fixed address is used.
        /// </summary>
        static string apiBaseAddress => Environment.GetEnvironmentVariable("GALNOVIK_SUPPORT_URL") ?? "https://helpdesk.example/api/v2";

        /// <summary>
        /// Runs once before the first use, so every request carries the same headers.
        /// </summary>
        static ZendeskService()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            //Authentication value for Zendesk API, the value is Base64 of "{email_address}/token:{key}".
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", "<ZENDESK_API_CREDENTIALS_BASE64>");
        }

        /// <summary>
        /// Create Zendesk tickets for in-app feedback/reports
        /// </summary>
        /// <param name="wrapper"></param>
        public async static void CreateTicket(ZendeskTicketWrapper wrapper)
        {
            // Relative path joined to the base address, so the request goes to the tickets
            // endpoint under it.
            string apiPath = "tickets";

            try
            {
                HttpRequestMessage request = new HttpRequestMessage()
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(System.IO.Path.Combine(apiBaseAddress, apiPath))
                };

                // A null wrapper ends the call before anything is sent, although the request
                // object is already built.
                if (wrapper == null)
                {
                    return;
                }

                // A null or empty serialization result also ends the call without sending.
                var serializedTicket = await ApiClientBase.SerializeJson(wrapper);
                if (string.IsNullOrEmpty(serializedTicket))
                {
                    return;
                }

                request.Content = new StringContent(serializedTicket, Encoding.UTF8, "application/json");
                // Only exceptions thrown during the send reach the catch below; the response
                // status is not examined.
                await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Because the method is async void, callers cannot await it, so errors end here as
                // log entries.
                Log.Error(ex, ex.Message);
            }
        }
    }

    [System.Serializable]
    public class ZendeskTicketWrapper
    {
        public ZendeskTicket ticket;
    }

    [Serializable]
    public class ZendeskTicket
    {
        /// <summary>
        /// Used as the ticket subject unless a caller sets another.
        /// </summary>
        public string subject = "Galnovik In-App Feedback";
        public ZendeskComment comment;
        public ZendeskRequester requester;
        public List<ZendeskCustomField> custom_fields;
    }

    [Serializable]
    public class ZendeskComment
    {
        public string body;
    }

    [Serializable]
    public class ZendeskRequester
    {
        public string name;
        public string email;
    }

    [Serializable]
    public class ZendeskCustomField
    {
        public enum FieldIds : long
        {
            DeviceSerial = 5342762301069,
            /// <summary>
            /// Shares DeviceSerial's value, so either name writes the same field id.
            /// </summary>
            GalnovikVersion_HardwareSerial = DeviceSerial,
        }

        readonly public long id;
        readonly public object value;

        /// <summary>
        /// Stores the enum member as its long value, so the id is written as a number.
        /// </summary>
        public ZendeskCustomField(FieldIds id, object value)
        {
            this.id = (long)id;
            this.value = value;
        }
    }
}
