/*
 * Exposes temperature, voltage and fan-speed sensors and fan controllers found through native FSC
 * calls as a thermal hardware service. Initialize, run by the Unity container as an injection
 * method, enumerates sensors across the sensor types and then the controllers, caching each in a
 * list. It sets the supported flag only when neither step throws. Every public call checks that
 * flag first: reads find a cached sensor by monitor ID and query the native layer by its type and
 * index, while duty-cycle writes wrap the native change in a begin and end configuration pair that
 * is discarded on failure. Monitoring start and stop log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BravaRex.Common;
using BravaRex.HardwareServices.ThermalInterfacing;

namespace BravaRex.HardwareServices
{
    public class FscThermalHardwareService : IThermalHardwareService
    {
        #region private fields

        /// <summary>
        /// Filled by InitializeMonitoring with at most one entry per monitor ID, and cleared if
        /// initialization throws.
        /// </summary>
        private readonly List<SensorHardwareData> sensorData = new List<SensorHardwareData>();

        private readonly List<ControllerHardwareData> controllerData = new List<ControllerHardwareData>();

        /// <summary>
        /// One native wrapper shared by every call, including the begin and end configuration
        /// pairs.
        /// </summary>
        private NativeMethods nativeMethods = new NativeMethods();

        #endregion

        #region public fields

        /// <summary>
        /// Both public sequences are deferred casts over the private lists, so they reflect the
        /// lists as they stand when enumerated, not when the property was read.
        /// </summary>
        public IEnumerable<ISensorHardwareData> SensorData
        {
            get
            {
                return sensorData.Select(v => (ISensorHardwareData)v);
            }
        }

        public IEnumerable<IControllerHardwareData> FanControllerData
        {
            get
            {
                return controllerData.Select(v => (IControllerHardwareData)v);
            }
        }

        #endregion

        /// <summary>
        /// Set only after both enumerations finish without an exception. While false, writes return
        /// false, reads throw, and monitoring calls do nothing.
        /// </summary>
        private bool supported = false;

        #region public methods

        /// <summary>
        /// Monitoring is enumerated before controllers, and a throw in either clears both lists so
        /// the service never runs with half its data. Failures reported through status codes only
        /// log warnings and skip items, so supported can be true with empty lists.
        /// </summary>
        [global::Unity.InjectionMethod]
        public void Initialize()
        {
            try
            {
                InitializeMonitoring();

                InitializeFanControllers();

                supported = true;
            }
            catch (Exception e)
            {
                Log.LogError(e, "Caught exception during FCS Thermal Hardware service initialization - disabling support");
                sensorData.Clear();
                controllerData.Clear();
                supported = false;
            }
        }

        /// <summary>
        /// Returns false, without throwing, when the service is unsupported, the ID is unknown, or
        /// any native step fails. dutyCycle is passed on only in manual mode.
        /// </summary>
        public bool WriteControllerDutyCycle(uint controllerId, bool automatic, decimal dutyCycle)
        {
            if (!supported)
            {
                return false;
            }

            var controller = controllerData.FirstOrDefault(v => v.FanControllerId == controllerId);
            if (controller == null)
            {
                Log.LogError("Could not locate a fan controller of ID {0}", ControlIdHelper.ControlIdToString(controllerId));
                return false;
            }

            try
            {
                Log.LogInformation("FSC Thermal Hardware Service -> Write Fan Controller Duty Cycle - Controller Id: {0}, Auto: {1}, Duty Cycle: {2}", 
                    ControlIdHelper.ControlIdToString(controllerId), automatic, dutyCycle);

                // The change must sit between BeginConfiguration and EndConfiguration. If the
                // begin fails, nothing is open, so there is nothing to discard.
                bool status = nativeMethods.BeginConfiguration();
                if (!status)
                {
                    Log.LogError("Could not start fan control configuration");
                    return false;
                }

                if (automatic)
                {
                    status = nativeMethods.SetDutyAuto(controller.ControllerIndex);
                }
                else
                {
                    status = nativeMethods.SetDutyManual(controller.ControllerIndex, dutyCycle);
                }

                if (!status)
                {
                    Log.LogError("Could not write duty information to fan controller");
                    // Closes the session opened above without committing the failed change; the
                    // discard's own result is ignored.
                    nativeMethods.EndConfiguration(FscConstants.DiscardConfigMode);
                    return false;
                }

                status = nativeMethods.EndConfiguration(FscConstants.ApplyConfigMode);
                if (!status)
                {
                    Log.LogError("Could not apply configuration changes.");
                    // The apply itself failed, so a discard is attempted as a second close, and
                    // its result is ignored.
                    nativeMethods.EndConfiguration(FscConstants.DiscardConfigMode);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.LogError(e, "FSC thermal hardware service failed to perform fan controller configuration.");
                // The discard is best effort: any exception from it is swallowed so the original
                // failure still yields false.
                try
                {
                    nativeMethods.EndConfiguration(FscConstants.DiscardConfigMode);
                }
                catch
                { }
                return false;
            }
        }

        /// <summary>
        /// Reads the sensor data from hardware.  Throw an exception if the hardware
        /// service is not supported or if the specified monitor ID is not defined.
        /// </summary>
        public decimal ReadSensorData(uint monitorId)
        {
            // Unlike the write path, reads signal errors by exceptions: NotSupportedException
            // here, InvalidOperationException for an unknown ID, and native exceptions are logged
            // and rethrown.
            if (!supported)
            {
                throw new NotSupportedException();
            }

            var sensor = sensorData.FirstOrDefault(v => v.MonitorId == monitorId);
            if (sensor == null)
            {
                Log.LogError("Attempt to read monitor ID {0} failed - not defined for the FSC thermal hardware service.", ControlIdHelper.ControlIdToString(monitorId));
                throw new InvalidOperationException(string.Format("Monitor ID {0} not defined", ControlIdHelper.ControlIdToString(monitorId)));
            }

            try
            {
                decimal value = 0.0M;
                int state = 0;
                // The native call is addressed by the sensor's type and enumeration index, not by
                // its monitor ID.
                nativeMethods.GetSensorState(sensor.Type, sensor.Index, out state, out value);
                
                return value;
            }
            catch (Exception e)
            {
                Log.LogError(e, "FSC thermal hardware service failed to read sensor data: exception encountered.");
                throw;
            }
        }

        public void StartMonitoring()
        {
            if (!supported)
            {
                return;
            }

            try
            {
                Log.LogInformation("FSC Thermal Hardware Service -> Monitoring Start");

                // A false status is only logged, so callers get no signal that monitoring did not
                // start.
                var status = nativeMethods.BeginMonitoring();
                if (!status)
                {
                    Log.LogWarning("FSC Thermal Hardware Service returned failure during BeginMonitoring call");
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "FSC thermal hardware service failed to start monitoring: exception encountered.");
            }
        }

        public void StopMonitoring()
        {
            if (!supported)
            {
                return;
            }

            try
            {
                Log.LogInformation("FSC Thermal Hardware Service -> Monitoring Stop");

                var status = nativeMethods.EndMonitoring();
                if (!status)
                {
                    Log.LogWarning("FSC Thermal Hardware Service returned failure during EndMonitoring call");
                }
            }
            catch (Exception e)
            {
                Log.LogError(e, "FSC thermal hardware service failed to stop monitoring: exception encountered.");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Reads the controller count, then for each index reads its attributes and current duty
        /// state. An index whose reads fail is skipped with a warning, and a failed count leaves
        /// the list empty without throwing.
        /// </summary>
        private void InitializeFanControllers()
        {
            Log.LogInformation("Enumerating FSC Fan Controllers");

            byte controllerCount = 0;

            var status = nativeMethods.GetControllerCount(out controllerCount);
            if (!status)
            {
                Log.LogWarning("- Failed to retrieve fan controller count");
                return;
            }

            int controllerAttributes = 0;

            for (byte n = 0; n < controllerCount; n++)
            {
                status = nativeMethods.GetControllerAttributes(n, out controllerAttributes);
                if (!status)
                {
                    Log.LogWarning("- Failed to retrieve controller attributes for controller index {0}", n);
                    continue;
                }

                bool automatic = false;
                decimal duty = 0.0M;

                status = nativeMethods.GetDutyCycle(n, out automatic, out duty);
                if (!status)
                {
                    Log.LogWarning("- Failed to retrieve duty cycle information for controller index {0}", n);
                    continue;
                }

                // The ID is 0xC0000000 plus the attributes shifted left 8 bits plus the index; for
                // example, attributes 0x05 at index 2 give 0xC0000000 + 0x500 + 2 = 0xC0000502.
                // The low byte is always the index, since the other terms have zero low bytes, so
                // IDs differ between controllers.
                uint shiftedAttributes = (uint)(controllerAttributes << 8);
                var controller = new ControllerHardwareData()
                {
                    ControllerIndex = n,
                    FanControllerId = 0xC0000000u + shiftedAttributes + n,
                    Automatic = automatic,
                    ManualDutyCycle = duty,
                };

                Log.LogInformation("+ Adding Controller {0} - Index: {3}, Automatic: {1}, Duty Cycle: {2}",
                    ControlIdHelper.ControlIdToString(controller.FanControllerId), controller.Automatic, controller.ManualDutyCycle, controller.ControllerIndex);

                controllerData.Add(controller);
            }
        }

        /// <summary>
        /// For each sensor type from 0 to 2, reads the count, then for each index reads its
        /// attributes, thresholds and mapped monitor ID. An index is skipped with a warning on any
        /// failed step or when its ID is already taken, and a failed count skips the whole type.
        /// </summary>
        private void InitializeMonitoring()
        {
            Log.LogInformation("Enumerating FSC Thermal Monitoring");

            for (int type = FscConstants.MinimumSensorType; type <= FscConstants.MaximumSensorType; type++)
            {
                decimal minimum = 0.0M;
                decimal maximum = 0.0M;

                byte sensorCount = 0;
                int sensorAttributes = 0;
                bool isController = false;

                uint monitorId = 0;

                var status = nativeMethods.GetSensorCount(type, out sensorCount);
                if (!status)
                {
                    Log.LogWarning("- Failed to retrieve sensor count for type {0}", type);
                    continue;
                }

                for (byte index = 0; index < sensorCount; index++)
                {
                    // The attributes value becomes the Usage key for the TryMapMonitorId lookup
                    // below.
                    status = nativeMethods.GetSensorAttributes(type, index, out sensorAttributes, out isController);
                    if (!status)
                    {
                        Log.LogWarning("- Failed to retreive sensor attributes for type {0}, index {1}.", type, index);
                        continue;
                    }

                    status = nativeMethods.GetSensorThresholds(type, index, out minimum, out maximum);
                    if (!status)
                    {
                        Log.LogWarning("- Failed to retrieve sensor thresholds for type {0}, index {1}.", type, index);
                        continue;
                    }

                    status = FscConstants.TryMapMonitorId(type, sensorAttributes, out monitorId);
                    if (!status)
                    {
                        Log.LogWarning("- Failed to map the sensor type {0}, index {1} to a monitor id", type, index);
                        continue;
                    }
                    
                    // The first sensor wins: a later sensor mapping to an ID already listed, such
                    // as type 0 usages 0x05 and 0x13, is dropped. This Contains is an extension
                    // method taking a predicate, not List.Contains.
                    if (sensorData.Contains(v => v.MonitorId == monitorId))
                    {
                        Log.LogWarning("- Sensor type {0}, index {1}, ID {2} ignored. Duplicate ID found.", type, index, MonitorIdHelper.MonitorIdToString(monitorId));
                        continue;
                    }

                    // Fan-speed sensors get a fixed maximum of 6000, replacing the threshold the
                    // native call reported, while the reported minimum is kept.
                    if (type == FscConstants.FanSpeedSensorType)
                    {
                        maximum = 6000;
                    }

                    Log.LogInformation("+ Adding sensor type {0}, index {1}. MonitorId: {2}, Min: {3}, Max: {4}.", 
                        type, index, MonitorIdHelper.MonitorIdToString(monitorId), minimum, maximum);

                    var sensor = new SensorHardwareData()
                    {
                        MonitorId = monitorId,
                        Type = type,
                        Index = index,
                        Minimum = minimum,
                        Maximum = maximum,
                    };

                    sensorData.Add(sensor);

                }
            }
        }

        #endregion
    }
}
