/*
 * Holds a user's payment details both as key/value parameters and as a JSON string; nothing here
 * keeps the two in step.
 */
using System.Collections.Generic;

namespace TORTELIO.Payments.Contracts.Entities
{
    public sealed class PaymentDetails
    {
        public int UserId { get; set; }

        public List<PaymentDetailsParameter> Values { get; set; }

        public string Json { get; set; }
    }

    public sealed class PaymentDetailsParameter
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
