using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace DevOpsBatchAttachmentTool.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AttachesEachFileToItsWorkItemOnceAndListsUnknownIds()
        {
            var items = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "items");
            foreach (var file in new[] { "101/spec.pdf", "101/plan.txt", "102/log.txt", "999/x.txt", "notes/n.txt" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(items, file)));
                File.WriteAllText(Path.Combine(items, file), file);
            }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Not awaited: Serve runs synchronously up to its first await, which comes after
            // listener.Start(), so the server is already listening when Run begins. Only 101 and
            // 102 exist on it, so 999 gets a 404.
            _ = DevOpsServer.Program.Serve(new[] { port.ToString(), "101", "102" });

            string Run(string folder)
            {
                var report = new StringWriter();
                // The three lines answer the tool's prompts in order, and a fresh writer per call
                // keeps each run's report separate.
                Console.SetIn(new StringReader($"{folder}\nhttp://localhost:{port}/\ntoken\n"));
                Console.SetOut(report);
                Program.Main(new string[0]);
                return report.ToString();
            }

            var first = Run(items);
            Assert.Equal(3, Regex.Matches(first, "Attaching...").Count);
            Assert.Contains("Total Files   : 3", first);
            Assert.Contains("Cannot attach (1) file(s):", first);
            Assert.Contains("File location: 999", first);

            // The same folder, given as a relative path this time, must still find all three files
            // already attached.
            var second = Run(Path.GetRelativePath(".", items));
            Assert.DoesNotContain("Attaching...", second);
            Assert.Equal(3, Regex.Matches(second, "Skipped already attached file...").Count);
        }
    }
}
