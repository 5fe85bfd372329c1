using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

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
        public HashSet<string> _cQdbidNotFound;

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
                        var fileLocation = source.Replace(parentDir, "");

                        string indentifyWorkItemId = fileLocation.TrimStart('\\').Split('\\')[0];
                        //check if valid number
                        if (int.TryParse(indentifyWorkItemId, out var workItemIdNumber))
                        {
                            //try to upload file
                            try
                            {
                                var temporaryWorkItem =
                                    _witClient.GetWorkItemAsync(workItemIdNumber).GetAwaiter().GetResult();

                                if (temporaryWorkItem.Relations == null)
                                {
                                    Console.WriteLine("Batch Attachments: targeted work item relations are not accessible due to permission or invalid target work item type, don't apply attachment.");
                                    _cQdbidNotFound.Add(temporaryWorkItem.Id.ToString());
                                    return;
                                }

                                if (temporaryWorkItem.Relations.Count == 0)
                                {
                                    Console.WriteLine("Attaching...");
                                    UploadAttachment(source);
                                }
                                else
                                {
                                    Console.WriteLine("Skipped already attached file...");
                                }

                                AttachedItemCount++;
                            }
                            catch (VssServiceException ex)
                            {

                                if (ex.ToString().Contains("TF401019: The Git repository with name or identifier"))
                                {
                                    Console.WriteLine("no matching Id, skip");
                                    _cQdbidNotFound.Add(indentifyWorkItemId);
                                }
                                else
                                {
                                    Environment.Exit(1);
                                }
                            }
                        }
                    }
                }
            }
            if (Directory.Exists(source))
            {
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
    }
}
