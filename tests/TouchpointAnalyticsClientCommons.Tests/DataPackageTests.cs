using System;
using System.Collections.Generic;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class LoadSummary : DataClass
    {
        public double MaxLoad { get; set; }
        public double MinLoad { get; set; }
        public double AvgLoad { get; set; }
        public double StdDevLoad { get; set; }
        public double PercTimeOnAC { get; set; }
        public string GroupedApp { get; set; }
        public string GroupedAt { get; set; }
    }

    public class LoadPackage : DataPackage<LoadSummary>
    {
        public LoadPackage()
        {
        }

        /// <summary>
        /// The parsing constructor reports through skip when a line does not fit the package.
        /// </summary>
        public LoadPackage(string csv, out bool skip) : base(csv, out skip)
        {
        }

        public double Load { get; set; }
        public bool OnAC { get; set; }
        public string App { get; set; }
        public DateTime At { get; set; }
    }

    public class DataPackageTests
    {
        private static readonly DateTime At = new DateTime(2026, 12, 13, 10, 15, 0);

        [Fact]
        public void PackageRoundTripsThroughCsv()
        {
            // The comma and quotes inside App make the CSV quoting necessary.
            var csv = new LoadPackage { Load = 1.5, OnAC = true, App = "a,\"b\"", At = At }.Serialize();

            var parsed = new LoadPackage(csv, out var skip);
            // One more column than there are properties makes the line skipped.
            new LoadPackage(csv.TrimEnd() + ",extra", out var skipLonger);

            Assert.False(skip);
            Assert.Equal(new object[] { 1.5, true, "a,\"b\"", At }, new object[] { parsed.Load, parsed.OnAC, parsed.App, parsed.At });
            Assert.True(skipLonger);
        }

        [Fact]
        public void AggregateDataPackagesSummarisesEachColumn()
        {
            var packages = new List<LoadPackage>
            {
                new LoadPackage { Load = 2, OnAC = true, App = "a", At = At },
                new LoadPackage { Load = 4, OnAC = false, App = "b", At = At },
                new LoadPackage { Load = 6, OnAC = true, App = "a", At = At.AddHours(1) }
            };

            var summary = DataClassUtils.AggregateDataPackages<LoadSummary, LoadPackage>(packages);

            // Loads are 2, 4 and 6. The spread is the population deviation, sqrt((4+0+4)/3) =
            // 1.633, not the sample one, which is 2. OnAC is true for 2 of 3 packages, which is
            // 66.667.
            Assert.Equal(new[] { 6, 2, 4, 1.633, 66.667 }, new[] { summary.MaxLoad, summary.MinLoad, summary.AvgLoad, Math.Round(summary.StdDevLoad, 3), Math.Round(summary.PercTimeOnAC, 3) });
            // The distinct values are kept in first-seen order: a, b, a gives "a,b".
            Assert.Equal("a,b", summary.GroupedApp);
            // Dates are written as yyyyMMddTHHmmss, independent of culture.
            Assert.Equal("20261213T101500,20261213T111500", summary.GroupedAt);
        }

        [Fact]
        public void PackageReadsBackUnderAnotherCalendarAndWithALoneCarriageReturn()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // th-TH uses the Buddhist calendar, where 2026 is 2569, so a date written in the
            // current culture would read back wrong.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            string csv;
            try
            {
                // A lone carriage return inside a field must not split the line.
                csv = new LoadPackage { Load = 1.5, OnAC = true, App = "a\rb", At = At }.Serialize();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var parsed = new LoadPackage(csv, out _);

            Assert.Equal(new object[] { 1.5, true, "a\rb", At }, new object[] { parsed.Load, parsed.OnAC, parsed.App, parsed.At });
        }
    }
}
