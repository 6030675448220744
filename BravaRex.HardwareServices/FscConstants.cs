/*
 * Holds the sensor-type and configuration-mode constants used by the thermal service, and a fixed
 * table mapping each sensor type and usage code pair to a monitor ID. TryMapMonitorId scans the
 * table in order and returns the first matching row, so row order decides which ID a pair gets if
 * it is listed more than once. The sensor type range bounds the loop the thermal service runs when
 * enumerating sensors. The two mode values choose whether an ended configuration is discarded or
 * applied.
 */
using System;
using System.Linq;

namespace BravaRex.HardwareServices
{
    public class FscConstants
    {
        // usage mapping

        public const int MinimumSensorType = 0;

        /// <summary>
        /// These three values are both the Type column of the mapping table and the sensor type
        /// codes passed to the native sensor calls.
        /// </summary>
        public const int TemperatureSensorType = 0x0;
        public const int VoltageSensorType = 0x1;
        public const int FanSpeedSensorType = 0x2;

        /// <summary>
        /// MinimumSensorType and this value bound the inclusive type loop in InitializeMonitoring.
        /// A new sensor type needs this raised and table rows added for it.
        /// </summary>
        public const int MaximumSensorType = 0x2;

        /// <summary>
        /// Argument to EndConfiguration: DiscardConfigMode drops pending changes and
        /// ApplyConfigMode commits them. The service discards after any failed step once a
        /// configuration is open.
        /// </summary>
        public const int DiscardConfigMode = 0;
        public const int ApplyConfigMode = 1;

        /// <summary>
        /// Private row type for the table. Usage is compared with the attributes value the native
        /// layer reports for a sensor, not with the sensor's index.
        /// </summary>
        class FscUsageMapping
        {
            public int Type { get; set; }
            public int Usage { get; set; }
            public uint MonitorId { get; set; }
        }
        /// <summary>
        /// Lookup table from Type and Usage to MonitorId. Several usages share one MonitorId; for
        /// example, type 0 usages 0x05, 0x13, 0x14 and 0x15 all give 0xA1000005. Because the
        /// thermal service keeps only the first sensor that maps to a given ID, later sensors
        /// sharing it are skipped. Rows are unsorted, so lookup cost grows linearly with the table.
        /// </summary>
        static FscUsageMapping[] usageMappings = new FscUsageMapping[] {
            // TEMPERATURE SENSORS			
				new FscUsageMapping() { Type= 0x00, Usage= 0x01, MonitorId= 0xA1000001, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x02, MonitorId= 0xA1000002, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x03, MonitorId= 0xA1000003, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x04, MonitorId= 0xA1000004, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x05, MonitorId= 0xA1000005, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x06, MonitorId= 0xA5000001, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x07, MonitorId= 0xA1000007, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x08, MonitorId= 0xA1000008, },

				new FscUsageMapping() { Type= 0x00, Usage= 0x09, MonitorId= 0xA1000009, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0A, MonitorId= 0xA100000A, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0B, MonitorId= 0xA100000B, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0C, MonitorId= 0xA5000002, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0D, MonitorId= 0xA100000D, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0E, MonitorId= 0xA100000E, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x0F, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x10, MonitorId= 0xA1000010, },

				new FscUsageMapping() { Type= 0x00, Usage= 0x11, MonitorId= 0xA5000003, },

				new FscUsageMapping() { Type= 0x00, Usage= 0x12, MonitorId= 0xA1000014, },

				new FscUsageMapping() { Type= 0x00, Usage= 0x13, MonitorId= 0xA1000005, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x14, MonitorId= 0xA1000005, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x15, MonitorId= 0xA1000005, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x16, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x17, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x18, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x19, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1A, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1B, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1C, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1D, MonitorId= 0xA1000006, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1E, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1E, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x1F, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x20, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x21, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x22, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x23, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x24, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x25, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x26, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x27, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x28, MonitorId= 0xA100000F, },
				new FscUsageMapping() { Type= 0x00, Usage= 0x29, MonitorId= 0xA100000F, },
				
				// VOLTAGE SENSORS			
				new FscUsageMapping() { Type= 0x01, Usage= 0x01, MonitorId= 0xA2000001, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x02, MonitorId= 0xA2000002, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x03, MonitorId= 0xA2000003, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x04, MonitorId= 0xA2000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x05, MonitorId= 0xA2000005, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x06, MonitorId= 0xA2000006, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x07, MonitorId= 0xA2000007, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x08, MonitorId= 0xA2000008, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x09, MonitorId= 0xA5000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0A, MonitorId= 0xA5000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0B, MonitorId= 0xA5000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0C, MonitorId= 0xA5000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0D, MonitorId= 0xA200000D, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0E, MonitorId= 0xA200000E, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x0F, MonitorId= 0xA200000F, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x10, MonitorId= 0xA2000015, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x11, MonitorId= 0xA2000011, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x12, MonitorId= 0xA2000012, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x13, MonitorId= 0xA5000005, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x14, MonitorId= 0xA2000014, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x15, MonitorId= 0xA2000004, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x16, MonitorId= 0xA5000006, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x17, MonitorId= 0xA5000007, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x18, MonitorId= 0xA5000008, },
				new FscUsageMapping() { Type= 0x01, Usage= 0x19, MonitorId= 0xA5000009, },
				
				// FAN TACH SENSORS		
				new FscUsageMapping() { Type= 0x02, Usage= 0x01, MonitorId= 0xA4000001, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x02, MonitorId= 0xA4000002, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x03, MonitorId= 0xA4000003, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x04, MonitorId= 0xA4000004, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x05, MonitorId= 0xA4000005, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x06, MonitorId= 0xA4000006, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x07, MonitorId= 0xA4000007, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x08, MonitorId= 0xA4000008, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x09, MonitorId= 0xA4000009, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0A, MonitorId= 0xA400000A, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0B, MonitorId= 0xA400000B, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0C, MonitorId= 0xA400000C, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0D, MonitorId= 0xA400000D, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0E, MonitorId= 0xA500000A, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x0F, MonitorId= 0xA400000E, },
				new FscUsageMapping() { Type= 0x02, Usage= 0x10, MonitorId= 0xA500000B, },
        };

        #region public methods

        /// <summary>
        /// Returns true with the MonitorId of the first row whose Type and Usage both match,
        /// otherwise false with monitorId set to 0. For example, type 1, usage 0x10 yields
        /// 0xA2000015, while type 2, usage 0x11 has no row and yields false. Since 0 is also the
        /// failure value, callers must check the return value rather than the ID.
        /// </summary>
        public static bool TryMapMonitorId(int type, int usage, out uint monitorId)
        {
            // FirstOrDefault gives null for this class type when no row matches, which the null
            // check below relies on.
            var mapping = usageMappings.FirstOrDefault(v => v.Type == type && v.Usage == usage);
            if (mapping != null)
            {
                monitorId = mapping.MonitorId;
                return true;
            }
            monitorId = 0;
            return false;
        }

        #endregion
    }
}
