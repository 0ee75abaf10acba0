// Stand-in for the licence server. It speaks the licensing protocol on a loopback port but holds
// no keys and no signing key, so it refuses every request: a well-formed one with 404, one that is
// not JSON or lacks the key or activation id with 400.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace LicenseServerStandIn
{
    public static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: LicenseServerStandIn.exe PORT");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/v1/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/api/v1/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string action = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                action = action.Substring(action.LastIndexOf('/') + 1);
                int status = Answer(ctx.Request.HttpMethod, action, body, out string message);
                Console.WriteLine(ctx.Request.HttpMethod + " " + action + " -> " + status + " " + message);
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message }));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static int Answer(string method, string action, string body, out string message)
        {
            string field = action == "validate" ? "activationId" : "key";
            if (method != "POST" || (action != "activate" && action != "deactivate" && action != "validate"))
            {
                message = "unknown request";
                return 404;
            }
            try
            {
                using (var doc = JsonDocument.Parse(body))
                {
                    if (!doc.RootElement.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String
                        || value.GetString().Trim().Length == 0)
                    {
                        message = field + " missing";
                        return 400;
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                message = "body is not JSON";
                return 400;
            }
            message = field == "key" ? "key not found" : "activation not found";
            return 404;
        }
    }
}
