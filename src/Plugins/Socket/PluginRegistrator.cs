/*
 * Plug-in entry point that registers a document retriever and a status provider, both backed by
 * DocumentSocketServer's static caches. Creating the retriever builds the server, which starts
 * listening. The status provider reads the same statics, so it only sees messages once a retriever
 * has been constructed.
 */
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;

namespace Plugins.Socket
{
    [Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new SocketDocumentRetreiver());
            serviceRegistry.RegisterInstance<IApplicationStatusProvider>(new SocketStatusProvider());
        }
    }

    public class SocketDocumentRetreiver : IDocumentRetreiver
    {
        private DocumentSocketServer _server;

        public SocketDocumentRetreiver()
        {
            _server = new DocumentSocketServer();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return DocumentSocketServer.GetDocument(application.ProcessName, application.ProcessId);
        }
    }

    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            // Private also when nothing is cached for the process, because IsPrivate defaults to
            // true.
            if (DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId))
                return ApplicationStatus.Private;

            return ApplicationStatus.Normal;
        }
    }
}
