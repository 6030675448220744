using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BravaRex.Common;
using BravaRex.Core.Client;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon.DataClasses;

namespace Xtu3ServiceLayer
{
    /// <summary>
    /// This class implements the IPerfTuneModel Interface, and allows
    /// clients to send Perf Tuning requests to the Performance Tuning
    /// Service.
    /// </summary>
    public class Xtu3PerfTuneModel : IPerfTuneModel
    {
        #region [Members]
        private ITuningConnection connection;

        private string expectedApplyPath = Path.Combine(BravaRex.Common.FileSystemCommon.XtuTempDirectory, "expected_apply.txt");

        public class PendingApplyItem
        {
            public uint Id { get; set; }
            public string Value { get; set; }
        }
        #endregion

        #region [Private Fields]
        private List<TuningControl> tuningControls = new List<TuningControl>();
        #endregion

        #region [Constructors]
        /// <summary>
        /// This version of the constructor is really only provided for POSH diagnostics.
        /// 
        /// Everything should be going through the version of the constructor, so that
        /// the ClientLibrary warning callback can be set for detecting SMBus issues.
        /// </summary>
        /// <param name="directConnect"></param>
        public Xtu3PerfTuneModel(bool directConnect)
            : this(directConnect, IoC.Resolve<IClientLibrary>())
        {
        }

        /// <summary>
        /// Constructor that requires a clientLibrary object
        /// </summary>
        /// <param name="directConnect"></param>
        /// <param name="clientLibrary"></param>
        public Xtu3PerfTuneModel(bool directConnect, IClientLibrary clientLibrary)
        {
            connection = clientLibrary.Tuning;
            this.tuningControls = GetCurrentControls();

            this.InvalidApplyIds = CheckPendingApply();

            //Setup events
            connection.OnProposeChanges += new ProposeChangesDelegate(this.OnProposeChanges);
            connection.OnApplyChanges += new Action(this.OnApplyChanges);
        }
        #endregion

        #region [IPerfTuneModel]
        /// <summary>
        /// Fires when the state of the system changes
        /// </summary>
        public event Action OnStateChanged;

        /// <summary>
        /// Returns a list of xmp profiles and their items
        /// </summary>
        /// <returns></returns>
        public List<XmpProfile> GetXmpProfiles()
        {
            List<XmpProfile> profiles = new List<XmpProfile>();
            var xmpProfiles = connection.GetXmpProfiles();
            if (xmpProfiles != null)
            {
                foreach (List<ClientTuningProposal> rawProfile in xmpProfiles)
                {
                    XmpProfile profile = new XmpProfile();
                    profiles.Add(profile);
                    foreach (var rawItem in rawProfile)
                    {
                        profile.Items.Add(new XmpProfile.XmpItem()
                        {
                            Id = rawItem.Id.ToString(CultureInfo.InvariantCulture),
                            Value = rawItem.Value
                        });
                    }
                }
            }
            return profiles;
        }

        /// <summary>
        /// Returns a list of drive controls
        /// </summary>
        /// <returns></returns>
        public List<Drive> GetDrives()
        {
            List<Drive> driveList = new List<Drive>();
            var rawDriveList = connection.GetDrives();
            if (rawDriveList != null)
            {
                foreach (var rawDrive in rawDriveList)
                {
                    driveList.Add(new Drive(rawDrive.DriveModel, rawDrive.SerialNum, rawDrive.FirmwareRev, rawDrive.ControlCode));
                }
            }
            return driveList;
        }

        /// <summary>
        /// Gets the controls
        /// </summary>
        /// <returns></returns>
        public List<TuningControl> GetAllControls()
        {
            return this.tuningControls;
        }

        /// <summary>
        /// Loads the controls
        /// </summary>
        /// <returns></returns>
        public bool LoadControls()
        {
            return true;
        }

