/*
 * Shape of each JSON message taken from the socket. ProcessId and IsPrivate are nullable, so a
 * message can leave them out; that sends it to the name-keyed cache and makes the process count as
 * private.
 */
using System;

namespace Plugins.Socket
{
    public class BrowserMessage
    {
        public String ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public String Title { get; set; }
        public bool? IsPrivate { get; set; }
        public String Url { get; set; }
        public String DocumentType { get; set; }
        public String Document { get; set; }
        public String DocumentName { get; set; }
        public String DocumentGroup { get; set; }
    }
}
