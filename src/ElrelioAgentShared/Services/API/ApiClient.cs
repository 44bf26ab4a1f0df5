/*
 * Queries the update server for the agent's available update. GetAvailableUpdates sends the key
 * and secret from the AgentAuthHeader as X-Agent-Key and X-Agent-Secret headers on a GET to the
 * base URL's available-update path, and deserializes the JSON reply into an
 * AvailableUpdateResponse.
 */
using ElrelioAgentShared.Models.API;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using System.Net;

namespace ElrelioAgentShared.Services.API
{
    public class ApiClient
    {
        private string _url;
        private AgentAuthHeader _agentAuthHeader;

        public ApiClient(string url, AgentAuthHeader agentAuthHeader, ApiAuthHeader apiAuthHeader, AwsAuthHeader awsAuthHeader, Session session)
        {
            _url = url;
            _agentAuthHeader = agentAuthHeader;
        }

        public AvailableUpdateResponse GetAvailableUpdates()
        {
            using (var client = new WebClient())
            {
                client.Headers.Add("X-Agent-Key", _agentAuthHeader.AgentKey);
                client.Headers.Add("X-Agent-Secret", _agentAuthHeader.AgentSecret);
                string json = client.DownloadString(_url.TrimEnd('/') + "/available-update");
                return JsonConvert.DeserializeObject<AvailableUpdateResponse>(json);
            }
        }
    }
}
