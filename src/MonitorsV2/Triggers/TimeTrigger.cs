/*
 * Raises a trigger event, with empty trigger data, each time a fixed interval elapses; the
 * interval is parsed from the settings as a TimeSpan.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Triggers
{
    public class TimeTrigger : Trigger
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TimeTrigger));

        private Timer _timer;

        public TimeTrigger(string settings) : base(settings)
        {
            TimeSpan ts;
            // E.g. "00:15:00" gives a repeating timer of 900000 ms. A value that fails to parse
            // leaves no timer, so the trigger never fires. A zero or negative span makes the Timer
            // constructor throw ArgumentException.
            if (TimeSpan.TryParse(settings, out ts))
            {
                _timer = new Timer(ts.TotalMilliseconds);
                _timer.AutoReset = true;
                _timer.Elapsed += TimerElapsed;
                _timer.Start();
            }
            else
            {
                LOG.WarnFormat("Unable to parse TimeSpan from setting {0}", settings);
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            RaiseEvent(EventArgs.Empty, new Dictionary<string, string>());
        }
    }
}
