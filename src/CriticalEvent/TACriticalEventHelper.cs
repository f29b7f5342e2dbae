/*
 * A log4net appender that queues logged events in a bounded, process-wide queue and writes them to
 * the Windows event log when CommitEvents is called. Both operations take the same static lock.
 * The diagnostics settings live in static fields shared by every instance: whether the feature is
 * on, how many events to keep, the event source name and how often to reload. Append reloads those
 * settings when they are missing or older than RefreshHr hours.
 */
using System;
using System.Collections.Concurrent;
using IXVEVO.TouchpointAnalyticsClient.Commons.Model;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using log4net;
using log4net.Appender;
using log4net.Core;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.CriticalEvent
{
    public class TACriticalEventHelper : AppenderSkeleton
    {
        /// <summary>
        /// When true, CommitEvents rethrows write errors instead of logging them at debug level.
        /// </summary>
        protected bool _enableTestCase;
        private static ConcurrentQueue<CriticalEvents> _eventQueue = new ConcurrentQueue<CriticalEvents>();
        private static readonly ILog LOG = LogManager.GetLogger(typeof(TACriticalEventHelper));
        private static readonly object _dataLock = new object();
        /// <summary>
        /// DateTime.MinValue until the first successful refresh. A failed refresh leaves it and the
        /// model unchanged, so later appends try again.
        /// </summary>
        protected static DateTime _lastRefreshDiagDateTime = new DateTime();
        protected static DiagnosticModel _diagModel;

        #region Public Methods

        /// <summary>
        /// Loads the settings on the first instance created while the model is still null.
        /// </summary>
        public TACriticalEventHelper()
        {
            if (_diagModel == null)
            {
                this.RefreshDiagnosticModel();
            }
        }

        /// <summary>
        /// Public interface to commit entries into windows event.
        /// </summary>
        public void CommitEvents()
        {
            lock (_dataLock)
            {
                // Stops with items still queued when the model is null or disabled, so those items
                // wait for a later call made after the feature is enabled.
                while (_eventQueue.Count > 0)
                {
                    try
                    {
                        if (_diagModel != null && _diagModel.Enable)
                        {
                            if (_eventQueue.TryDequeue(out CriticalEvents data))
                            {
                                if (data != null)
                                {
                                    EventLogUtils.WriteEntryInEvents(data.Message, data.EntryType, data.WindowsEventCode,
                                        data.ProviderName, data.ErrorType, _diagModel.SourceName);
                                }
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // The failing event was already dequeued, so outside test mode it is
                        // dropped and the loop moves on to the next one.
                        if (!_enableTestCase)
                        {
                            LOG.Debug(e);
                        }
                        else
                        {
                            throw e;
                        }
                    }
                }
            }
        }

        /// <summary>
        ///  This function adding the loggingEvent in the Queue list.
        /// </summary>
        /// <param name="loggingEvent"></param>
        protected override void Append(LoggingEvent loggingEvent)
        {
            // lock, after we validate provider config
            lock (_dataLock)
            {
                // Settings are reloaded when absent or when RefreshHr hours have passed since the
                // last successful load. With RefreshHr 6 and a load at 10:00, the first event at
                // or after 16:00 reloads them.
                try
                {
                    // Call this just for 1st time...
                    if (_diagModel == null)
                    {
                        this.RefreshDiagnosticModel();
                    }
                    else if (DateTime.Now >= _lastRefreshDiagDateTime.AddHours(_diagModel.RefreshHr))
                    {
                        this.RefreshDiagnosticModel();
                    }
                    // Make sure provider is enabled...
                    if (_diagModel != null && _diagModel.Enable)
                    {
                        CriticalEvents data = null;
                        // At the cap the oldest event is discarded to make room, so with
                        // MaxThreshhold 100 a full queue stays at 100 and holds the newest events.
                        // Every entry is tagged with the DiskLogical event code.
                        if (_eventQueue.Count >= _diagModel.MaxThreshhold)
                        {
                            if (_eventQueue.TryDequeue(out data))
                            {
                                data = new CriticalEvents(loggingEvent, Objects.WindowsEventCodes.DiskLogical);
                                _eventQueue.Enqueue(data);
                            }
                        }
                        else
                        {
                            data = new CriticalEvents(loggingEvent, Objects.WindowsEventCodes.DiskLogical);
                            _eventQueue.Enqueue(data);
                        }
                    }
                }
                catch (Exception e)
                {
                    LOG.Debug(e);
                }
            }
        }


        /// <summary>
        ///  This function refresh DiagnosticModel object.
        /// </summary>
        protected virtual void RefreshDiagnosticModel()
        {
            try
            {
                // Reads the taDiag node under the WindowsEvents provider in the TA configuration.
                _diagModel = DiagnosticModel.FetchDiagInfo(Configuration.TaConfigurationFile.Instance.ReadObject(@"providers.WindowsEvents.diag.taDiag"));
                _lastRefreshDiagDateTime = DateTime.Now;
            }
            catch (Exception e)
            {
                LOG.Debug(string.Format("Error while Refresh DiagnosticModel Object for TADiag.\nException : {0}", e));
            }
        }

        /// <summary>
        /// Flush the queue if windows event feature is not to be used in provider info.
        /// </summary>
        public void Flush()
        {
           // Discards queued events by swapping in a new queue, without taking the lock.
           _eventQueue = new ConcurrentQueue<CriticalEvents>();
        }
     #endregion
    }
}
