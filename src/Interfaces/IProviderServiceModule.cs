/*
 * Contract for a module that receives its Provider through Setup and also exposes Run and Close.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IProviderServiceModule
    {
        void Setup(Provider mainProvider);

        void Close();

        void Run();
    }
}
