/*
 * Monitor event that carries the raw WMI device-change object, with the event type starting as
 * "detected".
 */
using System.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels
{
    public class PnPEntityModel : MonitorModel
    {
        #region Public Members

        /// <summary>PnP message from Win32_DeviceChangeEvent</summary>
        public ManagementBaseObject Message;

        /// <summary>
        /// Only the getter is overridden, so reading DataSource always gives "PnPEntity", even
        /// after an assignment.
        /// </summary>
        public override string DataSource { get { return "PnPEntity"; } }

        public string EventType = "detected";

        public string DeviceParentParent = "";

        #endregion
    }
}
