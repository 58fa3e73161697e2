/*
 * Holds one invoice as strings: memory number, time, date, scale name, cashier, totals, tax and
 * discount, plus its line items. Items starts as null and must be assigned a list before items are
 * added.
 */
using System.Collections.Generic;

//تعریف موديل كارين 
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    public class FactorModel
    {
        public string MemoryNumber { get; set; }
        public string Time { get; set; }
        public string Date { get; set; }
        public string ScaleName { get; set; }
        public string Cashier { get; set; }
        public string Number { get; set; }
        public string SumTotal { get; set; }
        public string ProductCount { get; set; }
        public string Tax { get; set; }
        public string Off { get; set; }
        public string SumAll { get; set; }
        public List<FactorItemModel> Items { get; set; }
    }
}
