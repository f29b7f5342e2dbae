/*
 * Contract for loading and saving an ordered LinkedList of items of type T.
 */
using System.Collections.Generic;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    public interface IMRUStore<T>
    {
        LinkedList<T> Load();
        void Save(LinkedList<T> ranks);
    }
}
