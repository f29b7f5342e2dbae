using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{

    /// <summary>
    /// Tracks the last power source in static state shared by all instances, so every BatteryUtils
    /// sees the same transitions.
    /// </summary>
    public class PowerEventsHandler : ISystemPowerEvents
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemPowerStatus(out SystemPowerStatus sps);
        private const string _DC_AC = "DC to AC";
        private const string _AC_DC = "AC to DC";
        private const string _TIME_SCHEDULE = "Time Schedule";
        private const string _AC = "AC";
        private const string _DC = "DC";
        /// <summary>
        /// Seeded from the live power state when the type is first used, so the first change event
        /// compares against that state.
        /// </summary>
        private static string _powerModeChangedLasted = GetCurrentPowerModeStatus();
        private static bool _isByEventHandler = false;
        public PowerEventsHandler()
        {
            var registrar = new SystemPowerEventsRegister(this);
        }
        public void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.StatusChange:
                    // Only sets a flag; the transition is worked out later when
                    // GetBatteryPowerStatus is called.
                    _isByEventHandler = true;
                    break;
            }
        }
        public int GetBatteryPowerStatus()
        {

            int _trigger = 0;
            if (_isByEventHandler)
            {
                _trigger = GenerateBatteryObjectByEventHandle();
            }
            else
            {
                _trigger = (int) EventTriggerStatus.TIME_SCHEDULE;
            }
            return _trigger;
        }
        public static int EnumTypeToInt<T>(T _type)
        {
            return (int) Enum.Parse(typeof(T), _type.ToString());
        }
        public static T EnumIntToType<T>(int _type)
        {
            return (T) Enum.Parse(typeof(T), _type.ToString());
        }
        private static int GenerateBatteryObjectByEventHandle()
        {
            string _currentPowerStatus = GetCurrentPowerModeStatus();
            int _trigger = (int) EventTriggerStatus.TIME_SCHEDULE;
            // Only a switch of the source is reported as a transition; a status change with no
            // switch, such as a battery percentage update, stays TIME_SCHEDULE.
            if (_currentPowerStatus.Equals(_AC) && _powerModeChangedLasted.Equals(_DC))
            {
                _trigger = (int)EventTriggerStatus.DC_TO_AC;
                _powerModeChangedLasted = _AC;
            }
            else if (_currentPowerStatus.Equals(_DC) && _powerModeChangedLasted.Equals(_AC))
            {
                _trigger = (int) EventTriggerStatus.AC_TO_DC;
                _powerModeChangedLasted = _DC;
            }
            // Cleared so the next call without a new event falls back to TIME_SCHEDULE.
            _isByEventHandler = false;
            return _trigger;
        }
        private static string GetCurrentPowerModeStatus()
        {
            if (!ACPowerPluggedIn())
            {
                return _DC;
            }
            return _AC;

        }
        private static bool ACPowerPluggedIn()
        {
            SystemPowerStatus pwr = new SystemPowerStatus();
            // get the System Power Status...
            GetSystemPowerStatus(out pwr);

            // The return value of GetSystemPowerStatus is not checked; unknown line status counts
            // as not plugged in, i.e. DC.
            if (pwr.LineStatus == ACLineStatus.Online)
            {
                return true;
            }
            return false;
        }
        private int BatteryCharge()
        {
            SystemPowerStatus pwr = new SystemPowerStatus();
            // get the System Power Status...
            GetSystemPowerStatus(out pwr);

            return pwr.BatteryLifePercent;
        }
    }

    /// <summary>
    /// The handler stays attached to the static SystemEvents.PowerModeChanged for the process
    /// lifetime; nothing detaches it.
    /// </summary>
    internal class SystemPowerEventsRegister
    {
        ISystemPowerEvents _systemEvents;
        public SystemPowerEventsRegister(ISystemPowerEvents systemEvents)
        {
            _systemEvents = systemEvents;
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(_systemEvents.OnPowerChange);
        }
    }
}
