/*
 * Holds the update server's JSON reply; Newtonsoft fills these string properties from keys of
 * matching name.
 */
namespace ElrelioAgentShared.Models.API
{
    public class AvailableUpdateResponse
    {
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string AutoUpdate { get; set; }
        public string MSILocation { get; set; }
        public string Checksum { get; set; }
    }
}
