/*
 * Parses a frequency string and decides, from the time elapsed since the last run, whether an
 * operation is due. The accepted forms are "-" for never, or a count followed by d, w or m for
 * days, weeks or 30-day months; anything else makes the constructor throw ArgumentException.
 * ShouldTriggerOperation rejects a count of 0 and the never unit, then compares the elapsed time,
 * converted to the unit, with the count.
 */
using System;
using System.Text.RegularExpressions;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProviderFrequency
    {
        private const string ACCEPTED_PATTERN = @"^([-])$|^((\d+)([dwm]))$";
        private readonly string _rawFrequency;

        private readonly ILog LOG = LogManager.GetLogger(typeof(ProviderFrequency));

        public ProviderFrequency(string frequency)
        {
            _rawFrequency = frequency;
            // Validation runs before Parse, so Parse can rely on groups 3 and 4 being present. A
            // null input makes Regex throw; IsValid turns that into false, and so the constructor
            // throws ArgumentException.
            if (!IsValid())
            {
                throw new ArgumentException("Informed frequency does not match the expected pattern");
            }
            Parse();
        }

        public TimeUnit FrequencyUnit { get; private set; }
        public int? Frequency { get; private set; }
        private bool IsValid()
        {
            try
            {
                return Regex.IsMatch(_rawFrequency, ACCEPTED_PATTERN);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Parse()
        {
            if (_rawFrequency.Equals("-"))
            {
                Frequency = null;
                FrequencyUnit = TimeUnit.NEVER;
                return;
            }

            // The anchors allow only one match: e.g. "2w" gives "2" in group 3 and "w" in group 4.
            // A count too large for int makes int.Parse throw OverflowException out of the
            // constructor.
            var matchCollection = Regex.Matches(_rawFrequency, ACCEPTED_PATTERN);
            var lastMatch = matchCollection[matchCollection.Count - 1];
            var frequencyValue = lastMatch.Groups[3].Value;
            var frequencyUnit = lastMatch.Groups[4].Value;

            Frequency = int.Parse(frequencyValue);
            switch (frequencyUnit)
            {
                case @"d":
                    FrequencyUnit = TimeUnit.DAY;
                    break;
                case @"w":
                    FrequencyUnit = TimeUnit.WEEK;
                    break;
                case @"m":
                    FrequencyUnit = TimeUnit.MONTH;
                    break;
                case @"-":
                    FrequencyUnit = TimeUnit.NEVER;
                    break;
            }
        }

        public bool ShouldTriggerOperation(TimeSpan timeSinceLastExecution)
        {
            return IsValidFrequency && HasTimeUnitDefined && IsTimeToRun(timeSinceLastExecution);
        }

        private bool IsValidFrequency
        {
            get
            {
                // For "0d" this logs a warning and returns false. For "-", Frequency is null,
                // which is not 0, so the never case is left to HasTimeUnitDefined.
                if (Frequency.Equals(0))
                {
                    LOG.Warn("Having a frequency of execution of 0 is not a valid option");
                    return false;
                }

                return true;
            }
        }

        private bool HasTimeUnitDefined
        {
            get { return !FrequencyUnit.Equals(TimeUnit.NEVER); }
        }

        private bool IsTimeToRun(TimeSpan timeSinceLastExecution)
        {
            double diff;
            switch (FrequencyUnit)
            {
                case TimeUnit.DAY:
                    diff = timeSinceLastExecution.TotalDays;
                    break;
                case TimeUnit.WEEK:
                    diff = (timeSinceLastExecution.TotalDays) / 7;
                    break;
                case TimeUnit.MONTH:
                    // Months might have different number of days; let's approximate based on a 30-day month
                    diff = (timeSinceLastExecution.TotalDays) / 30;
                    break;
                default:
                    return false;
            }
            // E.g. 2w with 15 days elapsed gives 15 / 7 = 2.14, which is at least 2, so the
            // operation is due; 3m with 89 days gives 2.97, so it is not.
            return diff >= Frequency;
        }

        public enum TimeUnit
        {
            DAY,
            WEEK,
            MONTH,
            NEVER
        }
    }
}
