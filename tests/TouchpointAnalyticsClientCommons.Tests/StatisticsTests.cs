using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using PowerOptimizationAttr = TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils.PowerOptimizationUtils.PowerOptimizationAttr;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// The attributes name what is computed per property: Cpu gets mean, median, both quartiles and
    /// running time, OnAC the share of true, Window the values seen.
    /// </summary>
    public class AppSample
    {
        public string App { get; set; }

        [Mean("CpuMean"), Median("CpuMedian"), FirstQuartile("CpuQ1"), ThirdQuartile("CpuQ3"), TimeRunning("CpuSeconds")]
        public double Cpu { get; set; }

        [Percentile("OnACPercent")]
        public bool OnAC { get; set; }

        [GroupBy]
        public string Window { get; set; }
    }

    public class StatisticsTests
    {
        /// <summary>
        /// App "b" has a single sample; app "a" has four, from 10:05 to 11:15.
        /// </summary>
        private static readonly object[] Packets =
        {
            @"{""Sample"":[{""App"":""a"",""Cpu"":1,""OnAC"":true,""Window"":""w1"",""DT"":""20261213T100500""},
                           {""App"":""a"",""Cpu"":2,""OnAC"":true,""Window"":""w2"",""DT"":""20261213T101000""}]}",
            @"{""Sample"":[{""App"":""a"",""Cpu"":3,""OnAC"":false,""Window"":""w1"",""DT"":""20261213T110000""},
                           {""App"":""a"",""Cpu"":10,""OnAC"":true,""Window"":""w1"",""DT"":""20261213T111500""},
                           {""App"":""b"",""Cpu"":5,""OnAC"":true,""Window"":""w3"",""DT"":""20261213T100000""}]}"
        };

        private static StatisticSummary Summary()
        {
            var group = new StatisticGroup();
            // Samples are grouped by their App value.
            group.AddKey("App", false);
            foreach (var prop in typeof(AppSample).GetProperties())
            {
                // Only properties with statistics attributes become elements; App is a key, not a
                // statistic.
                var attributes = prop.GetCustomAttributes(typeof(StatisticsAttribute), false).Cast<StatisticsAttribute>().ToArray();
                if (attributes.Length > 0)
                    group.AddStatistic(new StatisticElement(prop, attributes));
            }
            return new StatisticSummary(new List<StatisticGroup> { group });
        }

        private static object[] Results(StatisticGroup group, string property)
        {
            return group.Statistics.Single(s => s.Property == property).Operation.Select(o => o.Result).ToArray();
        }

        public StatisticsTests()
        {
            Library.Start();
        }

        internal static void WriteHistory(params PowerOptimizationAttr[] history)
        {
            var file = new FileInfo(Path.Combine(TouchpointAnalyticsClientConstants.HistoryFolder, "PowerOptimization.json"));
            file.Directory.Create();
            // Stored encrypted, in the form the client reads the history.
            File.WriteAllText(file.FullName, CryptoUtils.EncryptString(JsonConvert.SerializeObject(history)));
        }

        [Fact]
        public void DeviceTimeOnACCountsTheTimeAfterTheOnlyHistoryEntry()
        {
            WriteHistory(new PowerOptimizationAttr { ChargerConnected = true, RecoredTime = new DateTime(2026, 12, 13, 10, 0, 0) });
            var window = new Dictionary<string, object>
            {
                { "StartTime", new DateTime(2026, 12, 13, 9, 0, 0) },
                { "EndTime", new DateTime(2026, 12, 13, 11, 0, 0) }
            };

            // Charger connected at 10:00 in a 9:00 to 11:00 window: the hour after the entry
            // counts as on AC, the hour before does not, giving 50.0.
            Assert.Equal(50.0, new DeviceTimeOnAC("AC").Calculate(new List<JValue> { new JValue(1) }, window));
        }

        [Fact]
        public void ProcessSummarisesEachKeyGroupWithEnoughSamples()
        {
            var summary = Summary();

            // Only "a" reaches an evaluation; "b" with one sample does not.
            Assert.True(summary.Process(Packets, 2, "20261213T120000", 5, 100, 0));

            var group = Assert.Single(summary.Evaluations);
            Assert.Equal("a", group.GroupKeys["App"].ToString());
            Assert.Equal("20261213T120000", group.TimeStamp["Timestamp"]);
            // Cpu 1, 2, 3, 10: mean 4.0, median 2.5. The quartiles sit at positions p(n+1/3)+1/3
            // of the sorted values, 1.417 and 3.583, giving 1.417 and 7.083. Running time is four
            // samples at 300 each.
            Assert.Equal(new object[] { 4.0, 2.5, 1.417, 7.083, 1200 }, Results(group, "Cpu"));
            // Three of a's four samples have OnAC true.
            Assert.Equal(new object[] { 75.0 }, Results(group, "OnAC"));
            // Window lists each distinct value once, in the order seen.
            Assert.Equal(new object[] { "w1", "w2" }, (List<object>)Results(group, "Window")[0]);
        }

        [Fact]
        public void HourlyProcessSplitsEachKeyGroupByTheHour()
        {
            var summary = Summary();

            Assert.True(summary.Process(Packets, 2, "20261213T120000", 5, 100, 1));

            // Hour starts of a's samples; b at 10:00 still has too few samples and gives none.
            Assert.Equal(new[] { "20261213T100000", "20261213T110000" }, summary.Evaluations.Select(g => g.TimeStamp["Timestamp"]));
            // 10:05 and 10:10 give (1+2)/2; 11:00 and 11:15 give (3+10)/2.
            Assert.Equal(new object[] { 1.5, 6.5 }, summary.Evaluations.Select(g => Results(g, "Cpu")[0]));
        }

        [Fact]
        public void ASampleWithoutTheValueIsLeftOutOfItsStatistics()
        {
            var summary = Summary();
            object[] packets =
            {
                @"{""Sample"":[{""App"":""a"",""Cpu"":1,""OnAC"":true,""Window"":""w1"",""DT"":""20261213T100500""},
                               {""App"":""a"",""OnAC"":true,""Window"":""w1"",""DT"":""20261213T101000""},
                               {""App"":""a"",""Cpu"":3,""OnAC"":false,""Window"":""w1"",""DT"":""20261213T101500""}]}"
            };

            Assert.True(summary.Process(packets, 2, "20261213T120000", 5, 100, 0));

            var group = Assert.Single(summary.Evaluations);
            // Only 1 and 3 count: mean and median 2.0; the quartile positions 0.917 and 2.083 fall
            // outside the two samples and give 1.0 and 3.0. Running time 900 is three samples at
            // 300, the one without Cpu included.
            Assert.Equal(new object[] { 2.0, 2.0, 1.0, 3.0, 900 }, Results(group, "Cpu"));
            // OnAC is present in all three samples, two of them true: 66.667.
            Assert.Equal(new object[] { 66.667 }, Results(group, "OnAC"));
        }
    }
}
