/*
 * WCF contract for reading and changing tuning controls, which callers read in full, by id, or as
 * a bare id list. ProposeChange takes id/value pairs and returns per-control results and whether a
 * reboot is needed. ApplyChanges takes a force-reboot flag, and DiscardChanges returns its own
 * result list.
 */
namespace BravaRex.Core
{
    using System.Collections.Generic;
    using System.ServiceModel;

    [ServiceContract]
    public interface IXtuTuning
    {
        [OperationContract]
        void Restart();

        [OperationContract]
        bool Connect();

        [OperationContract]
        void Disconnect();

        [OperationContract]
        List<XtuTuningControl> GetAllControls();

        [OperationContract]
        List<uint> GetControlIds();

        [OperationContract]
        XtuTuningControl GetControl(uint id);

        [OperationContract]
        void DiscardChanges(out List<XtuTuningProposalResult> changeList);

        /// <summary>
        /// The boolean result comes alongside the out parameters, so callers must read all three.
        /// </summary>
        [OperationContract]
        bool ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot);

        [OperationContract]
        bool ApplyChanges(bool forceReboot);

        /// <summary>
        /// Each profile is a list of proposals, the same form ProposeChange accepts.
        /// </summary>
        [OperationContract]
        List<List<XtuTuningProposal>> GetXmpProfiles();

        [OperationContract]
        List<CoreDrive> GetDrives();
    }
}
