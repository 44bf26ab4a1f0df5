/*
 * Empty header type with no members, accepted by ApiClient's constructor.
 */
namespace ElrelioAgentShared.Models.API
{
    public class AwsAuthHeader
    {
    }
}
