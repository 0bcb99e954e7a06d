/*
 * Request shapes for payments, licensing and support. PaymentRequest holds what a purchase needs:
 * tariff, quantity, disk space in gigabytes, optional user, request type and token.
 * CashlessPaymentRequest inherits all of it and adds the buyer's contact data, while
 * SupportRequest stands alone with a referer and user count. The R7 pair carries a token pair and
 * email/password credentials, and the license request and result carry license input and a
 * returned file.
 */
using System;

namespace TORTELIO.Payments.Contracts
{
    public class PaymentRequest
    {
        public string IdempontenceCode { get; set; }

        public string OrderId { get; set; }

        public int TariffId { get; set; }

        public int Quantity { get; set; }

        public int DiskSpaceGb { get; set; }

        /// <summary>
        /// Nullable, so a request may arrive without a user id.
        /// </summary>
        public int? UserId { get; set; }

        public PaymentRequestType Type { get; set; }

        public string Token { get; set; }
    }

    /// <summary>
    /// Inherits tariff, quantity, disk space, user and token fields from PaymentRequest and adds
    /// company and contact details.
    /// </summary>
    public sealed class CashlessPaymentRequest : PaymentRequest
    {
        public string Link { get; set; }

        public string Company { get; set; }

        public string Fio { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string Text { get; set; }
    }

    public sealed class SupportRequest
    {
        public string Referer { get; set; }

        public string Company { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Description { get; set; }

        public string Position { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public int UserCount { get; set; }
    }

    /// <summary>
    /// Holds an access token and refresh token as plain strings.
    /// </summary>
    public sealed class R7Token
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }
    }

    public sealed class R7UserAuth
    {
        public string Email { get; set; }

        public string Password { get; set; }
    }

    public sealed class CreateLicenseRequest
    {

#pragma warning disable IDE1006 // Стили именования

        public string sku { get; set; }

        public int quantity { get; set; }

        public DateTime startDate { get; set; }

        public string customerEmail { get; set; }

        public string customerPhone { get; set; }

        public string customerName { get; set; }

        public int type { get; set; }
#pragma warning restore IDE1006 // Стили именования
    }

    /// <summary>
    /// Returns file content as a Data string together with its file name.
    /// </summary>
    public sealed class CreateLicenseResult
    {

#pragma warning disable IDE1006 // Стили именования

        public string Data { get; set; }

        public string FileName { get; set; }

#pragma warning restore IDE1006 // Стили именования
    }
}
