using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Newtonsoft.Json;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class StampedRecord
    {
        [JsonConverter(typeof(TouchpointAnalyticsClientDateTimeConverter))]
        public DateTime At { get; set; }
    }

    public class RatioRecord
    {
        [JsonConverter(typeof(FourDecimalPlacesConverter))]
        public double Ratio { get; set; }
    }

    public class DateLabelTests
    {
        [Fact]
        public void ManufactureDatesDecodeFromSerialNumbersWeekCodesAndCTLabels()
        {
            // The date comes from Today, so it has no time of day and compares equal to what the
            // date-only labels decode to.
            var batteryDate = DateTime.Today.AddMonths(-6);
            var label = CTLabelSingleton.Instance.GetCTLabelInfo("6ABCD12XYS0ABC");

            // A serial whose code maps to no date yields null instead of throwing.
            Assert.Equal(new DateTime(2023, 10, 18), TimeUtils.DecodeManufactureDateTimeFromSerialNumber("5CG3421XYZ"));
            Assert.Null(TimeUtils.DecodeManufactureDateTimeFromSerialNumber("5CG3531XYZ"));
            // Both year-first and month-first label orders decode to the same date.
            Assert.Equal(batteryDate, TimeUtils.DecodeBatteryManufactureDateTimeFromSerialNumber("SN " + batteryDate.ToString("yyyy/MM/dd")));
            Assert.Equal(batteryDate, TimeUtils.DecodeBatteryManufactureDateTimeFromSerialNumber("SN " + batteryDate.ToString("MM/dd/yyyy")));
            Assert.Equal(new DateTime(2005, 1, 10), ManufactureDateUtils.GetDateTimeForManufactureWeekCode("R8"));
            Assert.Equal(new[] { "Battery", "ABCD", "12", "XY" }, new[] { label.CommodityType, label.AssemblyCode, label.RevisionLevel, label.SupplierCode });
            Assert.Equal(new DateTime(2005, 7, 25), label.ManufactureWeek);
        }

        [Fact]
        public void JsonDateConverterWritesAndReadsTheFixedFormat()
        {
            var json = JsonConvert.SerializeObject(new StampedRecord { At = new DateTime(2026, 12, 13, 14, 5, 9) });

            // The converter writes yyyyMMddTHHmmss with no zone or fraction, so a whole-second
            // value reads back exactly.
            Assert.Equal("{\"At\":\"20261213T140509\"}", json);
            Assert.Equal(new DateTime(2026, 12, 13, 14, 5, 9), JsonConvert.DeserializeObject<StampedRecord>(json).At);
        }

        [Fact]
        public void FourDecimalPlacesConverterReadsBackWhatItWrote()
        {
            var json = JsonConvert.SerializeObject(new RatioRecord { Ratio = 3.14159265 });

            // 3.14159265 rounds to 3.1416 when written, and reading back returns the rounded
            // value, not the original.
            Assert.Equal("{\"Ratio\":3.1416}", json);
            Assert.Equal(3.1416, JsonConvert.DeserializeObject<RatioRecord>(json).Ratio);
        }

        [Fact]
        public void EventLogConfigFiltersAreReadWhereverTheConfigSits()
        {
            // The dictionary is keyed by provider name, as in the providers section of the
            // configuration.
            var configs = JsonConvert.DeserializeObject<Dictionary<string, ProviderLogConfig>>(
                @"{""p"":{""eChannel"":""Application"",""eSeverity"":""1,2"",""deny"":""x""}}");

            // eSeverity is a comma list read into integers, and a single deny string becomes a
            // one-element array.
            Assert.Equal(new[] { 1, 2 }, configs["p"].ESeverityLevel);
            Assert.Equal(new[] { "x" }, configs["p"].Deny);
        }
    }
}
