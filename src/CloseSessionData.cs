/*
 * Pairs a status response with the order it reports on.
 */
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.CalviTec
{
    internal class CloseSessionData
    {
        public StatusResponse status { get; set; }
        public Order order { get; set; }
    }
}
