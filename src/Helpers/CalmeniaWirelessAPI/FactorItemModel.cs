//آیتم فاکتور کالا
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    /// <summary>
    /// One line item of a FactorModel; every value, prices and weight or count included, is stored
    /// as a string.
    /// </summary>
    public class FactorItemModel
    {
        public string MemoryNumber { get; set; }
        public string WeightOrCount { get; set; }
        public string UnitPrice { get; set; }
        public string Price { get; set; }
        public string ProductCode { get; set; }
    }
}
