/*
 * Turns a batch of JSON sample packets into per-key StatisticGroup results. Process stores the
 * aggregate timestamp and hands the packets to ProcessContent, which extracts each packet's Sample
 * entries and groups them by the key columns of the first configured StatisticGroup. For
 * aggregation type 1 it further splits each key group into hourly buckets with their own
 * timestamps. Each group's samples feed the template statistic elements, and their processed
 * clones are stored as a new group in Evaluations when enough samples were seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic
{
    public class StatisticSummary
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(StatisticSummary));
        /// <summary>
        /// Template groups from the constructor. Only the first is used, both for its key columns
        /// and for its statistic elements, which are refilled for every group.
        /// </summary>
        private readonly List<StatisticGroup> CustomAttrEvaluations;

        /// <summary>
        /// Replaced with a new list on each batch that passes the early checks. It holds one entry
        /// per qualifying key group, or per key and hour.
        /// </summary>
        public List<StatisticGroup> Evaluations { get; set; }

        /// <summary>
        /// Set by Process and overwritten with each hourly bucket's start under aggregation type 1,
        /// so after such a run it holds the last bucket's start.
        /// </summary>
        public string Timestamp { get; private set; }

        public StatisticSummary(List<StatisticGroup> statisticGroups)
        {
            CustomAttrEvaluations = statisticGroups;
        }

        /// <summary>
        /// Returns false for an empty batch, no templates or a grouping failure, and true even if
        /// no group reached minSamplePoint. aggregateTime stamps the groups for types 0 and 2, and
        /// other aggType values produce no groups.
        /// </summary>
        public bool Process(object[] samples, int minSamplePoint, string aggregateTime, object value,int maxAllowedSample, int aggType)
        {
            Timestamp = aggregateTime;
            return ProcessContent(samples, minSamplePoint,value,maxAllowedSample, aggType);
        }

        /// <summary>
        /// Rounds a yyyyMMddTHHmmss stamp down to its aggregation period: type 0 to the minute, 1
        /// to the hour and 2 to the half hour. Example: 14:37:12 becomes 14:37:00, 14:00:00 or
        /// 14:30:00 respectively. Other types leave the default DateTime.
        /// </summary>
        private string SetStartSampleCollectionTime(int aggType, string dateTime)
        {
            DateTime timeStamp = DateTime.ParseExact(dateTime, "yyyyMMddTHHmmss",
                                                   CultureInfo.InvariantCulture);
            DateTime convertedtimeStamp = new DateTime();
            switch (aggType)
            {
                case 0:
                    convertedtimeStamp = timeStamp.Subtract(new TimeSpan(0, 0, 0, timeStamp.Second, timeStamp.Millisecond));
                    break;
                case 1:
                    convertedtimeStamp = timeStamp.Subtract(new TimeSpan(0, 0, timeStamp.Minute, timeStamp.Second, timeStamp.Millisecond));
                    break;
                case 2:
                    if (timeStamp.Minute >= 30)
                    {
                        int minutesPastHalfHour = timeStamp.Minute - 30;
                        convertedtimeStamp = timeStamp.Subtract(new TimeSpan(0, 0, minutesPastHalfHour, timeStamp.Second, timeStamp.Millisecond));
                    }
                    else
                    {
                        convertedtimeStamp = timeStamp.Subtract(new TimeSpan(0, 0, timeStamp.Minute, timeStamp.Second, timeStamp.Millisecond));
                    }
                   
                    break;
            }
            return TimeUtils.FormatDateTime(convertedtimeStamp);
        }

        private bool ProcessContent(object[] packets, int minSamplePoint, object value, int maxAllowedSample, int aggType)
        {

            if (packets.Length == 0)
            {
                LOG.Debug("Nothing to process. Returning.");
                return false;
            }

            if (CustomAttrEvaluations.Count == 0)
            {
                LOG.Warn("No Custom Attr found.");
                return false;
            }

            try
            {
                StatisticGroup groupMaster = CustomAttrEvaluations.First();
                Evaluations = new List<StatisticGroup>();
               
                // Each packet is parsed from its string form, and every child of its Sample value
                // becomes one sample.
                List<JToken> samples = packets.Select(item => JObject.Parse(Convert.ToString(item)).GetValue("Sample")).Children().ToList();

                var groupKeys = groupMaster.GroupKeys.Keys;
                var keyGroups = samples.GroupBy(r => new NTuple<object>(groupKeys.Select(column => r[column]))).ToList();

                foreach (var keyGroup in keyGroups)
                {
                    switch (aggType)
                    {
                        case 1:
                             // Hourly buckets are keyed by the sample's DT formatted as
                             // yyyyMMddHH. A DT that does not match yyyyMMddTHHmmss throws and
                             // fails the whole batch.
                             var grouped = keyGroup.ToList()
                                                  .GroupBy(r => DateTime.ParseExact(r["DT"].ToString(), 
                                                                                    "yyyyMMddTHHmmss",
                                                                                    CultureInfo.InvariantCulture)
                                                                        .ToString("yyyyMMddHH"))
                                                  .ToDictionary(g => g.Key, g => g.ToList());

                            foreach (var hourBucket in grouped)
                            {
                                var dateTimeObject = TouchpointAnalyticsClientJsonConverter.FindToken(hourBucket.Value[0].ToString(), "DT");
                                Timestamp = SetStartSampleCollectionTime(aggType, dateTimeObject.ToString());

                                // Keeps only the first maxAllowedSample samples of the hour, in
                                // arrival order.
                                if (hourBucket.Value.Count > maxAllowedSample)
                                {
                                    hourBucket.Value.RemoveRange(maxAllowedSample, hourBucket.Value.Count - maxAllowedSample);
                                }

                                // The bucket's samples come from one key group, so regrouping
                                // yields a single group. [0] is therefore the whole trimmed
                                // bucket, wrapped as the IGrouping the overload needs.
                                var hourGroup = hourBucket.Value.GroupBy(r => new NTuple<object>(groupKeys.Select(column => r[column])))
                                                                 .ToList()[0];
                            
                                ProcessContent(groupMaster, minSamplePoint, hourGroup, value, Timestamp, groupKeys);
                                
                            }
                            break;
                        case 0:
                            // Types 0 and 2 process the whole key group under the Timestamp passed
                            // to Process.
                            ProcessContent(groupMaster, minSamplePoint, keyGroup, value, Timestamp, groupKeys);
                            break;
                        case 2:
                            ProcessContent(groupMaster, minSamplePoint, keyGroup, value, Timestamp, groupKeys);
                            break;
                    }
                }

            }
            catch (Exception e)
            {
                LOG.Warn($"Error occured while aggregating ProcessContent Exception : {e}");
                return false;
            }
            return true;
        
        }

        /// <summary>
        /// Builds one result group for a key group if its first statistic saw at least
        /// minSamplePoint packets. Failures are logged and the group is dropped.
        /// </summary>
        private void ProcessContent(StatisticGroup baseGroup, int minSamplePoint, IGrouping<NTuple<object>, JToken> keyGroup, object value, object timeStamp, Dictionary<string, object>.KeyCollection groupKeys)
        {
            try
            {
                List<StatisticElement> statisticElements = ProcessGroupStats(baseGroup.Statistics, keyGroup,value);

                if (statisticElements == null)
                {
                    LOG.Warn("No grouped content was created. As ProcessGroupStats return NULL.");
                }

                if (statisticElements.FirstOrDefault() != null && statisticElements.FirstOrDefault().NrOfSampledPackets >= minSamplePoint)
                {
                    // Create StatisticGroup
                    var groupKeyValues = keyGroup.Key.Values; 

                    var newStatGroup = new StatisticGroup();
                    newStatGroup.SetGroupKeyValues(groupKeys.ToList(), groupKeyValues);
                    newStatGroup.Statistics = statisticElements;

                    if (baseGroup.SampleCountProperty != null)
                    {
                        // The sample count is stored under the first SampleCountProperty key and
                        // counts every sample in the group.
                        newStatGroup.SetSampleCountValues(Convert.ToString(baseGroup.SampleCountProperty.FirstOrDefault().Key), keyGroup.Count());
                    }
                    newStatGroup.SetTimeStamp("Timestamp", timeStamp);
                    // Add StatisticGroup
                    Evaluations.Add(newStatGroup);
                }
                else
                {
                    LOG.Warn("Grouped Data count is less than MinSamplePoints");
                }
            }
            catch (Exception ex)
            {
                LOG.Warn($"Error occured Processing the Content.\nException : {ex}");

            }
            
        }

        /// <summary>
        /// Feeds the samples into the shared template elements and returns processed clones of
        /// those with at least one operation. It returns null on failure.
        /// </summary>
        private List<StatisticElement> ProcessGroupStats(List<StatisticElement> statisticElements, IGrouping<NTuple<object>, JToken> groupedSample, object value)
        {
            try
            {
                List<StatisticElement> statisticsGroup = new List<StatisticElement>();
                foreach (var element in statisticElements)
                {
                    // The same template objects serve every group, so they are cleared before this
                    // group's samples are added.
                    element.ClearValues();
                }

                // Add the samples to statistic objects
                foreach (JToken sample in groupedSample)
                {
                    foreach (var element in statisticElements)
                    {
                        // A missing property, or one holding an object or array, yields null,
                        // which is still passed to AddValue.
                        JValue val = sample[element.Property] as JValue;
                        element.AddValue(val);
                    }
                }
                
                // Copy the objects used in statistics
                statisticsGroup.AddRange(from element in statisticElements
                    where element.Operation.Count != 0
                    select element.Clone() as StatisticElement);

                // calculate statistics
                foreach (StatisticElement statisticElement in statisticsGroup)
                {
                    // Processing runs on the clones, not on the templates that the next call
                    // clears and refills.
                    statisticElement.Process(value);
                }
                LOG.Debug("Finished processing module.");
                return statisticsGroup;
            }
            catch (Exception ex)
            {
                LOG.Error("Unable to process the Statistic Group. Reason: " + ex.Message);
                return null;
            }
            
        }

       
    }
}
