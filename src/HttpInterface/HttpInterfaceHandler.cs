/*
 * Runs the web worker of each HTTP-facing configuration source, first the shared TA configuration
 * and then a new consent configuration, and afterwards reloads the hash store from file.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.HttpInterface
{
    public class HttpInterfaceHandler
    {
        private static ILog LOG = LogManager.GetLogger(typeof(HttpInterfaceHandler));
        private readonly List<IHttpInterface> _httpInterfaces;

        public HttpInterfaceHandler()
        {
            _httpInterfaces = new List<IHttpInterface>
            {
                TaConfigurationFile.Instance,
                new ConsentConfigurationFile()
            };
        }

        public void PerformAction()
        {
            try
            {
                foreach (var httpInterface in _httpInterfaces ?? Enumerable.Empty<IHttpInterface>())
                {
                    // A failure in one source is logged as a warning, and the next source still
                    // runs.
                    try
                    {
                        httpInterface?.WebWorker();
                    }
                    catch (System.Exception ex)
                    {
                        LOG.Warn(ex.Message);
                    }
                }
            }
            finally
            {
                // Runs even if the loop itself throws, so the hashes are reloaded after every
                // pass.
                HashStore.Instance.LoadHashesFromFile();
            }
        }
    }
}
