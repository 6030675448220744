namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// Checks the conditions that the code relies on.
    /// </summary>
    public static class Contract
    {
        /// <summary>
        /// Logs and throws when the condition does not hold.
        /// </summary>
        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Log.LogError("Assertion failed: {0}", message);
                throw new InvalidOperationException("Assertion failed: " + message);
            }
        }
    }
}
