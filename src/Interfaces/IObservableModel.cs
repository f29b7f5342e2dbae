/*
 * Extends IObservable for MonitorModel data with calls to start, to publish any object as an
 * event, and to close.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IObservableModel<T> : IObservable<T> where T : MonitorModel
    {
        void Initiate();

        void PublishEvent(System.Object Msg);

        void Close();
    }
}
