// Stand-in for the Azure DevOps client packages (not served here): the members the tool calls,
// over the work item REST API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssBasicCredential
    {
        public VssBasicCredential(string userName, string password)
        {
            Token = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        internal string Token { get; }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssServiceException : Exception
    {
        public VssServiceException(string message) : base(message) { }
    }

    public class VssConnection
    {
        private readonly Uri _baseUrl;
        private readonly VssBasicCredential _credential;

        public VssConnection(Uri baseUrl, VssBasicCredential credential)
        {
            _baseUrl = baseUrl;
            _credential = credential;
        }

        /// <summary>
        /// Creates a new client on every call, whereas the real VssConnection caches one client per
        /// type and hands it back again.
        /// </summary>
        public T GetClient<T>() => (T)Activator.CreateInstance(typeof(T), _baseUrl, _credential);
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    /// <summary>
    /// Only Add is defined here; the real Operation enum also has Remove, Replace, Move, Copy and
    /// Test.
    /// </summary>
    public enum Operation { Add }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation> { }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public enum WorkItemExpand { None, Relations }

    public class WorkItem
    {
        public int? Id { get; set; }
        public IList<WorkItemRelation> Relations { get; set; }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public class AttachmentReference
    {
        public string Url { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _http = new HttpClient();
        private readonly string _apis;

        public WorkItemTrackingHttpClient(Uri baseUrl, VssBasicCredential credential)
        {
            _apis = baseUrl.AbsoluteUri.TrimEnd('/') + "/_apis/wit/";
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credential.Token);
        }

        public Task<WorkItem> GetWorkItemAsync(int id, WorkItemExpand? expand = null) =>
            SendAsync<WorkItem>(HttpMethod.Get, $"workitems/{id}?$expand={expand}&", null);

        public Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, string fileName) =>
            SendAsync<AttachmentReference>(HttpMethod.Post, $"attachments?fileName={Uri.EscapeDataString(fileName)}&", new StreamContent(uploadStream));

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            var operations = document.Select(o => new { op = o.Operation.ToString().ToLowerInvariant(), path = o.Path, value = o.Value });
            var content = new StringContent(JsonSerializer.Serialize(operations, JsonOptions), Encoding.UTF8, "application/json-patch+json");
            return SendAsync<WorkItem>(HttpMethod.Patch, $"workitems/{id}?", content);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string request, HttpContent content)
        {
            var response = await _http.SendAsync(new HttpRequestMessage(method, _apis + request + "api-version=7.1") { Content = content });
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // Every failed status becomes a VssServiceException carrying the body's message
                // field, whereas the real client maps some statuses, such as 401, to other
                // exception types.
                throw new VssServiceException(JsonNode.Parse(body)?["message"]?.ToString());
            }
            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }
    }
}
