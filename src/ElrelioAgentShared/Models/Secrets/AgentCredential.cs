/*
 * Carries the key and secret that CredentialService reads from the Windows credential store.
 */
namespace ElrelioAgentShared.Models.Secrets
{
    public class AgentCredential
    {
        public string AgentKey { get; set; }
        public string AgentSecret { get; set; }
    }
}
