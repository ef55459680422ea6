namespace VellaTia.Common
{
    /// <summary>
    /// Online status of a device, as written to the product instance's isOnline value
    /// </summary>
    public enum enumOnlineStatus
    {
        unknow,
        offline,
        online
    }
}
