 

/*
 * Sends one push message through Firebase Cloud Messaging over HTTP. SendMessage builds an
 * anonymous object, serializes it with Newtonsoft.Json and posts it to Url with the key and sender
 * headers, reporting only whether the reply status was a success.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace Ixtefen
{
    class PushMessageSender
    {
        const string API_KEY = "YOUR_FCM_SERVER_KEY";
        const string senderId = "";

        /// <summary>
        /// When FCM_SERVER is set in the environment it replaces the built-in FCM send address, and
        /// it is read again on every access.
        /// </summary>
        public static string Url => Environment.GetEnvironmentVariable("FCM_SERVER") ?? "https://fcm.googleapis.com/fcm/send";

        /// <summary>
        /// Posts an FCM message to a topic or a device token, or with many to several tokens joined
        /// by "," (as Absence joins them). text is the title a tapped notification hands back to
        /// the app (App.ExtrasTitle). Never throws: false when the send failed.
        /// </summary>
        public static async Task<bool> SendMessage(string to, string title, string text, bool many = false, string extra = "")
        {
            try
            {
                var message = new
                {
                    to = many ? null : to,
                    registration_ids = many ? to.Split(new[] { "\",\"" }, StringSplitOptions.RemoveEmptyEntries) : null,
                    notification = new { title, body = text },
                    data = new { title = text, body = title, extra }
                };
                // Ignoring nulls leaves out whichever of to and registration_ids is unused, so the
                // request carries exactly one target field.
                var json = JsonConvert.SerializeObject(message, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "key=" + API_KEY);
                    client.DefaultRequestHeaders.TryAddWithoutValidation("Sender", "id=" + senderId);
                    var req = await client.PostAsync(Url, new StringContent(json, Encoding.UTF8, "application/json"));
                    return req.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
