/*
 * Records tuning control changes and boot values in memory and saves them to a SQL Compact
 * database file. Write changes the in-memory list only after UnlockWriteChanges has been called;
 * while locked it returns DontCare and records nothing. LoadSettings fills both in-memory lists
 * from the database only when the stored hardware key equals the caller's key; otherwise both
 * lists become empty. CommitChanges rewrites the database from the change list, takes the boot
 * values from the tuning state it is given, and then writes a text log of the changes.
 * ClearChanges and RemoveChange work on memory only, so their effect reaches the file at the next
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

using BravaRex.Common;
using BravaRex.Common.Database;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.XtuApplication
{
    /// <summary>
    /// Write only records values in memory. The database is read by LoadSettings and written by
    /// CommitChanges.
    /// </summary>
    public class ApplicationPersistenceDevice : IHardwareAccessDevice, IAppPersistenceDevice
    {
        #region Fields

        /// <summary>
        /// Boot values read from the BootValues table. LoadSettings replaces this list as a whole,
        /// and the BootValues property only reads it.
        /// </summary>
        List<TuningSetting> bootValueCache = new List<TuningSetting>();
        /// <summary>
        /// Pending control changes, with one entry per control ID when the entries come from Write.
        /// CommitChanges writes this list to the PlatformSettings table.
        /// </summary>
        List<TuningSetting> controlValueCache = new List<TuningSetting>();
        /// <summary>
        /// Starts locked, so every Write before UnlockWriteChanges is ignored and answered with
        /// DontCare.
        /// </summary>
        bool writeChangesLocked = true;	

        #endregion

        #region Properties

        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return false; }
        }

        public bool PromiscuousListener
        {
            get { return true; }
        }

        public IEnumerable<TuningControlData> TuningControls
        {
            // The app persistence device acts as a promiscuous middle-man
            // between the presentation settings and the hardware.
            // As such, at the level of hardware access, it has no need to 
            // report available control data.
            get { return new List<TuningControlData>(); }
        }

        public IEnumerable<TuningProposal> PlatformChanges
        {
            // Builds a new TuningProposal for each cached change and materialises the list.
            // Callers get a snapshot that later Write or RemoveChange calls do not alter.
            get { return this.controlValueCache.Select(v => new TuningProposal { ControlId = v.ControlId, ProposedValue = v.Value }).ToList(); }
        }

        public IEnumerable<TuningProposal> BootValues
        {
            get { return this.bootValueCache.Select(v => new TuningProposal { ControlId = v.ControlId, ProposedValue = v.Value }).ToList(); }
        }

        static string PersistencePath
        {
            get { return Path.Combine(FileSystemCommon.XtuDataDirectory, "PerformanceSettings.sdf"); }
        }

        #endregion

        #region Methods

        public void LoadSettings(string hardwareKey)
        {
            Log.LogInformation("Loading Application Persistence settings from file {0} with hardware key of \"{1}\"", ApplicationPersistenceDevice.PersistencePath, hardwareKey);
            // The out argument is the field itself, so LoadPlatformSettings assigns bootValueCache
            // directly. On a key mismatch or any load error, both caches become empty lists, which
            // discards anything written before.
            this.controlValueCache = ApplicationPersistenceDevice.LoadPlatformSettings(ApplicationPersistenceDevice.PersistencePath, hardwareKey, out this.bootValueCache);
        }

        public void CommitChanges(string hardwareKey, IEnumerable<ProposableTuningControl> tuningState)
        {
            Contract.Assert(tuningState != null, "tuningState must not be null");
            Log.LogInformation("Comitting Changes to file {0} with hardware key of \"{1}\"", ApplicationPersistenceDevice.PersistencePath, hardwareKey);

            // Collect the boot values of the changed controls.  We will save those off in a separate table as they will not be cleared from the database
            // on ClearChanges because we have to retain that knownledge across different system boots in order to know what the underyling boot values are
            List<TuningSetting> bootValues = tuningState.Where(t => this.controlValueCache.Contains(s => s.ControlId == t.ControlId))
                                                        .Select(v => new TuningSetting { ControlId = v.ControlId, Value = v.AtBoot })
                                                        .ToList();

            // Only the cached changes are saved, and tuningState supplies only the AtBoot values.
            // SavePlatformSettings logs its failures without rethrowing them, so the caller of a
            // commit sees no error.
            ApplicationPersistenceDevice.SavePlatformSettings(ApplicationPersistenceDevice.PersistencePath, this.controlValueCache, hardwareKey, bootValues);
        }

        public void LockWriteChanges()
        {
            Log.LogInformation("Application persistence device locking write changes");
            this.writeChangesLocked = true;
        }

        public void UnlockWriteChanges()
        {
            Log.LogInformation("Application persistence device unlocking write changes");
            this.writeChangesLocked = false;
        }

        public void ClearChanges()
        {
            Log.LogInformation("Application persistence device clearing platform changes database");
            // Only memory is cleared. The database keeps its old rows until the next CommitChanges
            // rewrites the tables.
            this.controlValueCache.Clear();
        }

        public void RemoveChange(uint controlId)
        {
            Log.LogInformation("Application persistence device: change removal request for Control ID {0}", controlId.ControlIdToString());
            // Removes every entry with that ID. An ID that is not cached leaves the list
            // unchanged.
            this.controlValueCache.RemoveAll(v => v.ControlId == controlId);
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            Log.LogInformation("Application Persistence Write Control (Locked = {2}) {0} -> {1}", controlId.ControlIdToString(), value, this.writeChangesLocked);
            if (this.writeChangesLocked == false)
            {
                // Do an update of the value in a List, which when written, gets saved as an update to the database
                var setting = this.controlValueCache.FirstOrDefault(v => v.ControlId == controlId);

                // A new entry is added only for a control ID that is not yet cached; otherwise the
                // existing value is overwritten. For example, writing 40 and then 42 to one
                // control leaves one entry holding 42.
                if (setting == null)
                {
                    setting = new TuningSetting { ControlId = controlId, Value = value };
                    this.controlValueCache.Add(setting);
                }
                else
                {
                    setting.Value = value;
                }

                return WriteResult.Success;
            }

            return WriteResult.DontCare;
        }

        /// <summary>
        /// Replaces the whole stored state. All three tables are emptied before the key and the
        /// lists are inserted, so rows for controls that are no longer cached disappear.
        /// </summary>
        static void SavePlatformSettings(string settingsDatabase, List<TuningSetting> platformSettings, string hardwareKey, List<TuningSetting> bootValues)
        {
            try
            {
                using (SqlCompactAdapter adapter = new SqlCompactAdapter(settingsDatabase, false))
                {
                    // First step is to clean up any existing platform settings as upon save, the array contains everything.
                    adapter.ClearTable<TuningSetting>("PlatformSettings");
                    adapter.ClearTable<TuningSetting>("BootValues");

                    // Clear the hardware key and insert our new one
                    adapter.ClearTable<HardwareKey>("HardwareKey");
                    adapter.Insert<ApplicationPersistenceDevice.HardwareKey>(new HardwareKey { Key = hardwareKey }, "HardwareKey");

                    // Save off our new platform settings
                    foreach (var setting in platformSettings)
                    {
                        adapter.Insert<ApplicationPersistenceDevice.TuningSetting>(setting, "PlatformSettings");
                    }

                    // Save off our new boot value settings
                    foreach (var bootValue in bootValues)
                    {
                        adapter.Insert<ApplicationPersistenceDevice.TuningSetting>(bootValue, "BootValues");
                    }
                }

                // The text log is written only after the database step has finished without error.
                // Its own failure is caught separately, so it is never reported as a failed save.
                try
                {
                    // The file name carries the current tick count, so each commit creates a new
                    // file instead of overwriting an earlier one.
                    using (FileStream fs = new FileStream(Path.Combine(FileSystemCommon.XtuLogDataDirectory, string.Format("platformsettings-{0}.log", DateTime.Now.Ticks)), FileMode.Create))
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        foreach (TuningSetting setting in platformSettings)
                        {
                            // Writes one line per change, as control ID and value, and formats the
                            // value with the current culture.
                            sw.WriteLine(string.Format("{0},{1}", setting.ControlId, setting.Value));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Failed to write platform settings log file");
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to save platform setting values");
            }
        }

        static List<TuningSetting> LoadPlatformSettings(string settingsDatabase, string hardwareKey, out List<TuningSetting> bootValues)
        {
            try
            {
                using (SqlCompactAdapter adapter = new SqlCompactAdapter(settingsDatabase, false))
                {
                    // Single throws when the table holds no row or more than one. That exception
                    // reaches the catch below, which leads to empty lists.
                    var key = adapter.Retrieve<ApplicationPersistenceDevice.HardwareKey>("HardwareKey").Single();
                    // On a mismatch nothing is read from the tables, and execution falls through
                    // to the empty-list return.
                    if (key.Key != hardwareKey)
                    {
                        Log.LogInformation("Unrecognized hardware key in platform setting values: \"{0}\". Current Key is \"{1}\"", key.Key, hardwareKey);
                    }
                    else
                    {
                        bootValues = adapter.Retrieve<ApplicationPersistenceDevice.TuningSetting>("BootValues");
                        return adapter.Retrieve<ApplicationPersistenceDevice.TuningSetting>("PlatformSettings");
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to load persisted platform setting values");
            }

            bootValues = new List<TuningSetting>();
            return new List<TuningSetting>();
        }

        #endregion

        class HardwareKey
        {
            public string Key { get; set; }
        }

        class TuningSetting
        {
            public uint ControlId { get; set; }
            public decimal Value { get; set; }

            /// <summary>
            /// ToString and decimal.Parse both use the current culture. Text that decimal.Parse
            /// cannot read throws FormatException.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Used by reflection in the SqlCompactAdapter")]
            public string StringValue
            {
                get { return this.Value.ToString(); }
                set { this.Value = decimal.Parse(value); }
            }
        }
    }
}
