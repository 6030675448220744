// Stand-in for the tuning UI's contract (PerfTuneCommon); not part of this project.
namespace PerfTuneCommon.Interfaces
{
    using System;
    using System.Collections.Generic;
    using PerfTuneCommon.DataClasses;

    /// <summary>
    /// Tuning controls: list, propose, apply, discard, reboot.
    /// </summary>
    public interface IPerfTuneModel
    {
        event Action OnStateChanged;

        List<uint> InvalidApplyIds { get; }

        List<XmpProfile> GetXmpProfiles();

        List<Drive> GetDrives();

        List<TuningControl> GetAllControls();

        bool LoadControls();

        bool IsValidProfile(TuningProfile profile);

        bool ProposeChange(TuningControl control, TuningValue newValue, out TuningProfile newProfile);

        bool ProposeChange(TuningProfile profile, out TuningProfile newProfile, out bool containsInvalidItems);

        bool Apply(bool forceRestart, out TuningProfile activeProfile);

        void DiscardChanges(out TuningProfile newProfile);

        void Reboot();

        TuningProfile GetProposedProfile();

        TuningProfile GetActiveProfile();
    }
}
