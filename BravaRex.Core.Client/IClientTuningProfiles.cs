namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Represents the client side storage of tuning profiles
    /// </summary>
    public interface IClientTuningProfiles
    {
        /// <summary>
        /// Create a new profile
        /// </summary>
        /// <param name="profile">The profile to create</param>
        /// <returns>The created profile, containing the new Name and Id of the serverside profile object.</returns>
        ClientTuningProfile CreateProfile(ClientTuningProfile profile);

        /// <summary>
        /// Deletes the profile from the collection
        /// </summary>
        /// <param name="profile">The profile to remove.</param>
        void DeleteProfile(ClientTuningProfile profile);

        /// <summary>
        /// Gets the stored profiles
        /// </summary>
        /// <returns>List of all profiles</returns>
        List<ClientTuningProfile> GetProfiles();

        /// <summary>
        /// Initializes the instance by loading the profiles from the underling storage object, allows for override of storage
        /// location by simulation suite
        /// </summary>
        /// <param name="overrideFileLocation">File to use instead of the default storage location (most likely %LOCALAPPDATA%)</param>
        /// <returns>Returns true if the initialization process was successful.</returns>
        bool Initialize(string overrideFileLocation);

        /// <summary>
        /// Loads a stored profile via it's guid identifier
        /// </summary>
        /// <param name="id">Guid id</param>
        /// <returns>Profile paired to the Guid id.</returns>
        ClientTuningProfile LoadProfile(Guid id);

        /// <summary>
        /// Renames the profile.
        /// </summary>
        /// <param name="profileId">The profile id.</param>
        /// <param name="newName">The new name.</param>
        void RenameProfile(Guid profileId, string newName);

        /// <summary>
        /// Performs a shallow update of the given profile, used when switching tuning profiles, not a full update
        /// </summary>
        /// <param name="p">Profile object to shallow update</param>
        void ShallowUpdate(ClientTuningProfile p);

        /// <summary>
        /// Updates the profile.
        /// </summary>
        /// <param name="profile">The profile.</param>
        void UpdateProfile(ClientTuningProfile profile);
    }
}
