// Plain stand-in for Yandex.Checkout.V3: the payment request and answer models.
using System.Collections.Generic;

namespace Yandex.Checkout.V3
{
    public enum PaymentStatus
    {
        Pending,
        WaitingForCapture,
        Succeeded,
        Canceled
    }

    public enum ConfirmationType
    {
        Embedded,
        External,
        Redirect,
        Qr
    }

    /// <summary>
    /// Only one member here, where the library also has prepayment, advance, partial and credit
    /// modes; PaymentSubject and VatCode below likewise keep a single member.
    /// </summary>
    public enum PaymentMode
    {
        FullPayment
    }

    public enum PaymentSubject
    {
        Service
    }

    public enum VatCode
    {
        NoVat
    }

    public class Amount
    {
        public decimal Value { get; set; }

        public string Currency { get; set; }
    }

    public class Confirmation
    {
        public ConfirmationType Type { get; set; }

        public string ReturnUrl { get; set; }

        public string ConfirmationUrl { get; set; }

        public string ConfirmationToken { get; set; }
    }

    public class Customer
    {
        public string Email { get; set; }

        public string Phone { get; set; }
    }

    public class ReceiptItem
    {
        public Amount Amount { get; set; }

        public string Description { get; set; }

        public decimal Quantity { get; set; }

        public PaymentMode PaymentMode { get; set; }

        public PaymentSubject PaymentSubject { get; set; }

        public VatCode VatCode { get; set; }
    }

    public class ReceiptBase
    {
        public List<ReceiptItem> Items { get; set; }
    }

    public class Receipt : ReceiptBase
    {
        public string Email { get; set; }

        public string Phone { get; set; }
    }

    public class NewReceipt : ReceiptBase
    {
        public Customer Customer { get; set; }
    }

    public class NewPayment
    {
        public Amount Amount { get; set; }

        public bool Capture { get; set; }

        public string Description { get; set; }

        public Confirmation Confirmation { get; set; }

        public ReceiptBase Receipt { get; set; }
    }

    public class Payment : NewPayment
    {
        public string Id { get; set; }

        public PaymentStatus Status { get; set; }
    }
}
