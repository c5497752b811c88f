/*
 * Plain holder bound from configuration, where each property matches a JSON key by name.
 */
namespace InfoKioskIxridex2
{
    public class InfoKioskSettings
    {
        public string BrowseUrl { get; set; }
        public string ApiKey { get; set; }
    }
}
