// Stand-in for the maker's web server at ConfigurationService.DomainName (not available): a small
// HTTP server on 127.0.0.1:<port> that serves from <folder>:
//   GET  /AccountManagement/GetProductInfo/{code}/  <folder>/{code}.json; when it names no
//        releasePackageUrl and <folder>/{code}.zip exists, the answer points at that package
//   GET  /Packages/{file}                           <folder>/{file}
//   GET  /AccountManagement/...                     any other account request is refused (403):
//        this stand-in never gives a licence
//   POST /MaintenanceManagement/HandleException/    the JSON report is stored as
//        <folder>/Issues/{id}.json and answered with the new issue (400 for invalid JSON)
//   GET  /MaintenanceManagement/CheckStatus/{id}/   answered from <folder>/Issues/{id}.json; a
//        solution is a "currentSolution" {description, solutionVersion, solutionDate} written
//        into that file
// Usage: WebStandIn <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WebStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebStandIn <port> <folder>");
                return 1;
            }
            int port = int.Parse(args[0]);
            string folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/ serving " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context, folder, port);
                }
                catch (Exception ex)
                {
                    Answer(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private static void Handle(HttpListenerContext context, string folder, int port)
        {
            string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
            string area = path[0].ToLowerInvariant();
            string action = path.Length > 1 ? path[1].ToLowerInvariant() : string.Empty;
            string argument = path.Length > 2 ? Path.GetFileName(Uri.UnescapeDataString(path[2])) : null;

            if (area == "accountmanagement" && action == "getproductinfo" && !string.IsNullOrEmpty(argument))
            {
                string file = Path.Combine(folder, argument + ".json");
                if (!File.Exists(file))
                {
                    Answer(context, 404, null, null);
                    return;
                }
                JsonNode product = JsonNode.Parse(File.ReadAllText(file));
                if (product["releasePackageUrl"] == null && File.Exists(Path.Combine(folder, argument + ".zip")))
                {
                    product["releasePackageUrl"] = "http://127.0.0.1:" + port + "/Packages/" + argument + ".zip";
                }
                AnswerJson(context, 200, product);
            }
            else if (area == "accountmanagement")
            {
                AnswerJson(context, 403, new JsonObject { ["error"] = "account refused" });
            }
            else if (area == "packages" && path.Length == 2 && File.Exists(Path.Combine(folder, Path.GetFileName(path[1]))))
            {
                Answer(context, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(path[1]))));
            }
            else if (area == "maintenancemanagement" && action == "handleexception" && context.Request.HttpMethod == "POST")
            {
                JsonNode report;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    try
                    {
                        report = JsonNode.Parse(reader.ReadToEnd());
                    }
                    catch (Exception)
                    {
                        report = null;
                    }
                }
                if (!(report is JsonObject))
                {
                    Answer(context, 400, null, null);
                    return;
                }
                string issues = Directory.CreateDirectory(Path.Combine(folder, "Issues")).FullName;
                int id = Directory.GetFiles(issues, "*.json").Length + 1;
                report["id"] = id;
                File.WriteAllText(Path.Combine(issues, id + ".json"), report.ToJsonString());
                AnswerJson(context, 200, IssueInfo(report));
            }
            else if (area == "maintenancemanagement" && action == "checkstatus" && !string.IsNullOrEmpty(argument)
                && File.Exists(Path.Combine(folder, "Issues", argument + ".json")))
            {
                AnswerJson(context, 200, IssueInfo(JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "Issues", argument + ".json")))));
            }
            else
            {
                Answer(context, 404, null, null);
            }
        }

        private static JsonObject IssueInfo(JsonNode issue)
        {
            JsonNode solution = issue["currentSolution"];
            return new JsonObject
            {
                ["id"] = (int)issue["id"],
                ["description"] = issue["error_message"]?.DeepClone(),
                ["isSolved"] = solution != null,
                ["currentSolution"] = solution?.DeepClone()
            };
        }

        private static void AnswerJson(HttpListenerContext context, int status, JsonNode body)
        {
            Answer(context, status, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString()));
        }

        private static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            if (body != null)
            {
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            context.Response.Close();
        }
    }
}
