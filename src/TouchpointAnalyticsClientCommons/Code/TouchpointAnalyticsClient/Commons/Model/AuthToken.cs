namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Model
{
    /// <summary>
    /// The sign-in token object exchanged with the local agent; sent empty as a request and
    /// returned filled.
    /// </summary>
    public class AuthToken
    {
        /// <summary>
        /// A literal, not nameof, so renaming the class leaves this value as it is.
        /// </summary>
        public const string ClassName = "AuthToken";

        public string Token { get; set; }

        public string CreatorClass { get; set; }
    }
}
