namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    /// Envelope of a message on the local agent's pipe: Object holds the JSON of the object of
    /// type Class.
    /// </summary>
    public class LHAgentLocalMessage
    {
        /// <summary>
        /// Static readonly, not const: other assemblies read these values at run time instead of
        /// compiling them in.
        /// </summary>
        public static readonly string ServerPipeName = "LHAgentLocalServer";
        public static readonly string TAName = "TouchpointAnalytics";
        public static readonly string ProtocolVersion = "1.0";
        public static readonly string AgentName = "LHAgent";

        public string Class { get; set; }

        public string To { get; set; }

        public string From { get; set; }

        public string Object { get; set; }
    }
}
