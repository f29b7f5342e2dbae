namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{
    /// <summary>
    /// Static facade over one shared BatteryUtils created once in the type initialiser; failures in
    /// that constructor surface as TypeInitializationException on any call.
    /// </summary>
    public class BatteryAPI
    {

        static BatteryUtils batteryUtils;

        static BatteryAPI()
        {
            batteryUtils = new BatteryUtils();
        }

        /// <summary>
        /// Get the battery serial number
        /// </summary>
        /// <returns>serial number</returns>
        public static string GetSerialNumber()
        {
            return batteryUtils.GetBatterySerialNumber();
        }



        /// <summary>
        /// Get  battery voltage 
        /// this function will call wmi query at the first time calling in ,after that it will use cache
        /// </summary>
        /// <returns>battery voltage </returns>
        public static int? GetVoltage()
        {
            return batteryUtils.GetBatteryVoltage();
        }

        /// <summary>
        /// Get battery cycle count
        /// this function will call wmi query at the first time calling in ,after that it will use cache
        /// </summary>
        /// <returns>battery cycle count </returns>
        public static int? GetCycleCount()
        {
            return batteryUtils.GetBatteryCycleCount();
        }

        /// <summary>
        /// Get current charging rate
        /// this function will call wmi query at the first time calling in ,after that it will use cache
        /// </summary>
        /// <returns>battery current </returns>
        public static int? GetCurrent()
        {
            return batteryUtils.GetCaslBatteryCurrent();
        }

        /// <summary>
        /// Get battery charge rate
        /// </summary>
        public static int? GetChargeRate()
        {
            return batteryUtils.GetWMIBatteryChargeRate();
        }

        /// <summary>
        /// Get Battery CT Number
        /// </summary>
        /// <returns>CT Number</returns>
        public static string GetCTNumber()
        {
            return batteryUtils.GetCaslBatteryCTNumber();
        }

        public static int? GetRemainingChargeCapacity()
        {
            return batteryUtils.GetBatteryRemainingChargeCapacity();
        }

        public static ChargeState GetChargeState()
        {
            return batteryUtils.GetWMIBatteryChargeState();
        }

        public static int? GetChargeStateMonitor()
        {
            // Returns the charge state converted to a nullable int for monitoring instead of the
            // enum.
            return PowerEventsHandler.EnumTypeToInt(batteryUtils.GetWMIBatteryChargeState());
        }

        public static int? BatteryStatusRegister()
        {
            return batteryUtils.GetCaslBatteryStatusRegister();
        }

        public static int? BatteryMaxError()
        {
            return batteryUtils.GetCaslBatteryMaxError();
        }

        public static string BatteryCellVoltages()
        {
            return batteryUtils.GetCaslBatteryCellVoltages();
        }

        public static int? GetDischargeRate()
        {
            return batteryUtils.GetWMIBatteryDischargeRate();
        }
        
        public static int? GetTemperature()
        {
            return batteryUtils.GetBatteryTemperature();
        }
        
        public static int? GetFullChargeCapacity()
        {
            return batteryUtils.GetBatteryFullChargeCapacity();
        }

        public static int? GetRuntimeToEmpty()
        {
            return batteryUtils.GetWMIBatteryRuntimeToEmpty();
        }

        public static int? GetEventTrigger()
        {
            return batteryUtils.GetPowerStatusBatteryEventTrigger();
        }

        public static bool IsBatteryAvailableAndRefresh()
        {
            return batteryUtils.IsBatteryAvailableAndRefresh();
        }
        
    }
}
