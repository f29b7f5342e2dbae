/*
 * Battery and power types: enums for AC line status, battery flags, charge state, data source and
 * what triggered an event, plus a power status struct and an interface for power mode change
 * handlers.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{
    public enum ACLineStatus : byte
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }

    public enum BatteryFlag : byte
    {
        High = 1,
        Low = 2,
        Critical = 4,
        Charging = 8,
        NoSystemBattery = 128,
        Unknown = 255
    }

    /// <summary>
    /// Sequential layout with byte-sized enums gives four bytes followed by two ints, which is the
    /// field order and sizes of Win32 SYSTEM_POWER_STATUS, so the struct can be filled by
    /// marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemPowerStatus
    {
        public ACLineStatus LineStatus;
        public BatteryFlag flgBattery;
        public byte BatteryLifePercent;
        public byte Reserved1;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    public enum BatteryDataSourceType
    {
        CASL = 0,
        WMI = 1,
    }

    public enum ChargeState
    {
        CHARGING = 1,
        DISCHARGING = 2,
        ON_AC_NOT_CHARGING = 3
    }

    public enum EventTriggerStatus
    {
        TIME_SCHEDULE = 1,
        AC_TO_DC = 2,
        DC_TO_AC = 3
    }

    public interface ISystemPowerEvents
    {
        void OnPowerChange(object s, PowerModeChangedEventArgs e);
    }
}
