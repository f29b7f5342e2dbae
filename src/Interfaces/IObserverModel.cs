/*
 * Extends IObserver for MonitorModel data with calls to subscribe to an IObservableModel of the
 * same T and to end that subscription.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.MonitorModels;
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IObserverModel<T> : IObserver<T> where T : MonitorModel
    {
        void BeginSubscription(IObservableModel<T> provider);

        void CloseSubscription();
    }
}
