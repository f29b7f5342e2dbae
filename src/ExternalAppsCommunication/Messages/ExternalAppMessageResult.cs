/*
 * Defines a name/value result item and the success reply. The success reply carries either no
 * payload or a payload built from a list of those items.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ExternalAppMessageResultItem
    {
        /// <summary>
        /// The JSON keys ResultName and ResultValue differ from the property names, so a reader
        /// must use the JSON keys.
        /// </summary>
        [JsonProperty("ResultName")]
        public string Name { get; set; }

        [JsonProperty("ResultValue")]
        public string Value { get; set; }
    }


    public class ExternalAppSuccess : AbstractExternaAppMessage, IExternalAppSystemMessage
    {
        public ExternalAppSuccess(string pAppId)
        {
            // This constructor leaves the payload unset, so ToString renders whatever the base
            // holds by default after the second "::".
            this.ExternalAppId = pAppId;
        }
        public ExternalAppSuccess(string pAppId, List<ExternalAppMessageResultItem> pResultList)
        {
            this.ExternalAppId = pAppId;
            this._messagePayload = CreateResultPayload(pResultList);
        }
        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.SUCCESS, this._messagePayload);
        }

    }
}
