/*
 * Prompts for a folder path, a project URL and a personal access token, then sets up a
 * BatchAttachments instance and its shared static connection and client before calling
 * MatchWorkItem on the folder. Afterwards it reports the attached count, lists each entry gathered
 * in the not-found set, and prints the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.VisualStudio.Services;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace DevOpsBatchAttachmentTool
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Console.Write("Indicate source of work item folder: \n");
            var source = Console.ReadLine();
            Console.Write("Indicate url of target project: \n");
            var url = Console.ReadLine();
            Console.Write("Indicate authorization token: \n");
            var authCode = Console.ReadLine();

            DateTime start = DateTime.Now;
            
               var iterations = new BatchAttachments();
               // ReadLine returns null only at end of input; in that case the field keeps whatever
               // default BatchAttachments gives it.
               if (source != null)
               {
                   iterations._source = source;                 
               }
               if (url != null)
               {
                   iterations._url = url;
               }
               if (authCode != null)
               {
                   iterations._personalAccessToken = authCode;
               }

               // The static connection and client must be set before MatchWorkItem runs; the token
               // is sent as the password with an empty user name.
               BatchAttachments._connection =
                    new VssConnection(new Uri(iterations._url), new VssBasicCredential(string.Empty, iterations._personalAccessToken));
               BatchAttachments._witClient = BatchAttachments._connection.GetClient<WorkItemTrackingHttpClient>();

               iterations._workItemIdsNotFound = new HashSet<string>();

               
               iterations.MatchWorkItem(iterations._source);
                              
               //show total files
               Console.WriteLine("Total Files   : " + iterations.AttachedItemCount);
               Console.WriteLine("\nCannot attach ({0}) file(s):", iterations._workItemIdsNotFound.Count);
               Console.WriteLine("===============================");

               foreach (var element in iterations._workItemIdsNotFound)
               {
                    Console.WriteLine("File location: {0}", element);
               }
            TimeSpan timeTaken = DateTime.Now.Subtract(start);
            // The m\:ss format shows only the minutes component, so a run of 1 h 2 m 5 s prints
            // 2:05.
            Console.WriteLine("TIme taken: " + timeTaken.ToString(@"m\:ss") + " minutes");

        }


    }  
    
}