        /// <summary>
        /// Gets whether a profile (txt) is valid or not
        /// </summary>
        /// <param name="profile"></param>
        /// <returns></returns>
        public bool IsValidProfile(TuningProfile profile)
        {
            try
            {
                foreach (TuningItem curItem in profile.ProposedValues)
                {
                    uint id = Convert.ToUInt32(curItem.ControlId);
                    TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.ControlId);
                    if (control != null && control.IsSettable)
                    {
                        if (!this.IsValidValue(control, curItem.ProposedValue))
                            return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Proposes a single change. 
        /// </summary>
        /// <param name="control">Control to change</param>
        /// <param name="newValue">The new value of the control</param>
        /// <param name="newProfile"></param>
        /// <returns></returns>
        public bool ProposeChange(TuningControl control, TuningValue newValue, out TuningProfile newProfile)
        {
            TuningProfile tempProfile = new TuningProfile();
            //Create bootValue dictionary and add it to the profile
            TuningItem item = new TuningItem(control.Id, newValue, true);

            tempProfile.ProposedValues.Add(item);
            bool b;
            return this.ProposeChange(tempProfile, out newProfile, out b);
        }

        /// <summary>
        /// Processes a set of changes
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="newProfile"></param>
        /// <param name="containsInvalidItems"></param>
        /// <returns></returns>
        public bool ProposeChange(TuningProfile profile, out TuningProfile newProfile, out bool containsInvalidItems)
        {
            containsInvalidItems = false;

            List<ClientTuningProposal> proposedValuesList = new List<ClientTuningProposal>();
            foreach (TuningItem curItem in profile.ProposedValues)
            {
                UInt32 id = Convert.ToUInt32(curItem.ControlId);
                ClientTuningProposal proposal = new ClientTuningProposal { Id = id, Value = curItem.ProposedValue.Value };
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.ControlId);
                if (control != null && control.IsSettable)
                {
                    proposedValuesList.Add(proposal);
                }
            }

            bool requiresReboot = false;
            newProfile = new TuningProfile();

            List<ClientTuningProposalResult> resultedProposals;
            if (this.connection.ProposeChange(proposedValuesList, out resultedProposals, out requiresReboot))
            {
                //Process the Proposed Value Result. 
                newProfile.RebootRequired = requiresReboot;
                newProfile.ProposedValues = new List<TuningItem>();

                if (resultedProposals != null)
                {
                    foreach (ClientTuningProposalResult curItem in resultedProposals)
                    {
                        TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());
                        if (control == null)
                        {
                            Log.LogError("Unable to find control from proposal result for id: " + curItem.Id);
                            continue;
                        }

                        //Create TuningValue object and format as needed
                        TuningValue tuningValue = CreateTuningValue(curItem.Value, control.Units, control.Enumeration, control.Ratio, control.TrailLength);
                        control.ProposedValue = tuningValue;
                        newProfile.ProposedValues.Add(new TuningItem(curItem.Id.ToString(), tuningValue, curItem.Enabled));
                    }
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Calls apply on the proposed changes bringing the system to the proposed state
        /// </summary>
        /// <param name="forceRestart"></param>
        /// <param name="activeProfile"></param>
        /// <returns></returns>
        public bool Apply(bool forceRestart, out TuningProfile activeProfile)
        {
            activeProfile = null;

            bool requiresReboot = connection.ApplyChanges(forceRestart);

            var activeControlList = connection.GetAvailableControls();
            foreach (var curControl in activeControlList)
            {
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curControl.Id.ToString());
                // ActiveControlList must contain every control that is in the this.controlList (valid semantic controls)
                if (control != null)
                {
                    //Update the Active values
                    if (curControl.ActiveValue != control.ActiveValue.Value)
                    {
                        control.ActiveValue = CreateTuningValue(curControl.ActiveValue, control.Units, control.Enumeration, control.Ratio, control.TrailLength);
                    }
                }
                else
                {
                    Log.LogError("Unable to find control after apply for id: " + curControl.Id);
                }
            }

            //Fire message to know apply has changed
            if (OnStateChanged != null)
                OnStateChanged();

            activeProfile = this.GetActiveProfile();
            return requiresReboot;
        }

        public void DiscardChanges(out TuningProfile newProfile)
        {
            newProfile = new TuningProfile();
            List<ClientTuningProposalResult> resultedProposals = connection.DiscardChanges();

            foreach (ClientTuningProposalResult curItem in resultedProposals)
            {
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());
                if (control != null)
                {
                    if (control.IsRebootRequired)
                    {
                        newProfile.RebootRequired = true;
                    }

                    //Create TuningValue object and format as needed
                    TuningValue tuningValue = CreateTuningValue(curItem.Value,
                                                                control.Units,
                                                                control.Enumeration,
                                                                control.Ratio,
                                                                control.TrailLength);
                    control.ProposedValue = tuningValue;

                    newProfile.ProposedValues.Add(new TuningItem(curItem.Id.ToString(), tuningValue, curItem.Enabled));
                }
            }
        }

        private static TuningValue CreateTuningValue(decimal value, string units, string enumeration, decimal ratio, uint trailLength)
        {
            // correctly scale the value - client will send reduced value; the auto value stays as it is
            if (ratio != 0 && value != Decimal.MaxValue)
                value *= ratio;

            string display = value.ToString("G29");

            if (ratio != 0)
            {
                // our formula returned a whole number when by dividing 1/ratio,
                // making it a good divisor, need to convert now to floating
                // point to display value correctly; since these values were
                // calculated we will assume that they have no trail length
                display = value.ToString("F3");
            }
            else
            {
                // need to always round to trail length unless value
                // has no floating point, must use custom format to
                // do this properly as a straight "F3" will always round
                // to three decimal places
                display = value.ToString("F" + trailLength.ToString());
            }

            // correctly display auto value    
            if (value == Decimal.MaxValue)
            {
                display = "Auto";
            }
            else if (enumeration != null && enumeration.Contains("|"))
            {
                // if the control has an enumeration, then display the corresponding value
                string[] enumValues = enumeration.Split('|');
                if (value >= 0 && value < enumValues.Length)
                {
                    display = enumValues[(int)value];
                }
            }
            else if (units != null && units.Length > 0)
            {
                // need to factor in units, until we remove that from the UI
                // as the actual controls values will have this information
                display = display + " " + units;
            }

            return new TuningValue() { Value = value, Display = display };
        }

        /// <summary>
        /// Call reboot to force an immediate boot
        /// </summary>
        public void Reboot()
        {
            try
            {
                // correctly wrote out these values so that an apply can still happen on the next boot
                var controls = connection.GetAvailableControls();

                var proposedControls = from p in controls
                                       where p.ProposedValue != p.BootValue &&
                                            p.Enabled == true &&
                                            p.ReadOnly == false
                                       select p;

                var itemsToXml = new List<PendingApplyItem>();
                foreach (var control in proposedControls)
                {
                    itemsToXml.Add(new PendingApplyItem { Id = control.Id, Value = control.ProposedValue.ToString() });

                    Log.LogInformation("Proposal contained id: " + control.Id + " Proposed Value: " + control.ProposedValue + " Active Value: " + control.ActiveValue + " Boot Value: " + control.BootValue);
                }

                var serializer = new PipeSerializer<PendingApplyItem>();
                string fileData = serializer.SerializeToPipes(itemsToXml);
                using (StreamWriter writer = File.CreateText(expectedApplyPath))
                {
                    writer.Write(fileData);
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred trying to write out pending apply");
            }

            connection.Restart();
            return;
        }

        /// <summary>
        /// Returns a profile that represents what has been proposed by the user
        /// </summary>
        /// <returns></returns>
        public TuningProfile GetProposedProfile()
        {
            Contract.Assert(this.tuningControls != null, "tuningControls list should not be null.");

            TuningProfile profile = new TuningProfile();
            profile.ProposedValues = new List<TuningItem>();

            foreach (TuningControl control in this.tuningControls)
            {
                TuningItem item = new TuningItem(control.Id, control.ProposedValue, control.IsEnabled);
                profile.ProposedValues.Add(item);
            }
            return profile;
        }

        /// <summary>
        /// Returns a profile that corresponds to what the system believes is actively set
        /// </summary>
        /// <returns></returns>
        public TuningProfile GetActiveProfile()
        {
            Contract.Assert(this.tuningControls != null, "tuningControls must not be null.");

            TuningProfile profile = new TuningProfile();
            var controls = this.GetCurrentControls();
            profile.ProposedValues = new List<TuningItem>();

            foreach (TuningControl control in controls)
            {
                TuningItem item = new TuningItem(control.Id, control.ActiveValue, control.IsEnabled);
                profile.ProposedValues.Add(item);
            }
            return profile;
        }
        #endregion

        #region [Private Methods]
        /// <summary>
        /// Build the list of controls.
        /// </summary>
        /// <returns></returns>
        private List<TuningControl> GetCurrentControls()
        {
            List<TuningControl> controlTuningList = new List<TuningControl>();

            var controlList = connection.GetAvailableControls();
            foreach (var control in controlList)
            {
                var tuningControl = this.CreateControl(control);
                if (tuningControl != null)
                {
                    Log.LogInformation("Found control: " + control.Name);
                    controlTuningList.Add(tuningControl);
                }
            }

            return controlTuningList;
        }

        /// <summary>
        /// Returns a concrete TuningControl from the control.
        /// </summary>
        /// <param name="control">Unprocessed Tuning Control returned from the service</param>
        /// <returns></returns>
        private TuningControl CreateControl(ClientTuningControl control)
        {
            try
            {
                TuningControl newControl = new TuningControl();

                newControl.Id = control.Id.ToString();
                var units = control.Units;
                var enumeration = control.Enumeration;
                newControl.Units = control.Units;
                newControl.Enumeration = control.Enumeration;
                newControl.Ratio = control.Ratio;
                // track the maximum number of decimal places per control so
                // that we can correctly format any output
                if (control.SupportedValues != null && control.SupportedValues.Count > 0)
                {
                    newControl.TrailLength = control.SupportedValues.Select(p => DetermineNumDecimalPlaces(p, 8)).Max();
                }

                newControl.ActiveValue = CreateTuningValue(control.ActiveValue, units, enumeration, control.Ratio, newControl.TrailLength);
                newControl.ProposedValue = CreateTuningValue(control.ProposedValue, units, enumeration, control.Ratio, newControl.TrailLength);
                newControl.BootValue = CreateTuningValue(control.BootValue, units, enumeration, control.Ratio, newControl.TrailLength);
                newControl.DefaultValue = CreateTuningValue(control.DefaultValue, units, enumeration, control.Ratio, newControl.TrailLength);
                newControl.Category = control.Category;
                newControl.ShowDisabled = (control.ShowDisabled != null && control.ShowDisabled.Equals("true")) ? true : false;
                newControl.Name = control.Name;

                //Make sure these are valid
                if (newControl.Name.Trim() == string.Empty ||
                    newControl.Category.Trim() == string.Empty)
                {
                    return null;
                }

                switch (control.ControlType)
                {
                    case "Range":
                        newControl.ControlType = ControlType.Range;
                        break;
                    case "Toggle":
                        newControl.ControlType = ControlType.Toggle;
                        break;
                    case "ReadOnly":
                        newControl.ControlType = ControlType.ReadOnly;
                        break;
                    case "DriveRange":
                        newControl.ControlType = ControlType.DriveRange;
                        break;
                }

                // Our only "force" action for rebooting, a false "requiresReboot" means we
                // should show the button to "Force Reboot" for any control that is currently
                // pending a boot.  This should mean no controls will get "ErrorApply" state
                if (!control.RequiresReboot && control.Id == ControlId.BclkFreq)
                {
                    newControl.AllowForceReboot = true;
                }
                newControl.TuningOrder = control.CategoryOrder;
                newControl.Description = control.Description;
                newControl.IsDisplayedInDap = true;

                newControl.IsEnabled = control.Enabled;
                newControl.IsSettable = !control.ReadOnly;
                newControl.IsRebootRequired = control.RequiresReboot;

                newControl.PossibleValues = new List<TuningValue>();
                (control.SupportedValues ?? new List<decimal>()).ForEach(p => newControl.PossibleValues.Add(CreateTuningValue(p, units, enumeration, control.Ratio, newControl.TrailLength)));

                // safety check that any on/off control has exactly two posssible values set for it.
                if (newControl.ControlType == ControlType.Toggle &&
                    control.SupportedValues.Count != 2)
                {
                    int num = 0;
                    if (control.SupportedValues != null)
                    {
                        num = control.SupportedValues.Count;
                    }
                    Log.LogError(String.Format("On off control did not have 2 values. Id: {0}, Values Found: {1}", control.Id, num));
                    return null;
                }

                return newControl;
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Unknown exception creating control");
                return null;
            }
        }

        /// <summary>
        /// Determines the number of decimal places in a given decimal value, up to
        /// the number of decimal places specified in the maximum.
        /// 
        /// d = 36.0    => 0
        /// d = 36.1    => 1
        /// d = 36.10   => 1
        /// d = 36.12   => 2
        /// d = 36.123  => 3
        /// d = 36.1234 => 4, 5, 6, 7 or 8
        /// </summary>
        /// <param name="d">value</param>
        /// <param name="max">maximum number of decimal places allowed</param>
        /// <returns></returns>
        static UInt32 DetermineNumDecimalPlaces(decimal d, int max)
        {
            // the auto value is represented as the maximum decimal value,
            // we return zero for this value, so as not to mess up calculations at a
            // later stage
            if (d == Decimal.MaxValue)
                return 0;

            // get the number of decimal places to the precision specified
            decimal r = (decimal)Math.Pow(10, max);
            // shift the value up
            d = d * r;
            // chop off the fractional part of the decimal
            d = Decimal.Truncate(d);
            // shift the value back down
            d = d / r;

            // get the fractional part as an integer number
            UInt32 i = (UInt32)(Decimal.GetBits(d)[3]);
            // right shift the fractional part to the right
            // number of places to give us trail length,
            // this number is from data documentation spec.
            return (i & 0x00FF0000) >> 16;
        }

        /// <summary>
        /// Return the list of uint32 ids that still do not match the expected apply file
        /// </summary>
        /// <returns></returns>
        private List<UInt32> CheckPendingApply()
        {
            List<UInt32> unappliedControlIds = new List<uint>();

            // Check if the file exists
            if (System.IO.File.Exists(this.expectedApplyPath) == false)
            {
                Log.LogInformation("No expected apply found, skipping checK");
                return unappliedControlIds;
            }

            try
            {
                string fileData;
                using (StreamReader reader = File.OpenText(this.expectedApplyPath))
                {
                    fileData = reader.ReadToEnd();
                    var serializer = new PipeSerializer<PendingApplyItem>();
                    var itemsFromXml = serializer.DeserializeFromPipes(fileData);

                    if (itemsFromXml == null)
                    {
                        Log.LogError("Deserializing expected apply file yielded a null result");
                        return unappliedControlIds;
                    }

                    foreach (PendingApplyItem curItem in itemsFromXml)
                    {
                        Log.LogInformation(string.Format("Checking pending apply for "));
                        TuningControl control = this.tuningControls.FirstOrDefault(p => p.Id == curItem.Id.ToString());
                        if (control == null)
                        {
                            Log.LogError("Unable to find expected control when checking apply, id: " + curItem.Id);
                        }
                        else
                        {
                            decimal value;
                            if (decimal.TryParse(curItem.Value, out value))
                            {
                                if (control.ActiveValue.Value != CreateTuningValue(value, control.Units, control.Enumeration, control.Ratio, control.TrailLength).Value)
                                {
                                    unappliedControlIds.Add(curItem.Id);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred checking pending apply file");
            }
            finally
            {
                try
                {
                    System.IO.File.Delete(this.expectedApplyPath);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception occurred deleting expected apply file");
                }
            }

            return unappliedControlIds;
        }

        /// <summary>
        /// Returns the list of UInt32 ids for controls that did not correctly Apply
        /// </summary>
        public List<uint> InvalidApplyIds { get; private set; }
        #endregion

        #region [Connection Callbacks]
        /// <summary>
        /// Indicate to the UI, what is happening with the change request.
        /// </summary>
        /// <param name="proposalDelta"></param>
        /// <param name="requiresReboot"></param>
        private void OnProposeChanges(List<ClientTuningProposalResult> proposalDelta, bool requiresReboot)
        {
        }

        /// <summary>
        /// Handles the OnApplyChanges action.
        /// </summary>
        private void OnApplyChanges()
        {
            // Fill in the ActiveValues on the controls
            var activeControlList = connection.GetAvailableControls();
            foreach (var curControl in activeControlList)
            {
                TuningControl control = tuningControls.FirstOrDefault(p => p.Id == curControl.Id.ToString());
                if (control != null)
                {
                    //Update the Active values
                    if (curControl.ActiveValue != control.ActiveValue.Value)
                    {
                        control.ActiveValue = CreateTuningValue(curControl.ActiveValue, control.Units, control.Enumeration, control.Ratio, control.TrailLength);
                    }
                }
                else
                {
                    Log.LogError("Unable to find control after apply for id: " + curControl.Id);
                }
            }

            //Fire message to know apply has changed
            if (OnStateChanged != null)
                OnStateChanged();

            return;
        }
        #endregion

        #region [Private Methods]

        /// <summary>
        /// Check if the value is valid for this control.
        /// </summary>
        /// <param name="control"></param>
        /// <param name="proposedValue"></param>
        /// <returns></returns>
        private bool IsValidValue(TuningControl control, TuningValue proposedValue)
        {
            if (control.PossibleValues.Contains(proposedValue))
            {
                return true;
            }
            else
            {
                Log.LogError("Attempting to import an invalid value " + proposedValue.Value + " " +
                    "for control #" + control.Id + ".");
                return false;
            }
        }
        #endregion
    }
}
