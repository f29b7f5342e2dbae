/*
 * Internal contract exposing a single parameterless WebWorker method that returns nothing.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    internal interface IHttpInterface
    {
        void WebWorker();
    }
}
