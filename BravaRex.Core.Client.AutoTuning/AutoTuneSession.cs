/*
 * A session row stored as-is in the Session table; CreateSession treats SessionId as unique.
 */
#region using

using System;

#endregion

namespace BravaRex.Core.Client.AutoTuning
{
    public class AutoTuneSession
    {
        public string SessionId { get; set; }
        public DateTime StartTime { get; set; }
        public string Target { get; set; }
        public int StressDuration { get; set; }
    }
}
