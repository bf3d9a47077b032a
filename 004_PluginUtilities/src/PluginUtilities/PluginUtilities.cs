/*
 * Declares internal trusted-app identifiers and the numeric response codes of a warranty command,
 * where zero means success.
 */
namespace PluginUtilities
{
    enum TrustedApp
    {
        Default = 0,
        McAfee = 1
    }
    
    public enum WarrantyCommandResponseCode
    {
        Success =0,
        RequestInvalid = 1,
        ValidWarrantyCannotBeParsed = 2,
        RegistryUpdateFailed = 3,
        RequestFailed =4,
        InvalidOrEmptyResponse = 5
    }
}
