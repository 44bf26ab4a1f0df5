/*
 * Immutable pair of agent key and secret that ApiClient sends as request headers.
 */
namespace ElrelioAgentShared.Models.API
{
    public class AgentAuthHeader
    {
        public string AgentKey { get; }
        public string AgentSecret { get; }

        public AgentAuthHeader(string agentKey, string agentSecret)
        {
            AgentKey = agentKey;
            AgentSecret = agentSecret;
        }
    }
}
