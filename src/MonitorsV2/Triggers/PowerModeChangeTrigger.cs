/*
 * Raises a trigger event when Windows reports a power mode change of a kind named in the settings.
 * The constructor parses a comma-separated, case-insensitive list of PowerModes names. It
 * subscribes to the static SystemEvents.PowerModeChanged only if at least one name parsed. The
 * handler filters by that list and forwards the mode name under ID_POWER_MODE.
 */
using System;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    /// <summary>
    /// A trigger event that fires off when the power configuration in the computer change
    /// </summary>
    public class PowerModeChangeTrigger : Trigger
    {
        public const string ID_POWER_MODE = "POWER_MODE";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(PowerModeChangeTrigger));

        private readonly List<PowerModes> _pwModeChangeConfig;

        public PowerModeChangeTrigger(string settings) : base(settings)
        {
            // E.g. "resume,Suspend" yields Resume and Suspend. An entry that fails to parse is
            // logged together with the whole settings string and skipped, and parsing goes on with
            // the next entry.
            var eventNames = settings.Split(',');
            _pwModeChangeConfig = new List<PowerModes>();
            foreach (var eventName in eventNames)
            {
                PowerModes mode;
                if (Enum.TryParse(eventName, true, out mode))
                {
                    _pwModeChangeConfig.Add(mode);
                }
                else
                {
                    LOG.WarnFormat("Invalid setting: {0}", settings);
                }
            }

            if (_pwModeChangeConfig.Count > 0)
            {
                SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
            }
        }

        /// <summary>
        /// Uses the same Count check as the constructor, so it only removes a handler that was
        /// added.
        /// </summary>
        ~PowerModeChangeTrigger()
        {
            if (_pwModeChangeConfig.Count > 0)
            {
                SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged;
            }
        }

        private void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The lock makes concurrent notifications raise their events one at a time.
            lock(this)
            {
                if ((e.Mode == PowerModes.StatusChange && _pwModeChangeConfig.Contains(PowerModes.StatusChange)) ||
                    (e.Mode == PowerModes.Resume && _pwModeChangeConfig.Contains(PowerModes.Resume)) ||
                    (e.Mode == PowerModes.Suspend && _pwModeChangeConfig.Contains(PowerModes.Suspend)))
                {
                    // Consumers read the mode name under ID_POWER_MODE, e.g. "Resume".
                    RaiseEvent(EventArgs.Empty, new Dictionary<string, string>() { { ID_POWER_MODE, e.Mode.ToString() } });
                }
            }
        }

    }
}
