namespace BravaRex.Core
{
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using BravaRex.Common;
    using BravaRex.XtuApplication;

    /// <summary>
    /// The tuning contract over the application's ITuning.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class XtuTuningService : IXtuTuning
    {
        private readonly ITuning tuning;

        public XtuTuningService(ITuning tuning)
        {
            this.tuning = tuning;
        }

        public void Restart()
        {
            this.tuning.Reboot();
        }

        public bool Connect()
        {
            return true;
        }

        public void Disconnect()
        {
        }

        public List<XtuTuningControl> GetAllControls()
        {
            return this.tuning.AvailableControls.Select(ToControl).ToList();
        }

        public List<uint> GetControlIds()
        {
            return this.tuning.AvailableControls.Select(v => v.ControlId).ToList();
        }

        public XtuTuningControl GetControl(uint id)
        {
            return this.tuning.AvailableControls.Where(v => v.ControlId == id).Select(ToControl).FirstOrDefault();
        }

        public void DiscardChanges(out List<XtuTuningProposalResult> changeList)
        {
            IList<TuningProposalResult> results;
            this.tuning.DiscardChanges(out results);
            changeList = ToResults(results);
        }

        public bool ProposeChange(List<XtuTuningProposal> proposals, out List<XtuTuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            IList<TuningProposalResult> results;
            bool accepted = this.tuning.ProposeChange(
                proposals.Select(v => new TuningProposal { ControlId = v.Id, ProposedValue = v.Value }).ToList(), out results, out requiresReboot);
            proposalDelta = ToResults(results);
            return accepted;
        }

        public bool ApplyChanges(bool forceReboot)
        {
            return this.tuning.ActivateChanges(forceReboot);
        }

        public List<List<XtuTuningProposal>> GetXmpProfiles()
        {
            return this.tuning.GetXmpProfiles()
                .Select(p => p.Select(v => new XtuTuningProposal { Id = v.ControlId, Value = v.ProposedValue }).ToList()).ToList();
        }

        public List<CoreDrive> GetDrives()
        {
            return this.tuning.GetDrives().Select(d => new CoreDrive
            {
                DriveModel = d.DriveModel,
                SerialNum = d.SerialNum,
                FirmwareRev = d.FirmwareRev,
                ControlCode = d is AtaDrive ? ((AtaDrive)d).DriveIndex : 0
            }).ToList();
        }

        private static XtuTuningControl ToControl(ProposableTuningControl control)
        {
            return new XtuTuningControl
            {
                Id = control.ControlId,
                DefaultValue = control.Default,
                ActiveValue = control.Active,
                ProposedValue = control.Proposed,
                BootValue = control.AtBoot,
                RequiresReboot = control.RebootRequired,
                SupportedValues = control.SupportedValues == null ? new List<decimal>() : control.SupportedValues.OrderBy(v => v).ToList(),
                ReadOnly = !control.Settable,
                Enabled = control.Enabled,
                RealtimeOnly = control.SupportsDynamicMode && !control.RebootRequired
            };
        }

        private static List<XtuTuningProposalResult> ToResults(IList<TuningProposalResult> results)
        {
            return (results ?? new List<TuningProposalResult>())
                .Select(v => new XtuTuningProposalResult { Id = v.ControlId, Value = v.ProposedValue, Enabled = v.Enabled }).ToList();
        }
    }
}
