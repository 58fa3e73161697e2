//کلاس اطلاعات دستگاه
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    /// <summary>
    /// Settable data holder for one device; Port is kept as a string, not a number.
    /// </summary>
    public class ClientModel
    {
        public string Ip { get; set; }
        public string Port { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        public ClientStatus Status { get; set; }
    }
}
