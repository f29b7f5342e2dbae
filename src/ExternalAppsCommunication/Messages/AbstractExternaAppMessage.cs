/*
 * Base class for messages exchanged with external apps. It holds the sending app's id and its raw
 * payload text, and it builds a JSON result body from name/value items. Subclasses set both fields
 * in their constructors and must supply their own ToString.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Dataclass;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using Newtonsoft.Json;
using System.Collections.Generic;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public abstract class AbstractExternaAppMessage
    {
        protected static readonly ILog LOG = LogManager.GetLogger(typeof(AbstractExternaAppMessage));

        public string ExternalAppId { get; protected set; }
        protected string _messagePayload = string.Empty;

        protected AbstractExternaAppMessage()
        {
        }

        public abstract override string ToString();

        /// <summary>
        /// Each item becomes one "Name : Value" string, and the strings go into an array under
        /// "Results". For example, an item TransactionId/abc gives {"Results": ["TransactionId :
        /// abc"]}, and an empty list gives an empty array.
        /// </summary>
        protected string CreateResultPayload(List<ExternalAppMessageResultItem> pResultItems)
        {
            List<string> messages = new List<string>();

            foreach (ExternalAppMessageResultItem resultItem in pResultItems)
            {
                messages.Add(resultItem.Name + " : " + resultItem.Value);
            }

            dynamic oResultPayload = new Newtonsoft.Json.Linq.JObject();

            oResultPayload.Results = new Newtonsoft.Json.Linq.JArray(messages.ToArray());

            return oResultPayload.ToString();
        }
    }
}
