// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.Interfaces
{
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Saved tuning profiles.
    /// </summary>
    public interface IProfilesModel
    {
        /// <summary>
        /// Key and initialization vector for the UI's profile files.
        /// </summary>
        byte[] Key { get; }

        byte[] Vector { get; }

        bool Initialize(string fileLocation);

        List<SavedProfile> GetProfiles();

        bool CreateProfile(SavedProfile profile, out string profileId);

        bool DeleteProfile(string profileId);

        void RenameProfile(string profileId, string newName);

        bool UpdateProfile(SavedProfile profile);
    }
}
