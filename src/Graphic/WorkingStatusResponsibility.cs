using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Handler;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Graphic
{
    /// <summary>
    /// The responsibility is handling the working status of the AnalyticsMonitor.
    /// </summary>
    public sealed class WorkingStatusResponsibility
    {
        #region members
        private readonly string _classTypeName;
        private readonly bool _status;
        private readonly DateTime _recordTime;
        private readonly int _thresholdInDays;
        #endregion

        #region construction
        /// <summary>
        /// The values are copied out of workingStatusInfo at construction, so later changes to that
        /// object are not seen.
        /// </summary>
        public WorkingStatusResponsibility(string classTypeName, WorkingStatusInfo workingStatusInfo, int thresholdInDays)
        {
            _classTypeName = classTypeName;
            _status = workingStatusInfo.Status;
            _recordTime = workingStatusInfo.RecordTime;
            _thresholdInDays = thresholdInDays;
        }
        #endregion

        #region public methods
        /// <summary>
        /// the top chain, the workflow of working status is following:
        /// (1)To check the interval boundary:
        /// **If it meets the threshold, use the default value;
        /// **Otherwise, go to the next chain of responsibility.
        /// (2)Return the current status.
        /// </summary>
        /// <returns>The status of the AnalyticsMonitor</returns>
        public bool ProcessInformation()
        {
            // The chain is record-time check first, then the previous state. The record-time check
            // returns true early when the record is stale.
            ResponsibityHandlerRequest request =
                new ResponsibityHandlerRequest(new WorkingStatusInfo() { Name = _classTypeName, Status = _status, RecordTime = _recordTime });
            WorkingStatusViaRecordTime topStatusViaRecordTime = new WorkingStatusViaRecordTime(_thresholdInDays);
            WorkingStatusViaPreviousState lastStatusViaPreviousState = new WorkingStatusViaPreviousState();

            topStatusViaRecordTime.SetHandler(lastStatusViaPreviousState);
            // A null result from the chain converts to false.
            return Convert.ToBoolean(topStatusViaRecordTime.ProcessInformation(request));
        }
        #endregion
    }

    /// <summary>
    /// Responsibility of working status decided by working status
    /// </summary>
    public sealed class WorkingStatusViaPreviousState : ResponsibityBaseHandler
    {
        /// <summary>
        /// Last link of the chain. It returns the stored status, and hands off to Handler only when
        /// the request carries no info.
        /// </summary>
        public override Object ProcessInformation(ResponsibityHandlerRequest request)
        {
            WorkingStatusInfo info = (WorkingStatusInfo)request.Data;
            object returnObj = null;

            if (info != null)
            {
                returnObj = info.Status;
            }
            else
            {
                returnObj = this.Handler.ProcessInformation(request);
            }
            return returnObj;
        }
    }

    /// <summary>
    /// Responsibility of working status decided by the threshold
    /// </summary>
    public sealed class WorkingStatusViaRecordTime : ResponsibityBaseHandler
    {
        #region member
        private readonly int _thresholdInDays;
        #endregion
        
        #region construction
        public WorkingStatusViaRecordTime(int thresholdInDays)
        {
            _thresholdInDays = thresholdInDays;
        }
        #endregion
        #region public methods
        /// <summary>
        /// When the threshold is positive and the record is at least that many days old, the
        /// monitor counts as working (true). Example: threshold 7, record 8 days before now, result
        /// true. A threshold of 0 or less turns the check off. A null request gives null.
        /// </summary>
        public override Object ProcessInformation(ResponsibityHandlerRequest request)
        {
            Object returnObj = null;
            if (request != null)
            {
                var workingStatusInfo = (WorkingStatusInfo) request.Data;

                if (_thresholdInDays > 0)
                {
                    var recordTime = workingStatusInfo.RecordTime;
                    // Local time is used, so RecordTime is expected to be local time as well.
                    var nowTime = DateTime.Now;
                    var thresholdDatetime = nowTime.AddDays(-_thresholdInDays);
                    if (recordTime <= thresholdDatetime)
                    {
                        return true;
                    }
                }
                returnObj = this.Handler.ProcessInformation(request);
            }
            return returnObj;            
        }
        #endregion

    }
}
