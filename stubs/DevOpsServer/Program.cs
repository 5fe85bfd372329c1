// Stand-in for an Azure DevOps server: keeps the work items named on its command line, upload
// names and relations in memory, and answers the tool's three REST calls. It checks no token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DevOpsServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Serve(args).GetAwaiter().GetResult();
        }

        public static async Task Serve(string[] args)
        {
            var workItems = args.Skip(1).ToDictionary(int.Parse, id => new JsonArray());
            var attachments = new Dictionary<string, string>();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{args[0]}/");
            listener.Start();
            Console.WriteLine("Stand-in Azure DevOps on http://localhost:{0}/", args[0]);
            while (true)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                var path = request.Url.AbsolutePath.TrimEnd('/');
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                JsonNode answer;
                if (request.HttpMethod == "POST" && path.EndsWith("/_apis/wit/attachments"))
                {
                    var url = $"{request.Url.GetLeftPart(UriPartial.Authority)}{path}/{Guid.NewGuid()}";
                    attachments[url] = request.QueryString["fileName"];
                    answer = new JsonObject { ["url"] = url };
                    Console.WriteLine("Stored upload {0} ({1} bytes)", attachments[url], body.Length);
                }
                else if (path.Contains("/_apis/wit/workitems/") && int.TryParse(path.Split('/').Last(), out var id)
                         && workItems.TryGetValue(id, out var relations))
                {
                    if (request.HttpMethod == "PATCH")
                    {
                        // Applies only operations whose path is /relations/- and ignores their op,
                        // whereas a real server also applies field and other operations in the
                        // patch.
                        foreach (var operation in JsonNode.Parse(Encoding.UTF8.GetString(body.ToArray())).AsArray()
                                     .Where(o => (string)o["path"] == "/relations/-"))
                        {
                            operation["value"]["attributes"] = new JsonObject { ["name"] = attachments[(string)operation["value"]["url"]] };
                            relations.Add(operation["value"].DeepClone());
                            Console.WriteLine("Work item {0}: added relation to {1}", id, operation["value"]["url"]);
                        }
                    }
                    answer = new JsonObject { ["id"] = id };
                    if (request.QueryString["$expand"] == "Relations")
                    {
                        answer["relations"] = relations.DeepClone();
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = new JsonObject { ["message"] = $"TF401232: Work item {path.Split('/').Last()} does not exist, or you do not have permissions to read it." };
                }
                var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }
    }
}
