// Stand-in for the outside servers, on 127.0.0.1 at the port it is given, over MariaDB:
// - the school server: serverpost.php (get, getDictionary, put), tmpimageupload.php, tmp_images/ and
//   gr_files/ (folders under its data folder);
// - the FCM send endpoint, fcm/send: checks each message's form and records it in fcm_messages;
// - the page feed (Graph), graph/<page>/feed: the posts of feed_posts, newest first; a page with no
//   posts stored is unknown: 404 and an error object.
// Start: dotnet run --project stubs/Server -- --port 5080 --data server-data
// (the database: the setting SCHOOL_DB, a MySqlConnector connection string).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MySqlConnector;

namespace SchoolServer
{
    public static class Program
    {
        public const string DefaultDatabase = "Server=127.0.0.1;User ID=school;Password=school;Database=school;CharSet=utf8mb4";

        public static void Main(string[] args)
        {
            string port = "5080", data = "server-data";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = args[i + 1];
                if (args[i] == "--data") data = args[i + 1];
            }
            Build("http://127.0.0.1:" + port, Environment.GetEnvironmentVariable("SCHOOL_DB") ?? DefaultDatabase, data).Run();
        }

        public static WebApplication Build(string url, string database, string dataFolder)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            var images = Directory.CreateDirectory(Path.Combine(dataFolder, "tmp_images")).FullName;
            var grFiles = Directory.CreateDirectory(Path.Combine(dataFolder, "gr_files")).FullName;

