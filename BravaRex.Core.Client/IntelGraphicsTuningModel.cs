namespace BravaRex.Core.Client
{
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;

    /// <summary>
    /// The integrated graphics turbo: the graphics ratio and voltage override controls of the tuning connection.
    /// </summary>
    public class IntelGraphicsTuningModel : IIntelGraphicsTuningModel
    {
        /// <summary>
        /// Gets the active graphics ratio; 0 without the control.
        /// </summary>
        public decimal ActiveRatio
        {
            get { return Active(ControlId.GtRatio); }
        }

        /// <summary>
        /// Gets the active graphics voltage override; 0 without the control.
        /// </summary>
        public decimal ActiveVoltage
        {
            get { return Active(ControlId.GRAPHICS_VOLTAGE_OVERRIDE); }
        }

        /// <summary>
        /// Gets a value indicating whether the graphics ratio control is enabled.
        /// </summary>
        public bool Enabled
        {
            get
            {
                ClientTuningControl ratio = Find(ControlId.GtRatio);
                return ratio != null && ratio.Enabled;
            }
        }

        /// <summary>
        /// Gets a value indicating whether there is a settable graphics ratio control.
        /// </summary>
        public bool GraphicsSupported
        {
            get
            {
                ClientTuningControl ratio = Find(ControlId.GtRatio);
                return ratio != null && !ratio.ReadOnly;
            }
        }

        /// <summary>
        /// Gets the supported graphics ratios.
        /// </summary>
        public IEnumerable<decimal> RatioSupportedValues
        {
            get { return Supported(ControlId.GtRatio); }
        }

        /// <summary>
        /// Gets the supported graphics voltages.
        /// </summary>
        public IEnumerable<decimal> VoltageSupportedValues
        {
            get { return Supported(ControlId.GRAPHICS_VOLTAGE_OVERRIDE); }
        }

        /// <summary>
        /// Proposes and applies the ratio and voltage, or their defaults when not enabled.
        /// </summary>
        /// <returns>Returns true if the proposal was accepted and applied.</returns>
        public bool WriteGraphicsTurbo(bool enabled, decimal ratioValue, decimal voltageValue)
        {
            ITuningConnection tuning = IoC.Resolve<IClientLibrary>().Tuning;
            var proposals = new List<ClientTuningProposal>();
            foreach (ClientTuningControl control in tuning.GetAvailableControls().Where(c => c.Id == ControlId.GtRatio || c.Id == ControlId.GRAPHICS_VOLTAGE_OVERRIDE))
            {
                decimal value = control.Id == ControlId.GtRatio ? ratioValue : voltageValue;
                proposals.Add(new ClientTuningProposal { Id = control.Id, Value = enabled ? value : control.DefaultValue });
            }

            List<ClientTuningProposalResult> delta;
            bool requiresReboot;
            return proposals.Count > 0 && tuning.ProposeChange(proposals, out delta, out requiresReboot) && tuning.ApplyChanges(false);
        }

        /// <summary>
        /// Finds a control of the tuning connection.
        /// </summary>
        private static ClientTuningControl Find(uint id)
        {
            return IoC.Resolve<IClientLibrary>().Tuning.GetAvailableControls().FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Gets a control's active value; 0 without the control.
        /// </summary>
        private static decimal Active(uint id)
        {
            ClientTuningControl control = Find(id);
            return control == null ? 0 : control.ActiveValue;
        }

        /// <summary>
        /// Gets a control's supported values; none without the control.
        /// </summary>
        private static IEnumerable<decimal> Supported(uint id)
        {
            ClientTuningControl control = Find(id);
            return control == null ? Enumerable.Empty<decimal>() : control.SupportedValues;
        }
    }
}
