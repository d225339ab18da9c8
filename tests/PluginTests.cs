/*
 * Tests the plug-in through the same interfaces the host resolves. A shared fixture registers the
 * plug-in once into a ServiceRegistry and gives every test its document retriever and status
 * provider. One test sends messages over a real WebSocket on the loopback port. The others write
 * straight into DocumentSocketServer's static caches, keyed by process id and by process name.
 * Because those caches are shared by all tests, each test uses its own ids and names.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

namespace Plugins.Socket.Tests
{
    public class PluginFixture
    {
        public IDocumentRetreiver Retriever { get; }
        public IApplicationStatusProvider StatusProvider { get; }

        public PluginFixture()
        {
            var registry = new ServiceRegistry();
            // Resolve below uses the registry's dictionary indexer, so it throws if the
            // constructor did not register either interface.
            new PluginRegistrator(registry);
            Retriever = registry.Resolve<IDocumentRetreiver>();
            StatusProvider = registry.Resolve<IApplicationStatusProvider>();
        }
    }

    public class PluginTests : IClassFixture<PluginFixture>
    {
        private readonly PluginFixture _plugin;

        public PluginTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        private DocumentInfo Document(string processName, int processId)
        {
            return _plugin.Retriever.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
        }

        private ApplicationStatus? Status(string processName, int processId)
        {
            return _plugin.StatusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, IntPtr.Zero);
        }

        private static void AssertDocument(DocumentInfo document, string type, string group, string name, string title)
        {
            Assert.NotNull(document);
            // Comparing all four fields as one array makes a failure show every mismatch at once.
            Assert.Equal(new[] { type, group, name, title }, new[] { document.DocumentType, document.DocumentGroupName, document.DocumentName, document.Title });
        }

        [Fact]
        public void MessagesSentOverTheSocketAnswerTheHost()
        {
            using (var socket = new WebSocket("ws://127.0.0.1:43190/ManicTimeOfficeExtension"))
            {
                socket.Connect();
                socket.Send("{\"ProcessName\":\"Firefox\",\"Url\":\"https://example.com/a\",\"Title\":\"A\",\"IsPrivate\":false}");
                socket.Send("{\"ProcessName\":\"files\",\"ProcessId\":4242,\"DocumentType\":\"folder\",\"Document\":\"/home/u/reports\",\"Title\":\"R\",\"IsPrivate\":true}");

                // The loop polls every 20 ms, for at most 10 seconds, for the message sent last,
                // instead of sleeping for a fixed time; if that message never shows up, the
                // assertions below fail.
                var watch = Stopwatch.StartNew();
                while (Document("files", 4242) == null && watch.Elapsed < TimeSpan.FromSeconds(10))
                    Thread.Sleep(20);
            }

            // The first message had no process id and a capitalised name, so it is found by name
            // regardless of case; its group is the URL's host. The second is found by id 4242
            // despite another name, and a folder's group is its last path segment.
            AssertDocument(Document("firefox", 1), "browser", "example.com", "https://example.com/a", "A");
            AssertDocument(Document("other", 4242), "folder", "reports", "/home/u/reports", "R");
            Assert.Equal(ApplicationStatus.Normal, Status("firefox", 1));
            Assert.Equal(ApplicationStatus.Private, Status("other", 4242));
        }

        [Fact]
        public void ProcessIsFoundByIdFirstThenByNameInAnyCase()
        {
            DocumentSocketServer.DocumentCacheByProcessName["vivaldi"] = new BrowserMessage { Url = "https://vivaldi.example/", Title = "V" };
            DocumentSocketServer.DocumentCacheByProcessName["editor"] = new BrowserMessage { DocumentType = "file", Document = "by name" };
            DocumentSocketServer.DocumentCacheById[5151] = new BrowserMessage { DocumentType = "file", Document = "by id" };

            // The name VIVALDI-BIN only contains the cached key, and the test expects it to match
            // anyway; for the same name, the id 5151 wins over the name match.
            Assert.Equal("V", Document("VIVALDI-BIN", 1).Title);
            Assert.Equal("by name", Document("Editor", 1).DocumentName);
            Assert.Equal("by id", Document("Editor", 5151).DocumentName);
        }

        [Fact]
        public void GroupAndNameFollowTheDocumentType()
        {
            DocumentSocketServer.DocumentCacheById[6001] = new BrowserMessage { DocumentType = "folder", Document = "/data/photos" };
            DocumentSocketServer.DocumentCacheById[6002] = new BrowserMessage { DocumentType = "excel", Document = "book.xlsx" };
            DocumentSocketServer.DocumentCacheById[6003] = new BrowserMessage { DocumentType = "word", Document = "a.docx", DocumentName = "Report", DocumentGroup = "Work" };
            DocumentSocketServer.DocumentCacheById[6004] = new BrowserMessage { Url = "http://", Title = "No page" };

            // Without DocumentGroup, the group is the folder's last segment or the whole excel
            // value; explicit DocumentName and DocumentGroup are used as given, and Title stays
            // null when it is not sent.
            AssertDocument(Document("x", 6001), "folder", "photos", "/data/photos", null);
            AssertDocument(Document("x", 6002), "excel", "book.xlsx", "book.xlsx", null);
            AssertDocument(Document("x", 6003), "word", "Work", "Report", null);
            Assert.Null(Document("x", 6004));
        }

        [Fact]
        public void ProcessIsPrivateUnlessItsMessageSaysOtherwise()
        {
            DocumentSocketServer.DocumentCacheById[7001] = new BrowserMessage { Url = "https://example.org/" };

            // A process with nothing cached (7000) counts as private, and so does one whose
            // message never sets IsPrivate.
            Assert.Equal(ApplicationStatus.Private, Status("silent", 7000));
            Assert.Equal(ApplicationStatus.Private, Status("x", 7001));
        }
    }
}
