/*
 * CMS settings: the API base address, plus the key and IV used for encryption.
 */
namespace MelriNo.DataTransfer;

public class CmsSettings
{
    public string ApiBaseUrl { get; set; }

    public string Key { get; set; }

    public string IV { get; set; }
}
