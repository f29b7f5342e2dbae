/*
 * Holds flags about the previous proxy operation and about whether a proxy, a direct connection or
 * neither worked. One lazily created instance is shared through the static accessor.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Model
{
    internal class ProxyOutputDecision
    {
        public bool IsPrevOperationAdded { get; set; }
        public bool IsPrevOperationUpdated { get; set; }
        public bool IsPrevOperationRemoved { get; set; }
        public bool IsPrevOperationMissing { get; set; }
        public bool IsPrevProxyPresent { get; set; }
        public bool IsCurrentProxyPresent { get; set; }

        public bool HadProxyWorked { get; set; }
        public bool HadDirectWorked { get; set; }
        public bool HadNothingWorked { get; set; }

        private static ProxyOutputDecision _proxyOutputDecision;

        public static ProxyOutputDecision GetProxyOpDecisionInstance()
        {
            // The instance is created on the first call and reused afterwards. The public
            // constructor still allows separate instances.
            return _proxyOutputDecision ?? (_proxyOutputDecision = new ProxyOutputDecision());
        }
    }
}
