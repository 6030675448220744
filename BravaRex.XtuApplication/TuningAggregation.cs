namespace BravaRex.XtuApplication
{
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using Unity;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Implements the ITuningAggregation interface.
    /// </summary>
    public class TuningAggregation : ITuningAggregation
    {
        #region Fields
        /// <summary>
        /// Holds a list of tuning control data collected from the hardware access devices.
        /// </summary>
        private IList<TuningControlData> tuningControls = new List<TuningControlData>();

        /// <summary>
        /// Holds the full list of hardware access devices.
        /// </summary>
        private IEnumerable<IHardwareAccessDevice> hardwareAccessDevices;

        /// <summary>
        /// Holds a control filter.
        /// </summary>
        private IControlFilter controlFilter;
        #endregion

        /// <summary>
        /// Initializes a new instance of the TuningAggregation class.
        /// </summary>
        /// <param name="controlFilter">The control filter to apply across the aggregate.</param>
        public TuningAggregation(IControlFilter controlFilter)
        {
            Contract.Assert(controlFilter != null, "controlFilter must not be null");

            this.controlFilter = controlFilter;
        }

        /// <summary>
        /// Gets the collection of tuning controls.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return this.tuningControls; }
        }

        /// <summary>
        /// Initialize with IHardwareAccessDevice objects using DI when using Unity instantiated instances.
        /// This method will only be called by Unity during automatic construction.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            this.Initialize(IoC.TryResolveAll<IHardwareAccessDevice>());
        }

        /// <summary>
        /// Initializes this instance with specific IHardwareAccessDevice objects.
        /// </summary>
        /// <param name="hardwareDevices">The for argument hardware devices.</param>
        public void Initialize(IEnumerable<IHardwareAccessDevice> hardwareDevices)
        {
            Contract.Assert(hardwareDevices != null, "hardwareDevices must not be null");

            Log.LogInformation("Initializing tuning aggregation");

            this.hardwareAccessDevices = hardwareDevices.ToList();

            // Aggregate all the tuning controls from the hardware devices
            foreach (IHardwareAccessDevice device in this.hardwareAccessDevices)
            {
                Contract.Assert(device.TuningControls != null, "Tuning controls collection must not be null");

                Log.LogInformation("Aggregating tuning controls from {0} hardware device", device);

                foreach (var control in device.TuningControls)
                {
                    this.InitializeHardwareControl(control, device.IsRealTimeDevice, device.SuppliesDefaultValue);
                }
            }

            Log.LogInformation("Running controls aggregate through the control filter");

            // Using the injected control filter, filter out controls from the aggregation.
            this.tuningControls = this.controlFilter.FilterControlList(this.tuningControls);

            Contract.Assert(this.hardwareAccessDevices != null, "Hardware access devices enumeration must not be null");

            Log.LogInformation("Tuning aggregation initialization completed");
        }

        /// <summary>
        /// Calls write on all hardware access devices that aggregate this control that have a value within supported bounds.
        /// </summary>
        /// <param name="controlId">The control ID.</param>
        /// <param name="value">The value.</param>
        /// <param name="skipRealTime">True to skip realtime devices</param>
        /// <returns>True if write is successful on all relevant hardware access devices.</returns>
        public bool Write(uint controlId, decimal value, bool skipRealTime)
        {
            // Used in logging
            string controlString = ControlIdHelper.ControlIdToString(controlId);

            List<WriteResult> results = new List<WriteResult>();

            Log.LogInformation(
                "Write Aggregation Started: Control ID = {0}, Value = {1}, SkipRealTimeDevices = {2}",
                controlString,
                value,
                skipRealTime);

            TuningControlData targetControl = this.tuningControls.FirstOrDefault(v => v.ControlId == controlId);

            if (targetControl == null)
            {
                Log.LogError("Write aggregation validation failed: control id {0} is not registered", controlString);
                return false;
            }

            if (!targetControl.SupportedValues.Contains(value))
            {
                Log.LogError(
                    "Write aggregation validation failed: control id {0} does not contain {1} as a valid supported value",
                    controlString,
                    value);
                return false;
            }

            // For each hardware access device that must handle this control
            foreach (IHardwareAccessDevice device in this
                .hardwareAccessDevices.Where(v => v.PromiscuousListener ||
                v.TuningControls.Contains(t => t.ControlId == controlId && (skipRealTime ? t.RebootRequired : true))))
            {
                string deviceString = device.ToString();
                // If the control data supports dynamic mode, and the hardware device can prove it...
                if (targetControl.SupportsDynamicMode)
                {
                    TuningControlData specificControl = device.TuningControls.SingleOrDefault(v => v.ControlId == controlId);

                    if (specificControl == null)
                    {
                        Log.LogInformation(
                            ">> Skipping write operation on hardware device {0} for control {1}. Could not verify dynamic control mode support.",
                            device,
                            ControlIdHelper.ControlIdToString(controlId));

                        continue;
                    }
                    
                    if (!specificControl.SupportsDynamicMode)
                    {
                        // ... if the device's control does not support dynamic mode, skip this device
                        Log.LogInformation(
                            ">> Skipping write operation on hardware device {0} for control {1}. The hardware device reports this control does not support dynamic control mode.",
                            device,
                            ControlIdHelper.ControlIdToString(controlId));

                        continue;
                    }
                }

                // For auditing purpose
                Log.LogInformation(">> Writing to hardware device {0}", deviceString);

                try
                {
                    results.Add(device.Write(controlId, value));
                }
                catch (Exception e)
                {
                    Log.LogError("Exceptional failure during write to hardware device {0}", deviceString);
                    Log.LogError(e);

                    results.Add(WriteResult.Failure);
                }

                Log.LogInformation("<< Write from hardware device {0} reported {1}", deviceString, results.Last());
            }

            bool success = !results.Contains(WriteResult.Failure);

            // If the writes were successful, update the active value of this control object.
            if (success)
            {
                targetControl.Active = value;
            }

            return success;
        }

        /// <summary>
        /// Given a list of supported values, this method aligns a target to the closest value that either is 100% match,
        /// or higher based on the data set.
        /// </summary>
        /// <param name="supportedValues">The supported values.</param>
        /// <param name="targetValue">The target value.</param>
        /// <returns>The nearest supported item.</returns>
        internal static decimal AlignToSupportedValues(IEnumerable<decimal> supportedValues, decimal targetValue)
        {
            decimal last = 0;
            var values = supportedValues.ToList();
            values.Sort();

            foreach (var value in values)
            {
                if (value >= targetValue)
                {
                    return value;
                }

                last = value;
            }

            return last;
        }

        /// <summary>
        /// Initializes the hardware control.
        /// </summary>
        /// <param name="controlData">The control data.</param>
        /// <param name="realTimeDevice">if set to <c>true</c> [real time device].</param>
        /// <param name="suppliesDefaultValue">True if this device supplies default values for this control data.</param>
        private void InitializeHardwareControl(TuningControlData controlData, bool realTimeDevice, bool suppliesDefaultValue)
        {
            Contract.Assert(controlData != null, "Provided control data must not be null");

            // Find a matching existing control data instance in our collection.
            TuningControlData activeControlData = this.tuningControls.SingleOrDefault(v => v.ControlId == controlData.ControlId);

            // If we found a matching instance...
            if (activeControlData != null)
            {
                // ... If the device is a real-time device and the active device control is based on dynamic control mode...
                if (realTimeDevice &&
                    activeControlData.SupportsDynamicMode)
                {
                    // Ignore the real-time device
                    Log.LogInformation(
                        "- A real-time control was found for {0}; this will be ignored because dynamic mode controls only support non-real-time.",
                        ControlIdHelper.ControlIdToString(controlData.ControlId));
                    return;
                }
                // ... If the active device control is based on dynamic control mode
                else if (!realTimeDevice &&
                    controlData.SupportsDynamicMode)
                {
                    // ... then this control should either represent us, or it should not. Remove the existing control data object and don't represent it.
                    Log.LogInformation(
                        "- A dynamic mode non-real-time control was found for {0}. Only the non-real-time control will be exposed.",
                        ControlIdHelper.ControlIdToString(controlData.ControlId));

                    this.tuningControls.Remove(activeControlData);
                    activeControlData = null;
                }
            }

            // If, after existing checks, we still have an activeControlData...
            if (activeControlData != null)
            {
                Contract.Assert(activeControlData.SupportedValues != null, "Aggregate control supported values collection must not be null");

                // If the control we're aggregating is marked as settable...
                if (controlData.Settable)
                {
                    // Process the reboot required status
                    activeControlData.RebootRequired &= controlData.RebootRequired;

                    // If we already have a settable value...
                    if (activeControlData.Settable)
                    {
                        // Take the intersection (many-to-many mapping is taken)
                        activeControlData.SupportedValues = activeControlData.SupportedValues.Intersect(controlData.SupportedValues).ToList();
                    }
                    else
                    {
                        // We don't already have a settable value, so assign the supported value collection
                        activeControlData.SupportedValues = controlData.SupportedValues.ToList();
                    }
                }

                // Process the settable status
                activeControlData.Settable |= controlData.Settable;

                // If this is a realtime device, take the active value...
                if (realTimeDevice)
                {
                    activeControlData.Active = controlData.Active;
                }

                // If this device supplies a default value, take the default value...
                if (suppliesDefaultValue)
                {
                    activeControlData.Default = controlData.Default;
                }
            }
            else
            {
                // We didn't find an activeControlData object...
                // ... Instantiate a new aggregate control data object that we can add to our master collection
                activeControlData = new TuningControlData()
                {
                    ControlId = controlData.ControlId,
                    RebootRequired = controlData.RebootRequired,
                    Settable = controlData.Settable,
                    Active = controlData.Active,
                    Default = controlData.Default,
                    SupportsDynamicMode = controlData.SupportsDynamicMode,

                    // Copy the values over (if all we did was point it to controlData.SupportedValues, we would modify
                    //      the existing list in place as the aggregation progresses, which could lead to disaster.
                    //      We could have also done an Intersect -> ToList, since this is always initialized to empty.
                    //      In the interest of code readability, ToList is used within the contract as well.
                    SupportedValues = controlData.SupportedValues.ToList()
                };

                // Add the control data to our master collection
                this.tuningControls.Add(activeControlData);
            }

            // Ensure active is within bounds. We don't check settable here; if a settable set contains zero supported values
            //      at this point we will have already set settable to false.
            if (activeControlData.SupportedValues.Count() > 0)
            {
                if (!activeControlData.SupportedValues.Contains(activeControlData.Active))
                {
                    decimal alignedActive = AlignToSupportedValues(activeControlData.SupportedValues, activeControlData.Active);

                    Log.LogInformation(
                        "- Active value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                        activeControlData.Active,
                        ControlIdHelper.ControlIdToString(activeControlData.ControlId),
                        alignedActive);

                    activeControlData.Active = alignedActive;
                }

                // ... and ensure the default value is within bounds
                if (!activeControlData.SupportedValues.Contains(activeControlData.Default))
                {
                    decimal alignedDefault = AlignToSupportedValues(activeControlData.SupportedValues, activeControlData.Default);

                    Log.LogInformation(
                        "- Default value of {0} for control {1} is not in the supported values collection. It is being adjusted to {2}, which is the closest appropriate supported value.",
                        activeControlData.Default,
                        ControlIdHelper.ControlIdToString(activeControlData.ControlId),
                        alignedDefault);

                    activeControlData.Default = alignedDefault;
                }
            }
            else
            {
                // If we don't have any supported values, this control cannot be considered settable.
                Log.LogInformation(
                    "- Control {0} now has zero supported values, and is being marked Settable = false",
                    ControlIdHelper.ControlIdToString(activeControlData.ControlId));

                activeControlData.Settable = false;
            }
        }
    }
}
