// Stand-in for the ConditionalConfigSync library: working, the event data of a refused sync (incoming data, or a local change).
using System;

namespace ConditionalConfigSync
{
    public class SyncRejectedEventArgs : EventArgs
    {
        public SyncRejectedEventArgs(bool incoming, string reason)
        {
            Incoming = incoming;
            Reason = reason;
        }

        public bool Incoming { get; }

        public string Reason { get; }
    }
}
