using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    public class ProviderDataQueryTests
    {
        [Fact]
        public void DictionaryRowsAreReadInOrderWithTypedReads()
        {
            // Values come in mixed types: parseable strings, native values and nulls, plus columns
            // absent from the second row.
            var query = new ProviderDataQuery(new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "Name", " disk0 " }, { "Size", 512L }, { "Removable", "True" }, { "Speed", "fast" },
                    { "Letters", new[] { "C", "D" } }, { "Vendor", null }
                },
                new Dictionary<string, object> { { "Name", "disk1" }, { "Size", "1024" }, { "Removable", false } }
            });

            Assert.True(query.MoveNext());
            // Strings are read trimmed.
            Assert.Equal("disk0", query.ReadString("Name"));
            Assert.Equal(512, query.ReadLong("Size"));
            Assert.True(query.ReadBool("Removable"));
            // "fast" is not a number, so the nullable read gives null instead of throwing.
            Assert.Null(query.ReadNullableInt("Speed"));
            Assert.Equal(new[] { "C", "D" }, query.ReadStringArray("Letters"));
            Assert.Null(query.ReadString("Vendor"));
            // A null value reads as 0 for a non-nullable int.
            Assert.Equal(0, query.ReadInt("Vendor"));

            Assert.True(query.MoveNext());
            Assert.Equal("disk1", query.ReadString("Name"));
            Assert.Equal(1024, query.ReadInt("Size"));
            Assert.False(query.ReadBool("Removable"));
            Assert.False(query.MoveNext());
        }
    }
}
