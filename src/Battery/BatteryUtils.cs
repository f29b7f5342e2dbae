/*
 * Reads battery values for the analytics data, preferring the CASL library and falling back to
 * WMI. When CASL is present, IsBatteryAvailableAndRefresh must run first, since it builds the
 * _casl object that the CASL getters read; before that, or without CASL, the access throws inside
 * each getter's try, and its catch returns null or tries the WMI query. Numeric getters parse text
 * with Int32.TryParse and give null when no source yields a number. Serials from WMI are checked
 * against a list of invalid serials read once from configuration.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{
    public class BatteryUtils
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BatteryUtils));
        private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(BatteryUtils));
        /// <summary>
        /// Null until IsBatteryAvailableAndRefresh succeeds on a CASL machine; each such call
        /// replaces it with a new object.
        /// </summary>
        private BatteryCaslCommon _casl;

        private static readonly string VALUE_NA_DEFAULT = null;

        /// <summary>
        /// Never assigned in this class, so it stays null; it is the "not available" result of
        /// every int? getter.
        /// </summary>
        private int? VALUE_INT_DEFAULT;

        /// <summary>
        /// Filled on first use by GetBatteryIsValid and kept for the instance's lifetime, so
        /// configuration read after that first check is not seen.
        /// </summary>
        private List<string> _invalidBatterySerialNo;

        /// <summary>
        /// Created with the instance; its constructor adds a subscription to system power-mode
        /// events.
        /// </summary>
        private PowerEventsHandler _powerEventsHandler = new PowerEventsHandler();

        #region Public Methods
        /// <summary>
        /// With CASL, availability means the CASL battery object could be built, and that object is
        /// kept for the getters. Without CASL, each WMI class is queried in turn, and the first
        /// query that does not throw makes the result true; _casl is not touched on that path.
        /// </summary>
        public bool IsBatteryAvailableAndRefresh()
        {
            bool isAvailable;
            if (CaslUtils.CaslPresent)
            {
                try
                {
                    _casl = new BatteryCaslCommon();
                    isAvailable = true;
                }
                catch (Exception)
                {
                    isAvailable = false;
                }
            }
            else
            {
                Dictionary<string, string> queryList = new Dictionary<string, string>
                {
                    {"root\\wmi:BatteryCycleCount","InstanceName"},
                    {"root\\wmi:BatteryFullChargedCapacity","InstanceName"},
                    {"root\\wmi:BatteryRuntime","InstanceName"},
                    {"root\\wmi:BatteryStaticData","InstanceName"},
                    {"root\\wmi:BatteryStatus","InstanceName"},
                    {"root\\cimv2:Win32_Battery","DeviceID"},
                    {"root\\cimv2:Win32_PortableBattery","DeviceID"},
                };

                bool queryStatus = false;
                foreach (KeyValuePair<string, string> query in queryList)
                {
                    if (IsBatteryAvaliableWmi(query.Key, query.Value))
                    {
                        queryStatus = true;
                        break;
                    };
                };

                return queryStatus;
            }
            return isAvailable;
        }

        /// <summary>
        /// Battery
        /// Key:\\StoreLM\CT Number
        /// Type:System.String
        /// </summary>
        /// <returns>System.String or null if value is not available</returns>
        public string GetCaslBatteryCTNumber()
        {
            string value = null;
            try
            {
                // Any failure, including a null _casl, gives null; an empty label also gives null,
                // while a label of spaces only comes back trimmed to an empty string.
                value = _casl._batteryInfo.getCurrentData().CTLabel;
                if (string.IsNullOrEmpty(value))
                {
                    value = null;
                }
                else
                {
                    value = value.Trim();
                }
            }
            catch (Exception)
            {
                value = null;
            }
            return value;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\StatusRegister
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetCaslBatteryStatusRegister()
        {
            // A StatusWord that is not a plain decimal integer, such as "0x1A" or an empty string,
            // fails TryParse and leaves the null default; this value has no WMI fallback.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().StatusWord, out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\MaxError
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetCaslBatteryMaxError()
        {
            // Same parsing as the status register: text that is not a decimal integer, or any
            // failure reaching CASL, gives null.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().MaxError, out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }

        /// <summary>
        /// Battery
        /// Key:\\StoreLM\Cell1 voltage/2 voltage/3 voltage/4 voltage
        /// Type:System.String
        /// </summary>
        /// <returns>System.String or null if value is not available</returns>
        public string GetCaslBatteryCellVoltages()
        {
            string result = null;
            try
            {
                string cellVoltage1 = _casl._batteryInfo.getCurrentData().CellVoltage1;
                string cellVoltage2 = _casl._batteryInfo.getCurrentData().CellVoltage2;
                string cellVoltage3 = _casl._batteryInfo.getCurrentData().CellVoltage3;
                string cellVoltage4 = _casl._batteryInfo.getCurrentData().CellVoltage4;
                // Null only when all four cells are null or empty; otherwise the values are joined
                // in order with empty slots kept, so "3.7", "3.8", null and "" give "3.7,3.8,,".
                if (String.IsNullOrEmpty(cellVoltage1) && String.IsNullOrEmpty(cellVoltage2) && String.IsNullOrEmpty(cellVoltage3) && String.IsNullOrEmpty(cellVoltage4))
                {
                    result = null;
                }
                else
                {
                    result = cellVoltage1 + "," + cellVoltage2 + "," + cellVoltage3 + "," + cellVoltage4;
                }
            }
            catch (Exception)
            {
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\SerialNumber
        /// Type:System.String
        /// </summary>
        /// <returns>System.String or null if value is not available</returns>
        public string GetBatterySerialNumber()
        {
            string value;
            try
            {
                // The CASL serial is used whenever it is non-empty and is not checked against the
                // invalid list; an empty value or any CASL failure falls back to WMI, whose result
                // has already passed that check.
                value = _casl._batteryInfo.getCurrentData().SerialNumber;

                if (string.IsNullOrEmpty(value))
                {
                    value = GetSerialNumberByWMI();
                }
            }
            catch (Exception)
            {
                value = GetSerialNumberByWMI();
            }
            // A CASL serial of spaces only ends here as an empty string rather than null.
            if (!string.IsNullOrEmpty(value)) value = value.Trim();
            return value;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\Last full charge capacity
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>        
        public int? GetBatteryFullChargeCapacity()
        {
            // Falls back to WMI both when the CASL text is not an integer and when reading CASL
            // throws, so a machine without CASL, or a call before IsBatteryAvailableAndRefresh,
            // gets the WMI value.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().LastFullChargeCapacity, out intValue))
                {
                    result = intValue;
                }
                else
                {
                    result = GetFullChargeCapacityByWMI();
                }
            }
            catch (Exception)
            {
                result = GetFullChargeCapacityByWMI();
            }
            return result;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\RemainingCapacity
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetBatteryRemainingChargeCapacity()
        {
            // Same CASL-then-WMI fallback as the full charge capacity, reading RemainingCapacity
            // from BatteryStatus.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().RemainingCapacity, out intValue))
                {
                    result = intValue;
                }
                else
                {
                    result = GetRemainingChargeCapacityByWMI();
                }
            }
            catch (Exception)
            {
                result = GetRemainingChargeCapacityByWMI();
            }
            return result;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\Current
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetCaslBatteryCurrent()
        {
            // No WMI fallback: null unless CASL gives a decimal integer.
            try
            {
                int? result = VALUE_INT_DEFAULT;
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().Current, out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\Voltage
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetBatteryVoltage()
        {
            // Same CASL-then-WMI fallback, reading Voltage from BatteryStatus.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().Voltage, out intValue))
                {
                    result = intValue;
                }
                else
                {
                    result = GetVoltageByWMI();
                }
            }
            catch (Exception)
            {
                result = GetVoltageByWMI();
            }
            return result;
        }


        /// <summary>
        /// Battery
        /// Key:\\battery\Temperature
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetBatteryTemperature()
        {
            // Same CASL-then-WMI fallback; the WMI path reads a thermal zone and converts it to
            // degrees Celsius.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().Temperature, out intValue))
                {
                    result = intValue;
                }
                else
                {
                    result = GetTemperatureByWMI();
                }
            }
            catch (Exception)
            {
                result = GetTemperatureByWMI();
            }
            return result;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\CycleCount
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetBatteryCycleCount()
        {
            // Same CASL-then-WMI fallback, reading CycleCount from BatteryCycleCount.
            int? result = VALUE_INT_DEFAULT;
            try
            {
                int intValue;
                if (Int32.TryParse(_casl._batteryInfo.getCurrentData().CycleCount, out intValue))
                {
                    result = intValue;
                }
                else
                {
                    result = GetCycleCountByWMI();
                }
            }
            catch (Exception)
            {
                result = GetCycleCountByWMI();
            }
            return result;
        }

        /// <summary>
        /// Key Battery
        /// Key:\\battery\ChargeRate
        /// TypeSystem.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetWMIBatteryChargeRate()
        {
            // WMI only; a missing value, unparsable text or a failed query gives null.
            try
            {
                int? result = VALUE_INT_DEFAULT;
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "ChargeRate"), out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\DischargeRate
        /// TypeSystem.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetWMIBatteryDischargeRate()
        {
            try
            {
                int? result = VALUE_INT_DEFAULT;
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "DischargeRate"), out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\ChargeState
        /// TypeChargeState
        /// </summary>
        /// <returns>ChargeState of the battery</returns>
        public ChargeState GetWMIBatteryChargeState()
        {
            // Neither query is guarded, so a WMI failure, or text that Convert.ToBoolean cannot
            // read as true or false, throws to the caller; a null value reads as false. Both flags
            // set, or neither, falls to ON_AC_NOT_CHARGING.
            string dischargingValue = WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "Discharging");
            bool isCharging = Convert.ToBoolean(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "Charging"));
            bool discharging = Convert.ToBoolean(dischargingValue);

            ChargeState result;
            if (discharging && !isCharging)
            {
                result = ChargeState.DISCHARGING;
            }
            else if (!discharging & isCharging)
            {
                result = ChargeState.CHARGING;
            }
            else
            {
                result = ChargeState.ON_AC_NOT_CHARGING;
            }

            return result;
        }

        /// <summary>
        /// Battery
        /// Key:\\battery\EstimatedRuntime ( This is valid only when the battery is Discharging)
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetWMIBatteryRuntimeToEmpty()
        {
            try
            {
                int? result = VALUE_INT_DEFAULT;
                int intValue;
                // The charge state is checked first, so while charging or on AC the runtime is
                // never queried and null is returned; an exception from that check is caught below
                // and also gives null.
                if (GetWMIBatteryChargeState() == ChargeState.DISCHARGING &&
                    Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryRuntime", "EstimatedRuntime"), out intValue))
                {
                    result = intValue;
                }
                return result;
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }
        /// <summary>
        /// Key:\\ta\StatusPowerEventTrigger
        /// Type:System.Int32
        /// </summary>
        /// <returns>System.Int32 or null if value is not available</returns>
        public int? GetPowerStatusBatteryEventTrigger()
        {
            try
            {
                return _powerEventsHandler.GetBatteryPowerStatus();
            }
            catch (Exception)
            {
                return VALUE_INT_DEFAULT;
            }
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Only whether the query throws matters; a query that returns, whatever value it gives,
        /// counts as a battery being present.
        /// </summary>
        private bool IsBatteryAvaliableWmi(string table, string column)
        {
            try
            {
                WmiUtils.GetSingleWmiValue<string>(table, column);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each private WMI reader swallows any failure and returns null, so the public getters
        /// never see a WMI exception from them.
        /// </summary>
        private int? GetVoltageByWMI()
        {
            try
            {
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "Voltage"), out intValue))
                {
                    return intValue;
                }
            }
            catch (Exception)
            {
            }

            return VALUE_INT_DEFAULT;
        }


        private int? GetFullChargeCapacityByWMI()
        {
            try
            {
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryFullChargedCapacity", "FullChargedCapacity"), out intValue))
                {
                    return intValue;
                }
            }
            catch (Exception)
            {
            }

            return VALUE_INT_DEFAULT;
        }

        private string GetSerialNumberByWMI()
        {
            string value;
            try
            {
                value = WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStaticData", "SerialNumber");

                // The trimmed serial is what gets checked; a listed or blank serial makes the
                // result null, otherwise the trimmed text is returned.
                if (String.IsNullOrEmpty(value) || !GetBatteryIsValid(value.Trim()))
                {
                    value = null;
                }
                else
                {
                    value = value.Trim();
                }
            }
            catch (Exception)
            {
                value = null;
            }

            return value;
        }

        private int? GetCycleCountByWMI()
        {
            try
            {
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryCycleCount", "CycleCount"), out intValue))
                {
                    return intValue;
                }
            }
            catch (Exception)
            {
            }
            return VALUE_INT_DEFAULT;
        }

        private int? GetRemainingChargeCapacityByWMI()
        {
            try
            {
                int intValue;
                if (Int32.TryParse(WmiUtils.GetSingleWmiValue<string>("root\\wmi:BatteryStatus", "RemainingCapacity"), out intValue))
                {
                    return intValue;
                }
            }
            catch (Exception)
            {
            }
            return VALUE_INT_DEFAULT;
        }

        private int? GetTemperatureByWMI()
        {
            try
            {
                string queryString = "SELECT * FROM MSAcpi_ThermalZoneTemperature WHERE InstanceName='ACPI\\\\ThermalZone\\\\BATZ_0'";
                int intValue;
                if (Int32.TryParse(WmiUtils.GetQueryWmiValue<string>("\\root\\wmi", queryString, "CurrentTemperature"), out intValue))
                {
                    // CurrentTemperature is in tenths of a kelvin; integer division drops the
                    // tenth, so 3032 becomes 303 and then 30 °C.
                    return intValue / 10 - 273;
                }
            }
            catch (Exception)
            {
            }
            return VALUE_INT_DEFAULT;
        }

        private bool GetBatteryIsValid(string serialNumber)
        {
            bool valid = true;
            if (_invalidBatterySerialNo == null)
            {
                // A null list from configuration, or no configuration instance, gives a built-in
                // list of one entry; an empty list from configuration is kept, and then every
                // non-blank serial is valid.
                _invalidBatterySerialNo = TaConfigurationFile.Instance?.ReadList<string>("providers.Battery.invalidBatteryId");
                if (_invalidBatterySerialNo == null)
                {
                    _invalidBatterySerialNo = new List<string>();
                    _invalidBatterySerialNo.Add("00001 2000/01/31");
                }
            }

            // Reached from GetSerialNumberByWMI by a serial of spaces only, trimmed to empty; that
            // case is also written to the Windows event log.
            if (string.IsNullOrEmpty(serialNumber))
            {
                valid = false;
                string message = "No Battery SerialNo Found.";
                LOG.Info(message);
                _logManager.LogWindowsEventInformation(message, WindowsEventCodes.Battery_SerialNoNotFound);
            }
            else if (!string.IsNullOrEmpty(serialNumber))
            {
                foreach (var serial in _invalidBatterySerialNo ?? Enumerable.Empty<string>())
                {
                    // Entries are trimmed but compared whole and case-sensitively, so " ABC " in
                    // configuration matches the serial "ABC" but "abc" does not.
                    if (!string.IsNullOrEmpty(serial) && serial.Trim() == serialNumber)
                    {
                        valid = false;
                        LOG.Info("Battery SerialNo : '" + serialNumber + "' found as a invalid. Stop collecting data for SerialNo : '" + serialNumber + "'.");
                        break;
                    }
                }
            }
            return valid;
        }

        #endregion
    }
}
