/*
 * Talks to the school server by posting the form fields type and query to Urlpost and reading the
 * reply as text. Get returns the reply. The GetAndSave overloads pass replies to
 * Settings.SetSetting, either one request per setting or one batched request for many. Insert
 * reports whether the server answered done. Bind builds the query strings these calls send. Each
 * call opens its own HttpClient and swallows failures, giving null, false or nothing instead.
 */
using System;
using System.Net.Http;


using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace Ixtefen
{
    class Services
    {


        /// <summary>
        /// Returns the reply body whatever its HTTP status, and null only when the request or the
        /// read throws.
        /// </summary>
        public static async Task<string> Get(string query)
        {
            try
            {
                var nvc = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("type", "get"),
                    new KeyValuePair<string, string>("query", query)
                };

                using (var client = new HttpClient())
                {
                    // Sends Connection: close so the server ends the connection after this reply;
                    // only Get sets it.
                    client.DefaultRequestHeaders.ConnectionClose = true;
                    HttpContent content = new FormUrlEncodedContent(nvc);
                    var req = await client.PostAsync(Urlpost, content);
                    return await req.Content.ReadAsStringAsync();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the reply body under settingName even when the status is an error; an exception
        /// stores nothing.
        /// </summary>
        public static async Task GetAndSave(string settingName, string query)
        {
            try
            {
                var nvc = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("type", "get"),
                    new KeyValuePair<string, string>("query", query)
                };

                using (var client = new HttpClient())
                {
                    HttpContent content = new FormUrlEncodedContent(nvc);
                    var req = await client.PostAsync(Urlpost, content);
                    var responseString = await req.Content.ReadAsStringAsync();
                    Settings.SetSetting(settingName, responseString);
                }
            }
            catch (Exception)
            { }
        }
        public static async Task GetAndSave(Dictionary<string, string> queryDictionary) //sets setting using key-value array
        {
            try
            {
                var queries = "";
                var Keyslist = new List<string>();
                foreach (var q in queryDictionary)
                {
                    Keyslist.Add(q.Key);
                    if (queries != "")
                    {
                        queries += ", ";
                    }
                    // Each entry becomes {"t" : key,"q" : value}, with the value quoted and
                    // escaped by JsonConvert.ToString, so entries a and b give [{"t" : "a","q" :
                    // "..."}, {"t" : "b","q" : "..."}].
                    queries = queries + "{\"t\" : \"" + q.Key + "\",\"q\" : " + Newtonsoft.Json.JsonConvert.ToString(q.Value) + "}";
                }
                var query = "[" + queries + "]";
                
                var nvc = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("type", "getDictionary"),
                    new KeyValuePair<string, string>("query", query)
                };

                using (var client = new HttpClient())
                {
                    HttpContent content = new FormUrlEncodedContent(nvc);
                    var req = await client.PostAsync(Urlpost, content);
                    var responseString = await req.Content.ReadAsStringAsync();
                    // The reply is read as results joined by ][. For "[x][y]", each ][ becomes the
                    // marker Ḫ, every remaining bracket is dropped, and splitting on the marker
                    // gives x and y.
                    var json = responseString.Replace("][","Ḫ").Replace("]","").Replace("[","").Split('Ḫ');

                    for (int i = 0; i < json.Length; i++)
                    {
                        // Pieces map to keys by position in enumeration order. A piece equal to
                        // error leaves its setting untouched, and more pieces than keys throws out
                        // of the loop after the earlier ones are saved.
                        if (json[i] != "error")
                        {
                            Settings.SetSetting(Keyslist[i], "[" + json[i] + "]");
                        }
                    }
                }
            }

            catch (Exception)
            { }
        }

        public static async Task<bool> Insert(string query, string notifTo = "", string notifText = "")
        {
            try
            {
                var nvc = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("type", "put"),
                    new KeyValuePair<string, string>("query", query)
                };

                using (var client = new HttpClient())
                {
                    HttpContent content = new FormUrlEncodedContent(nvc);
                    var req = await client.PostAsync(Urlpost, content);
                    var responseString = await req.Content.ReadAsStringAsync();
                    // Only a body of exactly done counts as success; any other text gives false.
                    return responseString == "done";
                }
            }
            catch
            {
                return false;
            } 
        }

        /// <summary>
        /// Puts each ? of a statement as its value, quoted and escaped the way the pages escape
        /// (\ and ').
        /// </summary>
        public static string Bind(string query, params object[] values)
        {
            // Splitting on ? gives one more part than there are placeholders, so "a=? and b=?"
            // with "x'y" and null becomes "a='x''y' and b=''". There must be at least as many
            // values as ? marks, or indexing throws.
            var parts = query.Split('?');
            var bound = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                bound += "'" + (values[i - 1]?.ToString() ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'" + parts[i];
            }
            return bound;
        }

        // The school server's base address is the setting SCHOOL_SERVER.
        static string Server => Environment.GetEnvironmentVariable("SCHOOL_SERVER") ?? "https://school-server.example/ixtefen/";

        /// <summary>
        /// Paths are appended to Server directly, so the base must end with /.
        /// </summary>
        public static string Url => Server + "server.php";
        public static string Urlpost => Server + "serverpost.php";
        public static string UrlImages => Server + "tmp_images/";
        public static string UrlImageUpload => Server + "tmpimageupload.php";

        public static string UrlGrFiles => Server + "gr_files/";
    }
}
