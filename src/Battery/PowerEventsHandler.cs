/*
 * Classifies why battery data is being collected: as a switch between AC and battery power, or as
 * a scheduled read. The constructor subscribes OnPowerChange to the system power-mode event, which
 * only marks a status change as pending; the next GetBatteryPowerStatus call compares the current
 * power source with the last one seen and clears the mark. Both the mark and the last source are
 * static, so all instances share them.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{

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
        /// Taken from the power source when the type is first used, so the first switch is measured
        /// against that state.
        /// </summary>
        private static string _lastPowerMode = GetCurrentPowerModeStatus();
        private static bool _isStatusChangePending = false;
        public PowerEventsHandler()
        {
            new SystemPowerEventsRegister(this);
        }
        /// <summary>
        /// Other modes, such as Resume and Suspend, are ignored.
        /// </summary>
        public void OnPowerChange(object s, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.StatusChange:
                    _isStatusChangePending = true;
                    break;
            }
        }
        public int GetBatteryPowerStatus()
        {

            int trigger;
            // Without a pending status change, the power source is not queried at all.
            if (_isStatusChangePending)
            {
                trigger = GenerateBatteryObjectByEventHandle();
            }
            else
            {
                trigger = (int) EventTriggerStatus.TIME_SCHEDULE;
            }
            return trigger;
        }
        /// <summary>
        /// Converts through the enum name: ToString gives the name and Enum.Parse maps it back, so
        /// the result is the member's numeric value.
        /// </summary>
        public static int EnumTypeToInt<T>(T value)
        {
            return (int) Enum.Parse(typeof(T), value.ToString());
        }
        public static T EnumIntToType<T>(int value)
        {
            // Enum.Parse also accepts numeric text, so a number with no named member still
            // converts to that value.
            return (T) Enum.Parse(typeof(T), value.ToString());
        }
        private static int GenerateBatteryObjectByEventHandle()
        {
            string currentPowerStatus = GetCurrentPowerModeStatus();
            int trigger = (int) EventTriggerStatus.TIME_SCHEDULE;
            // Only a switch of the source is reported as a transition; a status change with no
            // switch, such as a battery percentage update, stays TIME_SCHEDULE.
            if (currentPowerStatus.Equals(_AC) && _lastPowerMode.Equals(_DC))
            {
                trigger = (int)EventTriggerStatus.DC_TO_AC;
                _lastPowerMode = _AC;
            }
            else if (currentPowerStatus.Equals(_DC) && _lastPowerMode.Equals(_AC))
            {
                trigger = (int) EventTriggerStatus.AC_TO_DC;
                _lastPowerMode = _DC;
            }
            _isStatusChangePending = false;
            return trigger;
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
            // get the System Power Status...
            GetSystemPowerStatus(out SystemPowerStatus powerStatus);

            // Any status other than Online counts as battery power.
            if (powerStatus.LineStatus == ACLineStatus.Online)
            {
                return true;
            }
            return false;
        }
        private int BatteryCharge()
        {
            // get the System Power Status...
            GetSystemPowerStatus(out SystemPowerStatus powerStatus);

            return powerStatus.BatteryLifePercent;
        }
    }

    internal class SystemPowerEventsRegister
    {
        ISystemPowerEvents _systemEvents;
        public SystemPowerEventsRegister(ISystemPowerEvents systemEvents)
        {
            _systemEvents = systemEvents;
            // PowerModeChanged is a static event, so it keeps the handler reachable while
            // subscribed, though the register object itself is not kept.
            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(_systemEvents.OnPowerChange);
        }
    }
}