            app.MapPost("/serverpost.php", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string type = form["type"], query = form["query"];
                using var db = new MySqlConnection(database);
                await db.OpenAsync();
                if (type == "get")
                {
                    try { return Json(await Rows(db, query)); }
                    catch (MySqlException e) { return e.Message; }
                }
                if (type == "getDictionary")
                {
                    var answer = "";
                    foreach (var item in JsonNode.Parse(query).AsArray())
                    {
                        try { answer += Json(await Rows(db, (string)item["q"])); }
                        catch (MySqlException) { answer += "[error]"; }
                    }
                    return answer;
                }
                if (type == "put")
                {
                    try
                    {
                        await new MySqlCommand(query, db).ExecuteNonQueryAsync();
                        return "done";
                    }
                    catch (MySqlException e) { return e.Message; }
                }
                return "unknown type";
            });

            app.MapPost("/tmpimageupload.php", async (HttpRequest request) =>
            {
                var file = (await request.ReadFormAsync()).Files["file"];
                if (file == null) return "no file";
                var name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
                using (var stream = File.Create(Path.Combine(images, name)))
                    await file.CopyToAsync(stream);
                return "done--" + name;
            });

            app.MapGet("/tmp_images/{name}", (string name) => FileOrNotFound(images, name));
            app.MapGet("/gr_files/{name}", (string name) => FileOrNotFound(grFiles, name));

            app.MapPost("/fcm/send", async (HttpRequest request) =>
            {
                // Any Authorization header that begins with key= is accepted here, whatever the
                // key. FCM itself answers 401 to a server key it does not accept.
                if (!request.Headers.Authorization.ToString().StartsWith("key="))
                    return Results.Unauthorized();
                JsonNode message;
                try { message = await JsonNode.ParseAsync(request.Body); }
                catch (JsonException) { return Results.BadRequest("body is not JSON"); }
                var targets = message?["registration_ids"] is JsonArray ids
                    ? ids.Select(x => (string)x).ToList()
                    : message?["to"] is JsonValue to ? new List<string> { (string)to } : new List<string>();
                var texts = message?["notification"] ?? message?["data"];
                if (targets.Count == 0 || targets.Any(string.IsNullOrEmpty) || texts == null)
                    return Results.BadRequest("a message needs to or registration_ids, and notification or data");
                using var db = new MySqlConnection(database);
                await db.OpenAsync();
                var insert = new MySqlCommand("INSERT INTO fcm_messages (targets, title, body) VALUES (@targets, @title, @body)", db);
                insert.Parameters.AddWithValue("@targets", string.Join(",", targets));
                insert.Parameters.AddWithValue("@title", (string)texts["title"]);
                insert.Parameters.AddWithValue("@body", (string)texts["body"]);
                await insert.ExecuteNonQueryAsync();
                var id = insert.LastInsertedId;
                // Every target is reported as delivered, and failure is always 0. FCM reports a
                // failure for each registration id it rejects, and it answers a message sent to a
                // topic with a message_id alone rather than this multicast form.
                return Results.Json(new
                {
                    multicast_id = id,
                    success = targets.Count,
                    failure = 0,
                    canonical_ids = 0,
                    results = targets.Select((t, i) => new { message_id = "0:" + id + "." + i }).ToArray()
                });
            });

            app.MapGet("/graph/{page}/feed", async (string page, HttpRequest request) =>
            {
                // Only the presence of access_token is checked. Graph rejects a token that is
                // invalid or expired.
                if (string.IsNullOrEmpty(request.Query["access_token"]))
                    return Results.BadRequest("access_token is missing");
                int limit = int.TryParse(request.Query["limit"], out var l) && l > 0 ? l : 25;
                int offset = int.TryParse(request.Query["offset"], out var o) && o > 0 ? o : 0;
                using var db = new MySqlConnection(database);
                await db.OpenAsync();
                // The fields parameter is not applied: each post carries message and full_picture
                // whenever they are stored. Graph returns only the fields asked for, besides id.
                var select = new MySqlCommand("SELECT id, message, picture FROM feed_posts WHERE page = @page ORDER BY datetime DESC, id DESC LIMIT @limit OFFSET @offset", db);
                select.Parameters.AddWithValue("@page", page);
                select.Parameters.AddWithValue("@limit", limit + 1);
                select.Parameters.AddWithValue("@offset", offset);
                var data = new JsonArray();
                using (var reader = await select.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var post = new JsonObject { ["id"] = page + "_" + reader.GetInt32(0) };
                        if (!reader.IsDBNull(1)) post["message"] = reader.GetString(1);
                        if (!reader.IsDBNull(2)) post["full_picture"] = reader.GetString(2);
                        data.Add(post);
                    }
                }
                var count = new MySqlCommand("SELECT COUNT(*) FROM feed_posts WHERE page = @page", db);
                count.Parameters.AddWithValue("@page", page);
                if (data.Count == 0 && Convert.ToInt64(await count.ExecuteScalarAsync()) == 0)
                    return Results.Json(new { error = new { message = "Unknown page: " + page, code = 803 } }, statusCode: 404);
                var paging = new JsonObject();
                if (data.Count > limit)
                {
                    data.RemoveAt(limit);
                    paging["next"] = $"{request.Scheme}://{request.Host}{request.Path}?fields={Uri.EscapeDataString(request.Query["fields"].ToString())}" +
                                     $"&limit={limit}&offset={offset + limit}&access_token={Uri.EscapeDataString(request.Query["access_token"])}";
                }
                return Results.Text(new JsonObject { ["data"] = data, ["paging"] = paging }.ToJsonString(), "application/json");
            });

            return app;
        }

        static IResult FileOrNotFound(string folder, string name)
        {
            var path = Path.Combine(folder, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path) : Results.NotFound();
        }

        /// <summary>The rows of a query, every value as text the way the PHP page hands them: NULL as null, dates as yyyy-MM-dd HH:mm:ss.</summary>
        static async Task<List<Dictionary<string, string>>> Rows(MySqlConnection db, string query)
        {
            var rows = new List<Dictionary<string, string>>();
            using var reader = await new MySqlCommand(query, db).ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var row = new Dictionary<string, string>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var value = reader.GetValue(i);
                    row[reader.GetName(i)] = value is DBNull ? null
                        : value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                rows.Add(row);
            }
            return rows;
        }

        static string Json(object rows) => JsonSerializer.Serialize(rows);
    }
}
