/*
 * Flat view of a payment order: numeric id, separate order id string, float amount, user, integer
 * type code, PaymentStatus, URL, description, external id and timestamp.
 */
using System;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Contracts.Models
{
    public sealed class PaymentOrderModel
    {
        public long Id { get; set; }

        public string OrderId { get; set; }

        public float Amount { get; set; }

        public int UserId { get; set; }

        public int Type { get; set; }

        public PaymentStatus Status { get; set; }

        public string Url { get; set; }

        public string Description { get; set; }

        public string ExternalId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
