/*
 * One line of an Order's items list, holding identity, text and amounts; money and quantity fields
 * are decimal, so sums stay exact in base ten without binary floating-point rounding.
 */
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.CalviTec
{
    public class Item
    {
        public string id { get; set; }
        public string name { get; set; }
        public decimal vat { get; set; }
        public decimal result_sum { get; set; }
        public string description { get; set; }
        public decimal quantity { get; set; }
        public decimal base_price { get; set; }
        public string thumb { get; set; }
        public decimal discount { get; set; }
        public decimal price { get; set; }
        public string inn { get; set; }
    }
}
