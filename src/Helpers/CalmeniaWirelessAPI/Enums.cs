/*
 * Defines five enums with explicitly assigned integer values, so each name's number stays fixed no
 * matter where the member appears in the list.
 */
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{

    /// <summary>
    /// The values are non-contiguous, so casting an unlisted integer yields an unnamed value
    /// instead of failing.
    /// </summary>
    public enum ClientResponse
    {
        ExitConfugMode=252,
        AcceptConfigMode = 254,
        DeliveredPtoduct=255,
        GetFactorFromScale=253,
        SendAckFactorToScale=204,
        GetDisplay =100,
        GetDateTime = 101,
        CofigPassword = 102,
        GetScaleSerialNumber = 103,
        GetHeaderAndFooter =104,
        SetHeaderAndFooter = 105,
        SetDailySaleState = 107,
        GetOneProductFromScale = 8,
        GetProductListFromScale = 9,
        ClearProductFromScaleByMemoryNumber = 10,
        FindFirstBlankMemoryNumber = 11,
        ClearAllProductFromMemory = 12,
        SetRealTimeClock = 99
    }
    /// <summary>
    /// Numbering starts at 1, so default(ConnectionType) is 0 and matches no member.
    /// </summary>
    public enum ConnectionType
    {
        Wireless = 1,
        Com = 2,
        wire=3
    }
    /// <summary>
    /// Weight is 0, so it is the default value of ProductType.
    /// </summary>
    public enum ProductType
    {
        Weight = 0,
        Number = 1,
        Enums = 2
    }
    public enum DailySaleStatus
    {
        Manual = 0,
        ByRTC = 1,
        ManualAndRTC = 2
    }
    public enum ClientStatus
    {
        Live = 1,
        Config = 2
    }

}
