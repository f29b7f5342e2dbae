/*
 * Defines the acknowledgement reply, which sets no payload, and the error reply. The error reply's
 * payload is built from result items ending with an item named ErrorCode that holds the error
 * enum's name.
 */
using System.Collections.Generic;

using IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages.Interface;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Messages
{
    public class ExternalAppAckMessage : AbstractExternaAppMessage, IExternalAppSystemMessage
    {
        public ExternalAppAckMessage(string pExternalAppId)
        {
            this.ExternalAppId = pExternalAppId;
        }
        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.ACK, this._messagePayload);
        }
    }
    public class ExternalAppErrorMessage : AbstractExternaAppMessage, IExternalAppSystemMessage
    {

        public ExternalAppErrorMessage(string pExternalAppId, ExternalAppsErrorTypeEnum pErrorType)
        {
            this.ExternalAppId = pExternalAppId;

            var errorResults = new List<ExternalAppMessageResultItem>();
            // For example, ExternalAppsErrorTypeEnum.MalformedJson gives a single item with Name
            // "ErrorCode" and Value "MalformedJson".
            errorResults.Add(new ExternalAppMessageResultItem { Name = "ErrorCode", Value = pErrorType.ToString() });
            this._messagePayload = CreateResultPayload(errorResults);
        }

        public ExternalAppErrorMessage(string pExternalAppId, ExternalAppsErrorTypeEnum pErrorType, List<ExternalAppMessageResultItem> pResults)
        {
            this.ExternalAppId = pExternalAppId;
            // A null list is replaced with an empty one, so the payload then holds only the
            // ErrorCode item.
            if (pResults == null)
                pResults = new List<ExternalAppMessageResultItem>();
            // The item is appended to the caller's own list. That list gains the ErrorCode entry,
            // and passing the same list twice produces two ErrorCode items.
            pResults.Add(new ExternalAppMessageResultItem { Name = "ErrorCode", Value = pErrorType.ToString() });
            this._messagePayload = CreateResultPayload(pResults);
        }

        public override string ToString()
        {
            return string.Format("{0}::{1}::{2}", this.ExternalAppId, ExternalAppsMessageTypeEnum.ERROR, this._messagePayload);
        }
    }
}
