/*
 * Describes an order with its totals, discount, line items and waiter details. It is kept inside
 * the per-order records and paired with status responses, and its State enum gives the order's
 * status as open, freeze or paid.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.CalviTec
{
    public class Order
    {
        public string table_id { get; set; }
        public string order_uuid { get; set; }
        public string order_number { get; set; }
        public State status { get; set; }
        public decimal result_sum { get; set; }
        public decimal full_sum { get; set; }
        public decimal discount { get; set; }
        public List<Item> items { get; set; }
        public string waiter_id { get; set; }
        public string waiter_name { get; set; }
        public string pos_order_type { get; set; }
        public string waiter_phone { get; set; }
    }

    public enum State
    {
        open,
        freeze,
        paid
    }
}
