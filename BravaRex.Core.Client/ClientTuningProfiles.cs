using System;
using System.Collections.Generic;
using System.IO;

using BravaRex.Common;
using BravaRex.Common.Database;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Class that handles getting and setting user tuning profiles.
    /// </summary>
    public class ClientTuningProfiles : IClientTuningProfiles
    {
        /// <summary>
        /// The database file name used for storing and loading profiles.
        /// </summary>
        private const string ProfilesDbFileName = "Profiles.sdf";

        /// <summary>
        /// The database tablename for the general profile store.
        /// </summary>
        private const string ProfileStore = "ProfileStore";

        /// <summary>
        /// The database tablename for the control settings store of a given profile.        
        /// </summary>
        private const string ProfileStoreControlSettings = "ProfileStoreControlSettings";

        /// <summary>
        /// The database tablename for the hardware settings store of a given profile.      
        /// </summary>
        private const string ProfileStoreHardwareSettings = "ProfileStoreHardwareSettings";

        /// <summary>
        /// The general profile store filesystem path.
        /// </summary>
        private string profilePath = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTuningProfiles" /> class.
        /// </summary>
        public ClientTuningProfiles()
        {
        }

        /// <summary>
        /// Initializes the profile store.
        /// </summary>
        /// <param name="overrideFileLocation">If set, this will force the profile persistence to use a
        /// file location on disk that isn't the default.</param>
        /// <returns>True if initialization was successful, false otherwise.</returns>
        public bool Initialize(string overrideFileLocation)
        {
            this.profilePath = Path.Combine(FileSystemCommon.XtuDataDirectory, ProfilesDbFileName);
            if (!string.IsNullOrEmpty(overrideFileLocation))
            {
                this.profilePath = overrideFileLocation;
            }

            return true;
        }

        /// <summary>
        /// Gets a snapshot list of all the profiles. This is not a live cache-- a static retrieval is performed.
        /// </summary>
        /// <returns>The list of currently-saved profiles (static).</returns>
        public List<ClientTuningProfile> GetProfiles()
        {
            List<ClientTuningProfile> profiles;
            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                profiles = db.Retrieve<ClientTuningProfile>(ProfileStore);
                foreach (ClientTuningProfile p in profiles)
                {
                    p.ControlSettings.Clear();
                    p.ControlSettings.AddRange(db.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new string[] { "ProfileId" }, p.Id));

                    // Only load hardware settings if feature is enabled.
                    if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                    {
                        p.HardwareSettings.Clear();
                        p.HardwareSettings.AddRange(db.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new string[] { "ProfileId" }, p.Id));
                    }
                }
            }

            return profiles;
        }

        /// <summary>
        /// Creates the profile in the store, as well as its subsequent control settings details.
        /// </summary>
        /// <param name="profile">The client profile to create.</param>
        /// <returns>
        /// The re-loaded profile from persistent store.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">profile.</exception>
        public ClientTuningProfile CreateProfile(ClientTuningProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                profile.Id = Guid.NewGuid();
                if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                {
                    profile.HardwareSettings.ForEach(setting => setting.ProfileId = profile.Id);
                }

                db.Insert(profile, ProfileStore);

                this.UpdateProfile(profile);

                // Load profile with updated ProfileId
                return this.LoadProfile(profile.Id);
            }
        }

        /// <summary>
        /// Deletes a profile from the store.
        /// </summary>
        /// <param name="profile">The profile name to delete.</param>
        /// <exception cref="System.ArgumentNullException">profile.</exception>
        public void DeleteProfile(ClientTuningProfile profile)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                db.Delete<ClientTuningProfile>(ProfileStore, "Id", profile.Id);
                db.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, "ProfileId", profile.Id);
                if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                {
                    db.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, "ProfileId", profile.Id);
                }
            }
        }

        /// <summary>
        /// Loads a profile from the store. This is definately not a cached operation.
        /// </summary>
        /// <param name="id">ID of the profile to load.</param>
        /// <returns>ClientTuningProfile instance.</returns>
        public ClientTuningProfile LoadProfile(Guid id)
        {
            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                List<ClientTuningProfile> profile = db.Select<ClientTuningProfile>(ProfileStore, new string[] { "Id" }, id);

                profile[0].ControlSettings.Clear();
                profile[0].ControlSettings.AddRange(db.Select<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, new string[] { "ProfileId" }, id));

                // Only load hardware settings if feature is enabled.
                if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                {
                    profile[0].HardwareSettings.Clear();
                    profile[0].HardwareSettings.AddRange(db.Select<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, new string[] { "ProfileId" }, id));
                }

                return profile[0];
            }
        }

        /// <summary>
        /// Renames a profile.
        /// </summary>
        /// <param name="profileId">The profile id.</param>
        /// <param name="newName">The new profile name.</param>
        public void RenameProfile(Guid profileId, string newName)
        {
            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                ClientTuningProfile profile = this.LoadProfile(profileId);
                profile.Name = newName;

                this.UpdateProfile(profile);
            }
        }

        /// <summary>
        /// Updates the profile's simple metadata (profile name and modified date).
        /// </summary>
        /// <param name="p">The p.</param>
        public void ShallowUpdate(ClientTuningProfile p)
        {
            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                db.Update(new List<ClientTuningProfile> { p }, ProfileStore, "Id");
            }
        }

        /// <summary>
        /// Updates the profile by removing all prior settings and saving the new control settings.
        /// </summary>
        /// <param name="profile">The profile to update.</param>
        public void UpdateProfile(ClientTuningProfile profile)
        {
            using (SqlCompactAdapter db = new SqlCompactAdapter(this.profilePath, true))
            {
                this.ShallowUpdate(profile);

                profile.ControlSettings.ForEach(setting => setting.ProfileId = profile.Id);

                if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                {
                    profile.HardwareSettings.ForEach(setting => setting.ProfileId = profile.Id);
                }

                if (db.Retrieve<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings).Count > 0)
                {
                    db.Delete<ClientTuningProfile.ControlSetting>(ProfileStoreControlSettings, "ProfileId", profile.Id);
                }

                db.Insert<ClientTuningProfile.ControlSetting>(profile.ControlSettings, ProfileStoreControlSettings);

                if (RegistryAbstraction.HWBotFeaturesEnabled == 1)
                {
                    if (db.Retrieve<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings).Count > 0)
                    {
                        db.Delete<ClientTuningProfile.HardwareSetting>(ProfileStoreHardwareSettings, "ProfileId", profile.Id);
                    }

                    db.Insert<ClientTuningProfile.HardwareSetting>(profile.HardwareSettings, ProfileStoreHardwareSettings);
                }
            }
        }
    }
}
