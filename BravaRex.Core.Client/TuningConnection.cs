namespace BravaRex.Core.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using BravaRex.Common;
    using XtuMetadata;

    /// <summary>
    /// Connects to the tuning server: lists the controls with their knob metadata, proposes, applies and discards changes.
    /// </summary>
    public class TuningConnection : ITuningConnection
    {
        /// <summary>
        /// Names, units and categories of the knobs.
        /// </summary>
        private readonly KnobMetadataManager knobMetadata = new KnobMetadataManager();

        /// <summary>
        /// Used for locking
        /// </summary>
        private readonly object synchObject = new object();

        /// <summary>
        /// The tuning connection
        /// </summary>
        private IXtuTuning tuningConnection;

        /// <summary>
        /// The tuning channel factory
        /// </summary>
        private ChannelFactory<IXtuTuning> tuningChannelFactory;

        /// <summary>
        /// True when the server runs in this process.
        /// </summary>
        private bool directConnect;

        /// <summary>
        /// Fires when applied changes have been consumed.
        /// </summary>
        public event Action OnApplyChanges;

        /// <summary>
        /// Fires when a proposal has been accepted.
        /// </summary>
        public event ProposeChangesDelegate OnProposeChanges;

        /// <summary>
        /// Loads the knob metadata and connects, directly or over the named pipe.
        /// </summary>
        public void Initialize(bool directConnect)
        {
            this.knobMetadata.Initialize();
            this.directConnect = directConnect;
            this.tuningConnection = directConnect ? IoC.Resolve<IDirectServerConnection>().Tuning : this.Connect();
        }

        /// <summary>
        /// Gets the controls with their metadata.
        /// </summary>
        public List<ClientTuningControl> GetAvailableControls()
        {
            return this.tuningConnection.GetAllControls().Select(this.ToClientControl).ToList();
        }

        /// <summary>
        /// Proposes changes and raises OnProposeChanges when they are accepted.
        /// </summary>
        public bool ProposeChange(List<ClientTuningProposal> proposals, out List<ClientTuningProposalResult> proposalDelta, out bool requiresReboot)
        {
            List<XtuTuningProposalResult> delta;
            bool result = this.tuningConnection.ProposeChange(proposals.Select(p => new XtuTuningProposal { Id = p.Id, Value = p.Value }).ToList(), out delta, out requiresReboot);
            proposalDelta = ToClientResults(delta);
            if (result && this.OnProposeChanges != null)
            {
                this.OnProposeChanges(proposalDelta, requiresReboot);
            }

            return result;
        }

        /// <summary>
        /// Applies the proposed changes and raises OnApplyChanges when they are consumed.
        /// </summary>
        public bool ApplyChanges(bool forceRestart)
        {
            bool result = this.tuningConnection.ApplyChanges(forceRestart);
            if (result && this.OnApplyChanges != null)
            {
                this.OnApplyChanges();
            }

            return result;
        }

        /// <summary>
        /// Discards the proposed changes.
        /// </summary>
        public List<ClientTuningProposalResult> DiscardChanges()
        {
            List<XtuTuningProposalResult> changes;
            this.tuningConnection.DiscardChanges(out changes);
            return ToClientResults(changes);
        }

        /// <summary>
        /// Gets the default values of the settable controls as a profile.
        /// </summary>
        public ClientTuningProfile GetDefaultProfile()
        {
            var profile = new ClientTuningProfile { Name = "Default", IsUserVisible = true };
            foreach (ClientTuningControl control in this.GetAvailableControls().Where(c => !c.ReadOnly))
            {
                // Its readers parse the value in the current culture.
                profile.ControlSettings.Add(new ClientTuningProfile.ControlSetting
                {
                    Id = control.Id,
                    Name = control.Name,
                    Value = control.DefaultValue.ToString(CultureInfo.CurrentCulture),
                    Units = control.Units,
                    Min = control.GetMinPossibleValue(),
                    Max = control.GetMaxPossibleValue(),
                    ReadOnly = control.ReadOnly,
                    ControlType = control.ControlType,
                    Category = control.Category
                });
            }

            return profile;
        }

        /// <summary>
        /// Gets the XMP memory profiles.
        /// </summary>
        public List<List<ClientTuningProposal>> GetXmpProfiles()
        {
            return this.tuningConnection.GetXmpProfiles().Select(p => p.Select(v => new ClientTuningProposal { Id = v.Id, Value = v.Value }).ToList()).ToList();
        }

        /// <summary>
        /// Gets the overclockable drives.
        /// </summary>
        public List<CoreDrive> GetDrives()
        {
            return this.tuningConnection.GetDrives();
        }

        /// <summary>
        /// Restarts the system. With the server in this process no service stops for the simulated reboot: the server
        /// stops (persisting the settings) and starts again over its simulation file, as after a reboot, and this
        /// process's monitoring session goes on there.
        /// </summary>
        public void Restart()
        {
            this.tuningConnection.Restart();
            if (this.directConnect)
            {
                var server = IoC.Resolve<IDirectServerConnection>();
                server.Stop();
                server.Initialize();
                this.tuningConnection = server.Tuning;
                server.Monitoring.Connect(Process.GetCurrentProcess().Id);
            }
        }

        /// <summary>
        /// Disconnects and closes the named pipe channel and its factory.
        /// </summary>
        public void Close()
        {
            var channel = this.tuningConnection as ICommunicationObject;
            if (channel != null)
            {
                try
                {
                    this.tuningConnection.Disconnect();
                    channel.Close();
                }
                catch (Exception e)
                {
                    Log.LogError(e, "Exception occurred closing the tuning connection");
                    channel.Abort();
                }
            }

            this.tuningConnection = null;
            if (this.tuningChannelFactory != null)
            {
                this.tuningChannelFactory.Abort();
                this.tuningChannelFactory = null;
            }
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Converts proposal results; none for a missing list.
        /// </summary>
        private static List<ClientTuningProposalResult> ToClientResults(IEnumerable<XtuTuningProposalResult> results)
        {
            return (results ?? Enumerable.Empty<XtuTuningProposalResult>()).Select(r => new ClientTuningProposalResult { Id = r.Id, Value = r.Value, Enabled = r.Enabled }).ToList();
        }

        /// <summary>
        /// Joins a control's values with its knob metadata.
        /// </summary>
        private ClientTuningControl ToClientControl(XtuTuningControl control)
        {
            KnobMetadata knob;
            this.knobMetadata.TryGetKnob(control.Id, out knob);
            decimal ratio;
            decimal.TryParse(knob.Ratio, NumberStyles.Number, CultureInfo.InvariantCulture, out ratio);
            return new ClientTuningControl
            {
                Id = control.Id,
                DefaultValue = control.DefaultValue,
                ActiveValue = control.ActiveValue,
                ProposedValue = control.ProposedValue,
                BootValue = control.BootValue,
                RequiresReboot = control.RequiresReboot,
                SupportedValues = new List<decimal>(control.SupportedValues ?? Enumerable.Empty<decimal>()),
                ReadOnly = control.ReadOnly,
                Enabled = control.Enabled,
                Name = knob.Name,
                Category = knob.Category,
                ShowDisabled = knob.ShowDisabled,
                Description = knob.Description,
                Units = knob.Units,
                ControlType = knob.ControlType,
                Enumeration = knob.Enumeration,
                CategoryOrder = knob.CategoryOrder,
                Ratio = ratio
            };
        }

        /// <summary>
        /// Creates the named pipe channel and connects; null when the server does not answer.
        /// </summary>
        private IXtuTuning Connect()
        {
            IXtuTuning theService;
            lock (this.synchObject)
            {
                if (this.tuningChannelFactory == null)
                {
                    this.tuningChannelFactory = new ChannelFactory<IXtuTuning>(new NetNamedPipeBinding(), "net.pipe://localhost/ExtremeTuningUtility/Tuning");
                }

                theService = this.tuningChannelFactory.CreateChannel();
            }

            try
            {
                if (theService.Connect())
                {
                    Log.LogInformation("Tuning connection established to server");
                    return theService;
                }

                Log.LogError("Tuning connection attempt to XTU server returned false");
            }
            catch (Exception e)
            {
                Log.LogError(e, "Exception occurred attempting to connect to XTU tuning server");
            }

            ((ICommunicationObject)theService).Abort();
            return null;
        }
    }
}
