/*
 * Stores auto-tuning data in one database file under the data directory, using three tables:
 * progress events, sessions, and a key/value state table. Each public method opens its own adapter
 * in a using block, so no connection is held between calls; the only shared state is the file path
 * and the table names. Progress is converted to an all-string record before insert and parsed back
 * on read. The state table holds the current session id and the current state under fixed keys,
 * each replaced by delete-then-insert. The progress and session getters and GetCurrentState log
 * exceptions and return defaults, while CreateSession, UpdateSessionId, UpdateState and
 * GetCurrentSessionId let them reach the caller.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using BravaRex.Common;
using BravaRex.Common.Database;
using BravaRex.Core.Client.StressTesting;

#endregion

namespace BravaRex.Core.Client.AutoTuning
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification="Not extending that")]
    public class AutoTuneDb : IAutoTuneDb
    {
        /// <summary>
        /// Computed once when the type is first used, so every call opens the same file.
        /// </summary>
        private static readonly string databasePath = Path.Combine(FileSystemCommon.XtuDataDirectory, "AutoTuning.sdf");

        /// <summary>
        /// Holds key/value rows written by UpdateSessionId and UpdateState and read by the two
        /// current-value getters.
        /// </summary>
        private const string StateTable = "State";
        private const string SessionTable = "Session";
        private const string ProgressTable = "Progress";


        /// <summary>
        ///   Inserts the specified progress record into the database
        /// </summary>
        public void AddProgress(AutoTuneProgress progress)
        {
            try
            {
                // A fresh adapter per call, disposed at the end of the using block, so nothing
                // stays open between calls.
                using (var db = new SqlCompactAdapter(databasePath, false))
                {
                    // Enums and numbers become strings and EventTime becomes a round-trip string;
                    // ToAutoTuneProgress reverses this on read.
                    AutoTuneProgressRecord record = AutoTuneProgressRecord.FromAutoTuneProgress(progress);
                    db.Insert(record, ProgressTable);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and dropped, so the caller cannot tell that a progress row
                // was not stored.
                Log.LogError(ex, "Exception adding progress to the database");
            }
        }


        /// <summary>
        ///   Returns a list of progress updates with the specified session id
        /// </summary>
        public List<AutoTuneProgress> GetProgressBySessionId(string sessionId)
        {
            Contract.Assert(sessionId != null, "Session id cannot be null");

            try
            {
                using (var db = new SqlCompactAdapter(databasePath, false))
                {
                    // Filter columns and values are parallel arrays, so the name at index 0 pairs
                    // with the value at index 0.
                    var columnNames = new[] { "SessionId" };
                    var columnValues = new[] { (object)sessionId };

                    List<AutoTuneProgressRecord> records = db.Select<AutoTuneProgressRecord>(ProgressTable, columnNames, columnValues);

                    var returnList = new List<AutoTuneProgress>();
                    // Each row is parsed back to the struct. A row whose enum or number text does
                    // not parse throws inside the try, so the whole call returns an empty list
                    // rather than a partial one.
                    records.ForEach(p => returnList.Add(AutoTuneProgressRecord.ToAutoTuneProgress(p)));

                    return returnList;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception retrieving progress by session id: " + sessionId);
            }

            // Reached only after an exception; an empty list rather than null, so callers can
            // always enumerate the result.
            return new List<AutoTuneProgress>();
        }


        /// <summary>
        ///   Returns true if the specified session was successfully created
        /// </summary>
        public bool CreateSession(AutoTuneSession session)
        {
            Contract.Assert(session != null, "Auto tune session cannot be null in CreateSession");

            using (var db = new SqlCompactAdapter(databasePath, false))
            {
                // Reads the whole Session table and matches in memory, using ordinal string
                // equality on SessionId.
                List<AutoTuneSession> sessions = db.Retrieve<AutoTuneSession>(SessionTable);
                AutoTuneSession found = sessions.FirstOrDefault(p => p.SessionId == session.SessionId);

                if (found != null)
                {
                    // A duplicate id inserts nothing and returns false. There is no try here, so
                    // adapter exceptions reach the caller.
                    Log.LogError("Duplicate session creation attempt in database for id: " + session.SessionId);
                    return false;
                }

                db.Insert(session, SessionTable);

                return true;
            }
        }

        public AutoTuneSession GetSession(string sessionId)
        {
            try
            {
                using (var db = new SqlCompactAdapter(databasePath, false))
                {
                    List<AutoTuneSession> sessions = db.Retrieve<AutoTuneSession>(SessionTable);
                    // Returns null both when no session matches and, below, after an exception, so
                    // the caller cannot tell these cases apart.
                    return sessions.FirstOrDefault(p => p.SessionId == sessionId);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception attempting to retrieve session for id: " + sessionId);
            }

            return null;
        }

        /// <summary>
        ///   Updates the database with the id of the current session, enabling the client to resume the session if the application restarts.
        /// </summary>
        public void UpdateSessionId(string sessionId)
        {
            using (var db = new SqlCompactAdapter(databasePath, false))
            {
                // Delete the existing entry if it exists
                const string key = "CurrentSession";
                // Removing the old row first keeps one CurrentSession row. Without it,
                // GetCurrentSessionId's FirstOrDefault could return an older id.
                db.Delete<AutoTuneStateEntry>(StateTable, "Key", key);

                var currentSessionEntry =
                    new AutoTuneStateEntry
                    {
                        Key = key,
                        Value = sessionId
                    };

                // A null sessionId is stored as given; GetCurrentSessionId turns a null value into
                // an empty string.
                db.Insert(currentSessionEntry, StateTable);
            }
        }


        /// <summary>
        ///   Returns the session id for the currently tuned session, or an empty string if none was found.
        /// </summary>
        public string GetCurrentSessionId()
        {
            using (var db = new SqlCompactAdapter(databasePath, false))
            {
                List<AutoTuneStateEntry> records = db.Retrieve<AutoTuneStateEntry>(StateTable);
                AutoTuneStateEntry entry = records.FirstOrDefault(p => p.Key == "CurrentSession");

                // No stored row and a stored null value both yield string.Empty.
                if (entry == null)
                {
                    return string.Empty;
                }

                return entry.Value ?? string.Empty;
            }
        }


        /// <summary>
        ///   Updates the database with the state of the current session, enabling the client to resume the session if the application restarts.
        /// </summary>
        public void UpdateState(AutoTuneState state)
        {
            using (var db = new SqlCompactAdapter(databasePath, false))
            {
                // Delete the existing entry if it exists
                const string key = "CurrentState";
                // Same delete-then-insert as UpdateSessionId, here keeping a single CurrentState
                // row.
                db.Delete<AutoTuneStateEntry>(StateTable, "Key", key);

                // The state is stored by its enum name, for example AutoTuneState.None becomes
                // "None", which GetCurrentState parses back with Enum.Parse.
                var currentSessionEntry =
                    new AutoTuneStateEntry
                    {
                        Key = key,
                        Value = state.ToString()
                    };

                db.Insert(currentSessionEntry, StateTable);
            }
        }


        /// <summary>
        ///   Returns the state of the current session, or NONE if not found.
        /// </summary>
        public AutoTuneState GetCurrentState()
        {
            using (var db = new SqlCompactAdapter(databasePath, false))
            {
                try
                {
                    List<AutoTuneStateEntry> records = db.Retrieve<AutoTuneStateEntry>(StateTable);
                    AutoTuneStateEntry entry = records.FirstOrDefault(p => p.Key == "CurrentState");

                    if (entry == null)
                    {
                        Log.LogInformation("No current state found in Auto Tune DB");
                        return AutoTuneState.None;
                    }

                    Log.LogInformation("Value found for auto tune db: " + entry.Value ?? string.Empty);

                    // Enum.Parse throws on text that names no member; the catch below turns that
                    // into AutoTuneState.None.
                    return (AutoTuneState)Enum.Parse(typeof(AutoTuneState), entry.Value);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception retrieving auto-tune state");
                }
            }

            return AutoTuneState.None;
        }


        #region Nested type: AutoTuneProgressRecord

        /// <summary>
        /// The storage form of AutoTuneProgress. Every field except StepNumber is text, so its
        /// property names must match the Progress table columns used by Insert and Select.
        /// </summary>
        public class AutoTuneProgressRecord
        {
            public string State { get; set; }
            public string SessionId { get; set; }
            public string EventTime { get; set; }
            public string Message { get; set; }
            public string Step { get; set; }
            public int StepNumber { get; set; }
            public string TuningValue { get; set; }
            public string StressState { get; set; }
            public string Multiplier { get; set; }
            public string ControlId { get; set; }

            public static AutoTuneProgressRecord FromAutoTuneProgress(AutoTuneProgress progress)
            {
                return new AutoTuneProgressRecord
                {
                    SessionId = progress.SessionId,
                    Message = progress.Message,
                    State = progress.State.ToString(),
                    Step = progress.Step.ToString(),
                    StepNumber = progress.StepNumber,
                    EventTime = progress.EventTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                    TuningValue = progress.TuningValue.ToString(),
                    StressState = progress.StressState.ToString(),
                    Multiplier = progress.Multiplier.ToString(),
                    ControlId = progress.ControlId.ToString()
                };
            }


            public static AutoTuneProgress ToAutoTuneProgress(AutoTuneProgressRecord record)
            {
                Contract.Assert(record != null, "Progress record should not be null");
                // Code analysis does not trust the assertion above, so the null case is handled as well.
                if (record == null)
                {
                    // Thrown instead of a NullReferenceException so the failure carries a clear
                    // message; inside GetProgressBySessionId it is caught and logged like other
                    // errors.
                    throw new AutoTuneDbException("AutoTuneProgressRecord was null");
                }

                return new AutoTuneProgress
                {
                    SessionId = record.SessionId,
                    Message = record.Message,
                    EventTime = DateTime.Parse(record.EventTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
                    StepNumber = record.StepNumber,
                    State = (AutoTuneState)Enum.Parse(typeof(AutoTuneState), record.State),
                    Step = (AutoTuneStep)Enum.Parse(typeof(AutoTuneStep), record.Step),
                    StressState = (StressTestState)Enum.Parse(typeof(StressTestState), record.StressState),
                    TuningValue = Convert.ToDecimal(record.TuningValue),
                    Multiplier = Convert.ToDecimal(record.Multiplier),
                    ControlId = Convert.ToUInt32(record.ControlId)
                };
            }
        }

        #endregion

        #region Nested type: AutoTuneStateEntry

        /// <summary>
        /// One row of the State table. Key is "CurrentSession" or "CurrentState", and Value holds
        /// the session id or the state name.
        /// </summary>
        public class AutoTuneStateEntry
        {
            public string Key
            {
                get;
                set;
            }

            public string Value
            {
                get;
                set;
            }
        }

        #endregion

        /// <summary>
        /// Thrown by ToAutoTuneProgress when it is given a null record.
        /// </summary>
        [Serializable]
        public class AutoTuneDbException : Exception
        {
            public AutoTuneDbException(string message)
                : base(message)
            {
            }
        }
    }
}
