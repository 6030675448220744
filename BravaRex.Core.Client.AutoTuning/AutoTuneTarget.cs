using System.Collections.Generic;

namespace BravaRex.Core.Client.AutoTuning
{
    public enum AutoTuneTarget
    {
        None = 0,
        /// <summary>
        /// Turbo is 1 and ReferenceClock 2 by position, so reordering changes their values.
        /// </summary>
        Turbo,
        ReferenceClock
    };

    //
    // Different steps auto tune can go through
    //
    public enum AutoTuneStep: int
    {
        None = 0, // default; when there is no pending auto tune session or auto tune session is cleared
        /// <summary>
        /// Steps after None take 1, 2, 3 in declaration order, so inserting one mid-list renumbers
        /// every step after it.
        /// </summary>
        Starting,
        Applying,          
        Stressing,
        Complete        
    };

    public interface IAutoTuneDb
    {
        AutoTuneState GetCurrentState();

        string GetCurrentSessionId();
        void UpdateSessionId(string sessionId);
        void UpdateState(AutoTuneState state);                

        void AddProgress(AutoTuneProgress progress);        

        bool CreateSession(AutoTuneSession session);
        AutoTuneSession GetSession(string sessionId);
        List<AutoTuneProgress> GetProgressBySessionId(string sessionId);
    }

    public delegate void StressProgressHandler(string sessionId, int step, int elapsedTime, int totalTime);
}
