/*
 * Holds one group of computed statistics: values of the group-by columns, sample-count properties,
 * timestamps and one StatisticElement per property. Names are registered first with null values
 * through AddKey and filled in later by the setters.
 */
using System;
using System.Collections.Generic;


using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    public class StatisticGroup
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(StatisticGroup));
        public Dictionary<string, object> GroupKeys { get; private set; } = new Dictionary<string, object>();
        public Dictionary<string, object> SampleCountProperty { get; private set; } = new Dictionary<string, object>();
        public Dictionary<string, object> TimeStamp { get; private set; } = new Dictionary<string, object>();
        public List<StatisticElement> Statistics { get; set; } = new List<StatisticElement>();

        /// <summary>
        /// isJsonProperties chooses the sample-count dictionary instead of the group keys; a name
        /// already present keeps its current value.
        /// </summary>
        public void AddKey(string propName, bool isJsonProperties)
        {
            if (isJsonProperties)
            {
                if (SampleCountProperty == null)
                {
                    SampleCountProperty = new Dictionary<string, object>();
                }
                // Add only once
                if (!SampleCountProperty.ContainsKey(propName))
                {
                    SampleCountProperty.Add(propName, null);
                }
                return;
            }
            if (GroupKeys == null)
            {
                GroupKeys = new Dictionary<string, object>();
            }
            // Add only once
            if (!GroupKeys.ContainsKey(propName))
            {
                GroupKeys.Add(propName, null);
            }
        }

        /// <summary>
        /// Values are paired with column names by position, so keyValues needs at least as many
        /// entries: columns [A,B] with values [1,2] set A=1 and B=2, overwriting or adding each.
        /// </summary>
        public void SetGroupKeyValues(List<string> columnsToGroupBy, object[] keyValues)
        {
            int i = 0;
            foreach (string colName in columnsToGroupBy)
            {
                if (GroupKeys.ContainsKey(colName))
                {
                    GroupKeys[colName] = keyValues[i];
                }
                else
                {
                    GroupKeys.Add(colName, keyValues[i]);
                }
                i++;
            }
        }

        /// <summary>
        /// Adds or overwrites; an exception, such as one from a null key, is logged as a warning
        /// instead of thrown.
        /// </summary>
        public void SetSampleCountValues(string sampleCountKey, object sampleCountValue)
        {
            try
            {
                if (SampleCountProperty.ContainsKey(sampleCountKey))
                {
                    SampleCountProperty[sampleCountKey] = sampleCountValue;
                }
                else
                {
                    SampleCountProperty.Add(sampleCountKey, sampleCountValue);
                }
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to Set SampleCount Values Reason : " + ex);
            }
        }

        public void SetTimeStamp(string timeStampKey, object timeStampValue)
        {
            try
            {
                // Add rather than overwrite: a repeated key throws, the exception is logged, and
                // the first timestamp stays in place.
                TimeStamp.Add(timeStampKey, timeStampValue);
            }
            catch (Exception ex)
            {
                LOG.Warn("Unable to Set SampleCount Values Reason : " + ex);
            }
        }

        public void AddStatistic(StatisticElement newElement)
        {
            if (Statistics == null)
            {
                Statistics = new List<StatisticElement>();
            }
            // Appends without checking for an existing element for the same property.
            Statistics.Add(newElement);
        }
    }
}
