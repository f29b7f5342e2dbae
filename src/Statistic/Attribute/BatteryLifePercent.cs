/*
 * Reports the battery charge as a percentage for a statistics attribute, reading the live Windows
 * power status and returning null when the system has no battery or the read throws.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public class BatteryLifePercent : StatisticsAttribute
    {
        public BatteryLifePercent(string attrId)
        {
            AttributeId = attrId;
        }
        public override object Calculate(List<JValue> elements, object value)
        {
            try
            {
                PowerStatus powerStatus = SystemInformation.PowerStatus;
                if (powerStatus.BatteryChargeStatus == BatteryChargeStatus.NoSystemBattery)
                {
                    return null;
                }
                // BatteryLifePercent is a fraction of full charge, so 0.42 becomes 42.
                return powerStatus.BatteryLifePercent * 100;
                 
            }
            catch { }
            return null;
        }

        public override string AttributeId { get; }
    }
}
