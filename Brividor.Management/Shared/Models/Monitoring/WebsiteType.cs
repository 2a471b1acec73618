/*
 * The kinds of monitored endpoint, with fixed numeric values.
 */
namespace Brividor.Management.Shared.Models.Monitoring
{
    public enum WebsiteType
    {
        HTTP = 0,
        HTTPS = 1,
        SQL =2
    }
}
