using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    /// <summary>
    /// Returns the distinct raw values of the elements, keeping the order in which they first
    /// appear.
    /// </summary>
    public class GroupBy : StatisticsAttribute
    {
        public override string AttributeId { get { return string.Empty; } }
        public override object Calculate(List<JValue> elements, object value)
        {
            // A sample without the value has a null entry, which is left out.
            elements = elements.Where(element => element != null).ToList();
            return new List<object>(elements.Select(element => element.Value).ToList().Distinct());
        }
    }
}
