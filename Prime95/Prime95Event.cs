/*
 * Collects subscribers for two notifications: per-thread text output and a completion report
 * carrying eight result values. Each event's add and remove accessors combine or detach handlers
 * on a private delegate field, and each raise method calls every attached handler in the order
 * they were added.
 */
namespace Prime95
{
    public delegate void ThreadOutputDelegate(int ThreadNum, string Output);
    public delegate void ThreadCompletedDelegate(int s_size, int l_size, int s_it, int l_it, double s_best, double l_best, double s_weight, double score);
    public class Prime95Event
    {
        //Returns FFT Size and the Number of FFT iterations it did s_* = SmallFFt*, l_* = large FFT *
        private ThreadOutputDelegate output;
        public event ThreadOutputDelegate Prime95OutputEvent
        {
            add
            {
                output += value;
            }
            remove
            {
                output -= value;
            }
        }
        public void raise_Prime95OutputEvent(int ThreadNum, string OutPut)
        {
            // The field stays null until a handler is added, so this check turns raising with no
            // subscribers into a no-op instead of a NullReferenceException.
            if (output != null)
                output(ThreadNum, OutPut);
        }
        private ThreadCompletedDelegate completed;
        public event ThreadCompletedDelegate Prime95CompletedEvent
        {
            add
            {
                completed += value;
            }
            remove
            {
                completed -= value;
            }
        }
        public void raise_Prime95CompletedEvent(int s_size, int l_size, int s_it, int l_it, double s_best, double l_best, double s_weight, double  score)
        {
            // Every handler receives the same eight values, passed through unchanged from the
            // caller.
            if (completed != null)
                completed(s_size, l_size, s_it, l_it, s_best, l_best, s_weight, score);
        }
    }
}
