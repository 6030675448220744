/*
 * Adapts between the UI's SavedProfile objects and the client library's ClientTuningProfile
 * objects, and routes list, create, delete, rename and update requests to the client profile
 * store. The tuning connection comes from either constructor and supplies the default profile and
 * live control metadata; the profile store is only set by Initialize, which must run before any
 * profile method. Each public method converts in one direction through one of the two
 * ConvertProfile overloads, then calls the store. Exceptions are caught and logged, so callers see
 * false, an empty id or a partial list instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

using BravaRex.Core.Client;
using BravaRex.Common;
using PerfTuneCommon.Interfaces;
using PerfTuneCommon.DataClasses;

namespace Xtu3ServiceLayer
{
    public class Xtu3ProfilesModel : IProfilesModel
    {
        /// <summary>
        /// Null until Initialize runs; the profile methods use it inside their try blocks, so
        /// calling them earlier logs an error and fails instead of throwing.
        /// </summary>
        IClientTuningProfiles clientProfiles = null;
        ITuningConnection tuningConnection = null;

        /// <summary>
        /// Resolves the client library from the container; neither constructor sets the profile
        /// store.
        /// </summary>
        public Xtu3ProfilesModel()
        {
            IClientLibrary clientLibrary = IoC.Resolve<IClientLibrary>();
            tuningConnection = clientLibrary.Tuning;
        }

        byte[] key = new byte[32];
        byte[] vector = new byte[16];

        public byte[] Key { get { return key; } }
        public byte[] Vector { get { return vector; } }

        public Xtu3ProfilesModel(IClientLibrary clientLibrary)
        {
            tuningConnection = clientLibrary.Tuning;
        }

        /// <summary>
        /// Load all saved profiles.
        /// </summary>
        public bool Initialize(string fileLocation)
        {
            // Resolves the library from the container again whichever constructor was used, so the
            // profile store always comes from the container; the result is always true and
            // exceptions from the store's Initialize reach the caller.
            IClientLibrary clientLibrary = IoC.Resolve<IClientLibrary>();
            clientProfiles = clientLibrary.Profiles;
            clientProfiles.Initialize(fileLocation);

            return true;
        }

        public List<SavedProfile> GetProfiles()
        {
            List<SavedProfile> profilesList = new List<SavedProfile>();

            try
            {
                // See if there is a default profile.
                ClientTuningProfile defaultProfile = tuningConnection.GetDefaultProfile();

                // The default profile, if present, goes first and is marked read-only.
                if (defaultProfile != null)
                {
                    SavedProfile defaultSaved = ConvertProfile(defaultProfile);
                    defaultSaved.IsReadOnly = true;
                    profilesList.Add(defaultSaved);
                }

                // Create the return list of saved profiles
                foreach (ClientTuningProfile rawProfile in clientProfiles.GetProfiles())
                {
                    // Profiles the store marks as not user-visible are left out of the list.
                    if (rawProfile.IsUserVisible == true)
                    {
                        profilesList.Add(ConvertProfile(rawProfile));
                    }
                }
            }
            catch (Exception e)
            {
                // An exception at any step returns the profiles collected before it, possibly
                // none.
                Log.LogError(e, "Exception getting default profile");
            }
            return profilesList;
        }

        public bool CreateProfile(SavedProfile profile, out string profileId)
        {
            try
            {
                ClientTuningProfile rawProfile = ConvertProfile(profile);
                // The id comes from the profile the store returns, formatted as a Guid string.
                rawProfile = clientProfiles.CreateProfile(rawProfile);
                profileId = rawProfile.Id.ToString();

                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to create new profile with ID: " + profile.Id);
            }
            // Reached only on failure, so the out value is empty exactly when the result is false.
            profileId = String.Empty;

            return false;
        }

        public bool DeleteProfile(string profileId)
        {
            try
            {
                List<ClientTuningProfile> profiles = clientProfiles.GetProfiles();
                foreach (ClientTuningProfile profile in profiles)
                {
                    // Guid.ToString gives the lowercase hyphenated form and string.Equals compares
                    // ordinally, so an id in any other format or case matches nothing; only the
                    // first match is deleted.
                    if (profile.Id.ToString().Equals(profileId))
                    {
                        clientProfiles.DeleteProfile(profile);
                        return true;
                    }
                }
                Log.LogInformation("Could not find the specified profile for deletion: " + profileId);
                return true; // Still need to remove this item from local UI
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to delete profile with ID = " + profileId);
            }
            return false;
        }

        public void RenameProfile(string profileId, string newName)
        {
            try
            {
                List<ClientTuningProfile> profiles = clientProfiles.GetProfiles();
                foreach (ClientTuningProfile profile in profiles)
                {
                    // Every profile with a matching id is renamed; there is no result, so a
                    // missing id is silent.
                    if (profile.Id.ToString().Equals(profileId))
                    {
                        clientProfiles.RenameProfile(profile.Id, newName);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to rename profile ID = " + profileId);
            }
        }
        public bool UpdateProfile(SavedProfile profile)
        {
            try
            {
                ClientTuningProfile rawProfile = ConvertProfile(profile);
                List<ClientTuningProfile> profiles = clientProfiles.GetProfiles();
                foreach (ClientTuningProfile profileChange in profiles)
                {
                    // Compares Guids rather than strings, so any format new Guid accepts matches
                    // here; an id string it cannot parse throws in ConvertProfile and the method
                    // returns false.
                    if (profileChange.Id == rawProfile.Id)
                    {
                        clientProfiles.UpdateProfile(rawProfile);
                        return true;
                    }
                }
                Log.LogInformation("Could not find specified profile for update with ID:" + profile.Id);
                return true; // Still need to update local UI

            }
            catch (Exception e)
            {
                Log.LogError(e, "Failed to update profile: " + profile.Id);
            }
            return false;
        }

        /// <summary>
        /// Forces IsUserVisible to true whatever the source profile holds; control ids become
        /// invariant-culture strings, so id 34 becomes "34", which the other overload turns back
        /// into 34 with Convert.ToUInt32.
        /// </summary>
        private static SavedProfile ConvertProfile(ClientTuningProfile profile)
        {
            SavedProfile convertedProfile = new SavedProfile();

            convertedProfile.Id = profile.Id.ToString();
            convertedProfile.Name = profile.Name;
            convertedProfile.Score = profile.Score;
            convertedProfile.Order = profile.Order;
            convertedProfile.TuningProfile = new TuningProfile();
            convertedProfile.IsUserVisible = true;
            convertedProfile.CreationDate = profile.CreationDate;
            convertedProfile.ModifiedDate = profile.ModifiedDate;
            convertedProfile.Hardware = new List<HardwareItem>();
            
            foreach (ClientTuningProfile.HardwareSetting hardwareSetting in profile.HardwareSettings)
            {
                HardwareItem item = new HardwareItem(hardwareSetting.Name, hardwareSetting.Value, hardwareSetting.Category, hardwareSetting.Id);
                convertedProfile.Hardware.Add(item);
            }
            foreach (ClientTuningProfile.ControlSetting rawSetting in profile.ControlSettings)
            {
                // Display keeps the raw text while Value is parsed by Convert.ToDecimal under the
                // current culture.
                TuningValue tuningValue = new TuningValue() { Display = rawSetting.Value.ToString(), Value = Convert.ToDecimal(rawSetting.Value) };
                TuningItem item = new TuningItem(rawSetting.Id.ToString(CultureInfo.InvariantCulture), tuningValue, true);
                convertedProfile.TuningProfile.ProposedValues.Add(item);
            }
            return convertedProfile;
        }
        private ClientTuningProfile ConvertProfile(SavedProfile profile)
        {
            ClientTuningProfile convertedProfile = new ClientTuningProfile();
            convertedProfile.Name = profile.Name;
            convertedProfile.Score = profile.Score;
            convertedProfile.ModifiedDate = profile.ModifiedDate;
            convertedProfile.IsUserVisible = profile.IsUserVisible;
            convertedProfile.Order = profile.Order;
            convertedProfile.CreationDate = profile.CreationDate;
            // The Id must be set before the hardware loop, because each hardware setting copies it
            // as its ProfileId; a null Id leaves whatever the constructor set.
            if (profile.Id != null)
            {
                convertedProfile.Id = new System.Guid(profile.Id);
            }

            // When this flag is not 1, no hardware settings are added to the converted profile.
            if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
            {
                foreach (HardwareItem hardwareItem in profile.Hardware)
                {
                    string value = hardwareItem.Value;
                    // Values of items named with a trailing " Date" are parsed in the current
                    // culture and rewritten as an en-US short date, so day.month.year text in a
                    // German culture becomes month/day/year.
                    if (hardwareItem.Name.EndsWith(" Date"))
                    {
                        DateTime dateTime = Convert.ToDateTime(hardwareItem.Value, CultureInfo.CurrentCulture);
                        value = dateTime.ToString("d", new CultureInfo("en-US"));
                    }
                    ClientTuningProfile.HardwareSetting hardwareSetting = new ClientTuningProfile.HardwareSetting(hardwareItem.Name, value, hardwareItem.Category, hardwareItem.Id);
                    hardwareSetting.ProfileId = convertedProfile.Id;
                    convertedProfile.HardwareSettings.Add(hardwareSetting);
                }
            }

            // Fetched once per conversion and used to look up each proposed value by id.
            List<ClientTuningControl> availableControls = tuningConnection.GetAvailableControls();
            foreach (TuningItem control in profile.TuningProfile.ProposedValues)
            {
                // SingleOrDefault throws if two controls share an id; the calling method catches
                // it and fails.
                ClientTuningControl clientTuningControl = availableControls.SingleOrDefault(p => p.Id.ToString() == control.ControlId);
                if (clientTuningControl != null)
                {
                    ClientTuningProfile.ControlSetting rawSetting = new ClientTuningProfile.ControlSetting();
                    rawSetting.Id = Convert.ToUInt32(control.ControlId);
                    rawSetting.Name = clientTuningControl.Name;
                    // Only the value comes from the saved profile; name, units, limits, read-only
                    // flag, type and category come from the live control.
                    rawSetting.Value = control.ProposedValue.Value.ToString();
                    rawSetting.Units = clientTuningControl.Units;
                    rawSetting.Min = clientTuningControl.GetMinPossibleValue();
                    rawSetting.Max = clientTuningControl.GetMaxPossibleValue();
                    rawSetting.ReadOnly = clientTuningControl.ReadOnly;
                    rawSetting.ControlType = clientTuningControl.ControlType;
                    rawSetting.Category = clientTuningControl.Category;
                    convertedProfile.ControlSettings.Add(rawSetting);
                }
                else
                {
                    Log.LogInformation("Setting is missing or readly for id: " + control.ControlId);
                }
            }
            return convertedProfile;
        }
    }
}
