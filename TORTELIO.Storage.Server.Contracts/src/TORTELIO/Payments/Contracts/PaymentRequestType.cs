/*
 * Payment request modes numbered implicitly from 0; Embedded is the default.
 */
namespace TORTELIO.Payments.Contracts
{
    public enum PaymentRequestType
    {
        Embedded,
        Redirect,
        External,
        Mobile,
        Wap,
    }
}
