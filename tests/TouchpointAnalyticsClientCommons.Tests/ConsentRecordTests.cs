using System;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ConsentRecordTests
    {
        public ConsentRecordTests()
        {
            Library.Start();
            // With no file present, Load starts a new record.
            File.Delete(Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "consent.json"));
        }

        [Fact]
        public void SaveRightAfterTheFirstLoadKeepsTheConsentId()
        {
            ConsentRecord first = ConsentRecord.Load();
            string id = first.ConsentId;
            first.Save();

            Assert.Equal(id, first.ConsentId);
            Assert.Equal(id, ConsentRecord.Load().ConsentId);
        }

        [Fact]
        public void AfternoonTimestampLoadsBackUnchanged()
        {
            ConsentRecord record = ConsentRecord.Load();
            // At 14:00, a 12-hour format or a time-zone shift would change the hour read back.
            record.Timestamp = new DateTime(2026, 12, 13, 14, 0, 0, DateTimeKind.Utc);
            record.Save();

            Assert.Equal(14, ConsentRecord.Load().Timestamp.Hour);
        }
    }
}
