/*
 * Attaches a status response to a payment item as its additional data; the Status enum types the
 * status of the stored per-order records.
 */
using System;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.CalviTec
{
    [Serializable]
    public class GarnoVanAdditionalData : IPaymentItemAdditionalData
    {
        public StatusResponse response { get; set; }
    }

    public enum Status
    {
        New,
        Payment,
        Closed,
        Return,
        Canceled,
        Wait
    }
}
