/*
 * Product record exchanged with a scale; every field is a string except Type, which
 * ThreadPoolTCPServer fills by casting the scale's number to ProductType.
 */
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    public class ProductModel
    {
        public string ScaleName { get; set; }
        public string MemoryNumber { get; set; }
        public string Price { get; set; }
        public string Name { get; set; }
        public ProductType Type { get; set; }
        public string Code { get; set; }
        public string BarCode { get; set; }
    }
}
