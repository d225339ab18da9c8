/*
 * Keeps the latest socket message per browser process and turns it into document details and a
 * private flag. Messages arrive through DocumentExtension and go into two static LRU caches, one
 * keyed by process id and one by lowercased process name. Lookups try the id first, then the name.
 * Constructing a server replaces both caches, tries to bind a loopback port, and starts a
 * five-minute timer that retries binding until it succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentSocketServer
    {
        /// <summary>
        /// Maps a reported process name to the key its messages are cached under; the lookup
        /// lowercases first, so "Vivaldi-Bin" finds "vivaldi".
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>(){
                { "vivaldi-bin", "vivaldi" }
        };
        public static LruCache<int, BrowserMessage> DocumentCacheById { get; private set; }
        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        private int START_PORT = 43190;
        private WebSocketServer _server;

        public DocumentSocketServer()
        {
            DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(10));
            DocumentCacheById = new LruCache<int, BrowserMessage>(null, TimeSpan.FromMinutes(10));

            var timer = new System.Timers.Timer
            {
                AutoReset = true,
                Interval = TimeSpan.FromMinutes(5).TotalMilliseconds
            };
            // Start returns at once when a server already exists, so the timer only has an effect
            // while binding keeps failing.
            timer.Elapsed += this.OnTimer;
            timer.Start();
            this.Start();
        }

        public static DocumentInfo GetDocument(string processName, int processId)
        {
            BrowserMessage document = GetBrowserMessage(processName, processId);

            if (document == null)
                return null;

            return ToDocumentInfo(document);
        }

        private static DocumentInfo ToDocumentInfo(BrowserMessage e)
        {
            if (e.DocumentType == null)
            {
                return ToDocumentInfoWithUrl(e);
            }

            var documentType = e.DocumentType;
            // An explicit DocumentName wins; otherwise Document is used, and it goes through
            // UrlHelper only for the "browser" type.
            var documentName = e.DocumentName ?? UrlAsString(e.Document, documentType);

            if (documentName == null)
                return null;

            // Without an explicit group, one is derived from the name: the host for browser, the
            // last path part for folder (C:\Work\Reports gives Reports), otherwise the name
            // itself.
            String documentGroupName = e.DocumentGroup ?? UrlAsHost(documentName, documentType);

            return new DocumentInfo()
            {
                DocumentGroupName = documentGroupName,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = e.Title
            };
        }

        private static DocumentInfo ToDocumentInfoWithUrl(BrowserMessage e)
        {
            // This changes the cached message itself, so later lookups of the same entry take the
            // typed path directly.
            e.Document = e.Url;
            e.DocumentType = "browser";

            return ToDocumentInfo(e);
        }

        private static string UrlAsString(string input, string documentType)
        {
            if (documentType != "browser")
                return input;

            var uri = UrlHelper.ExtractUrl(input);

            if (uri == null)
                return null;

            return uri.ToString();
        }

        private static string UrlAsHost(string input, string documentType)
        {
            switch (documentType)
            {
                case "browser":
                    var uri = UrlHelper.ExtractUrl(input);

                    if (uri == null)
                        return null;

                    return uri.Host;
                case "folder":
                    return Path.GetFileName(input);
                default:
                    return input;
            }
        }

        /// <summary>
        /// Returns false only when a cached message explicitly says IsPrivate is false. A missing
        /// message or a missing flag counts as private.
        /// </summary>
        public static bool IsPrivate(string processName, int processId)
        {
            var document = GetBrowserMessage(processName, processId);

            if (document != null)
            {
                var isPrivate = document.IsPrivate;

                if (isPrivate.HasValue)
                    return isPrivate.Value;
            }

            // In case of tab reused between sessions
            return true;
        }

        private static BrowserMessage GetBrowserMessage(string processName, int processId)
        {
            var result = DocumentCacheById.GetValueOrDefault(processId);

            // The fallback lowercases the incoming name, maps it through _mapProcessNames if it is
            // listed, and lowercases the result again.
            if (result == null)
                result = DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());

            return result;
        }

        private void OnTimer(object sender, EventArgs e)
        {
            Start();
        }

        private void Start()
        {
            if (_server != null)
                return;

            // Tries ports 43190 to 43199 in order. A failed port is logged and _server cleared so
            // the next one is tried. If all ten fail, _server stays null for the timer to retry.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    _server = new WebSocketServer("ws://127.0.0.1:" + (START_PORT + i));
                    _server.Log.Level = LogLevel.Error;
                    // Sends the library's own error log lines to the application log.
                    _server.Log.Output = (e, s) => ApplicationLog.WriteError(new Exception(e.ToString()));
                    // Clients must connect to this path on the bound port.
                    _server.AddWebSocketService<DocumentExtension>("/ManicTimeOfficeExtension");
                    _server.Start();

                    ApplicationLog.WriteInfo("Plugins.Sockets, port found: " + (START_PORT + i));

                    break;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    _server = null;
                }
            }
        }
    }

    /// <summary>
    /// WebSocketSharp creates one of these per connected session; every session writes into the
    /// same static caches.
    /// </summary>
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Makes the handshake ignore any extensions the client requests.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // A message without an id is stored only under its lowercased name, and one with an id
            // only under that id. A later message for the same key replaces the earlier one.
            if (message.ProcessId == null)
            {
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
            }
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
        }
    }
}
