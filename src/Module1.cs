/*
 * Console host that creates every [Plugin] type in this assembly with one shared ServiceRegistry,
 * then resolves the document retriever and status provider those plug-ins registered. Each
 * well-formed input line is queried against both services and the result printed. Malformed lines
 * get a usage hint.
 */
using System;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

internal class Module1
{
    // Does the host's part: loads the plug-ins, then asks them about each "<processName> <processId>" line of standard input.
    private static void Main()
    {
        var registry = new ServiceRegistry();
        // Each plugin type needs a constructor taking the registry, and it registers its services
        // there, so both Resolve calls must come after this loop.
        foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsDefined(typeof(PluginAttribute))))
            Activator.CreateInstance(type, registry);

        var retriever = registry.Resolve<IDocumentRetreiver>();
        var statusProvider = registry.Resolve<IApplicationStatusProvider>();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ');
            int processId;
            // "chrome 1234" gives two parts; a double space or a missing id gives a different
            // count or a non-number, so the usage text is printed.
            if (parts.Length != 2 || !int.TryParse(parts[1], out processId))
            {
                Console.WriteLine("Type: <processName> <processId>");
                continue;
            }

            var status = statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = parts[0], ProcessId = processId }, IntPtr.Zero);
            var document = retriever.GetDocument(new ApplicationInfo { ProcessName = parts[0], ProcessId = processId });
            Console.WriteLine(document == null
                ? status + " (no document)"
                : String.Join(" | ", status, document.DocumentType, document.DocumentGroupName, document.DocumentName, document.Title));
        }
    }
}
