using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The platform's ACPI sensors, each named by the monitor id of its sensor type and usage: temperatures (C) and
    /// fan speeds (RPM) as the BIOS reports them, voltages in V from the BIOS's mV.
    /// </summary>
    public class AcpiMonitorDevice : IHardwareMonitorAccess
    {
        private const decimal MillivoltsPerVolt = 1000;

        private readonly IAcpiMonitoringService monitoringService;
        private readonly Dictionary<uint, Sensor> sensors = new Dictionary<uint, Sensor>();
        private volatile bool started;

        public AcpiMonitorDevice(IAcpiMonitoringService monitoringService)
        {
            this.monitoringService = monitoringService;
            for (int type = FscConstants.TemperatureSensorType; type <= FscConstants.FanSpeedSensorType; type++)
            {
                foreach (AcpiMonitorInfo info in this.ReadSensors(type))
                {
                    uint monitorId;
                    if (!FscConstants.TryMapMonitorId(type, (int)info.UsageId, out monitorId) || this.sensors.ContainsKey(monitorId))
                    {
                        Log.LogWarning("ACPI sensor type {0} usage {1} ignored: no monitor id or a duplicate", type, info.UsageId);
                        continue;
                    }

                    this.sensors[monitorId] = new Sensor { Type = type, UsageId = info.UsageId, UniqueId = info.UniqueId };
                }
            }

            Log.LogInformation("ACPI monitoring has {0} sensors", this.sensors.Count);
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get { return this.sensors.Keys.Select(v => new HardwareMonitorData(v)).ToList(); }
        }

        public bool MonitorsReady
        {
            get { return this.started; }
        }

        /// <summary>
        /// Reads the sensor now; throws for a monitor this device does not have or a sensor that went away.
        /// </summary>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            Sensor sensor;
            if (!this.sensors.TryGetValue(monitorId, out sensor))
            {
                throw new InvalidOperationException("ACPI monitoring has no monitor " + MonitorIdHelper.MonitorIdToString(monitorId));
            }

            decimal value = this.ReadSensors(sensor.Type).First(v => v.UsageId == sensor.UsageId && v.UniqueId == sensor.UniqueId).CurrentValue;
            return sensor.Type == FscConstants.VoltageSensorType ? value / MillivoltsPerVolt : value;
        }

        public void StartMonitors()
        {
            this.started = true;
        }

        public void StopMonitors()
        {
            this.started = false;
        }

        private IEnumerable<AcpiMonitorInfo> ReadSensors(int type)
        {
            byte[] data = type == FscConstants.TemperatureSensorType ? this.monitoringService.GetTemperatureSensorData()
                : type == FscConstants.VoltageSensorType ? this.monitoringService.GetVoltageSensorData()
                : this.monitoringService.GetFanSensorData();
            return data == null ? Enumerable.Empty<AcpiMonitorInfo>() : AcpiHardwareSerialization.FromGetMonitorData(data);
        }

        private class Sensor
        {
            public int Type { get; set; }

            public uint UsageId { get; set; }

            public uint UniqueId { get; set; }
        }
    }
}
