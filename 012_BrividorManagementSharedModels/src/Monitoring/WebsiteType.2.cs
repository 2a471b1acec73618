namespace Brividor.Management.Shared.Models.Monitoring
{
    /// <summary>
    /// Value 0 is UNKNOWN, so an unset field reads as unknown.
    /// </summary>
    public enum WebsiteType
    {
        UNKNOWN = 0,
        GENERIC = 1,
        CACHE = 2, 
        ATLASCONNECT = 3,
    }
}
