/*
 * Stores one user's payment details as a single string value with a timestamp.
 */
using System;
using System.Text.Json;

namespace TORTELIO.Payments.Contracts.Models
{
    public sealed class PaymentDetailsModel
    {
        public int UserId { get; set; }

        public string Value { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
