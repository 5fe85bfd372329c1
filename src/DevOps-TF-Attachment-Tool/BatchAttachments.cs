using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace DevOpsBatchAttachmentTool
{
    public partial class BatchAttachments
    {
        public static VssConnection _connection { get; set; }
        public string _source;
        public string _url;
        public string _personalAccessToken;
        public int TotalFiles {get;set;}
        public int AttachedItemCount { get; set; }
        public static WorkItemTrackingHttpClient _witClient { get; set; }
        public HashSet<string> _workItemIdsNotFound;

        /// <summary>
        /// Walks source recursively. A file is attached to the work item whose ID is the name of
        /// its parent folder, so C:\data\123\a.txt goes to item 123. Files whose parent folder name
        /// is not an integer are ignored.
        /// </summary>
        public void MatchWorkItem(string source)
        {
            //find file paths

            if (File.Exists(source))
            {
                TotalFiles = 1;
                
                if (Path.GetDirectoryName(source) != null)
                {
                    var dirName = new DirectoryInfo(Path.GetDirectoryName(source));                    
                    if (dirName.Parent != null)
                    {
                        var parentDir = dirName.Parent.ToString();
                        //prefix replaced for file assignation to user story
                        var fileLocation = Path.GetFullPath(source).Replace(parentDir, "");

                        // Removing the grandparent path leaves the parent folder as the first
                        // segment. For example, C:\data\123\a.txt minus C:\data gives \123\a.txt,
                        // and its first segment is 123.
                        string indentifyWorkItemId = fileLocation.TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0];
                        //check if valid number
                        if (int.TryParse(indentifyWorkItemId, out var workItemIdNumber))
                        {
                            //try to upload file
                            try
                            {
                                // Relations are expanded so that existing attachments can be
                                // checked before uploading.
                                var temporaryWorkItem =
                                    _witClient.GetWorkItemAsync(workItemIdNumber, expand: WorkItemExpand.Relations).GetAwaiter().GetResult();

                                // When no relations come back, the item's ID is recorded as
                                // unattachable and nothing is uploaded.
                                if (temporaryWorkItem.Relations == null)
                                {
                                    Console.WriteLine("Batch Attachments: targeted work item relations are not accessible due to permission or invalid target work item type, don't apply attachment.");
                                    _workItemIdsNotFound.Add(temporaryWorkItem.Id.ToString());
                                    return;
                                }

                                // A file is skipped when an AttachedFile relation with the same
                                // file name already exists, so a rerun adds no duplicates. Names
                                // are compared exactly, including case.
                                if (!temporaryWorkItem.Relations.Any(r => r.Rel == "AttachedFile" && r.Attributes["name"].ToString() == Path.GetFileName(source)))
                                {
                                    Console.WriteLine("Attaching...");
                                    UploadAttachment(source);
                                }
                                else
                                {
                                    Console.WriteLine("Skipped already attached file...");
                                }

                                // This counts both new attachments and files that were already
                                // attached.
                                AttachedItemCount++;
                            }
                            catch (VssServiceException ex)
                            {

                                // An error whose text contains TF401232 is treated as a missing
                                // work item and skipped. Any other service error ends the process
                                // with exit code 1, and later files are not processed.
                                if (ex.ToString().Contains("TF401232"))
                                {
                                    Console.WriteLine("no matching Id, skip");
                                    _workItemIdsNotFound.Add(indentifyWorkItemId);
                                }
                                else
                                {
                                    Console.WriteLine(ex.Message);
                                    Environment.Exit(1);
                                }
                            }
                        }
                    }
                }
            }
            if (Directory.Exists(source))
            {
                // Files in a folder are handled before its subfolders, depth first.
                var fileNames = Directory.GetFiles(source);
                if (fileNames.Length > 0)
                {
                    foreach (var fileName in fileNames)
                    {
                        MatchWorkItem(fileName);
                    }
                }

                var subDir = Directory.GetDirectories(source);
                if (subDir.Length > 0)
                {
                    foreach (var subChild in subDir)
                    {
                        MatchWorkItem(subChild);
                    }
                }
            }
        }

        /// <summary>
        /// Uploads the file, then links it to the work item in a second call; if linking fails, the
        /// upload stays unlinked. The parent folder name must be an integer, otherwise int.Parse
        /// throws.
        /// </summary>
        public void UploadAttachment(string source)
        {
            //work item id is the name of the folder that holds the file
            var workItemId = int.Parse(new DirectoryInfo(Path.GetDirectoryName(source)).Name);
            AttachmentReference attachment;
            // The stream is closed as soon as the upload finishes, before the work item update.
            using (var uploadStream = File.OpenRead(source))
            {
                attachment = _witClient.CreateAttachmentAsync(uploadStream, Path.GetFileName(source)).GetAwaiter().GetResult();
            }

            var patchDocument = new JsonPatchDocument
            {
                new JsonPatchOperation
                {
                    // The path /relations/- appends to the end of the relations list and keeps
                    // existing links.
                    Operation = Operation.Add,
                    Path = "/relations/-",
                    Value = new WorkItemRelation { Rel = "AttachedFile", Url = attachment.Url }
                }
            };
            _witClient.UpdateWorkItemAsync(patchDocument, workItemId).GetAwaiter().GetResult();
        }
    }
}
