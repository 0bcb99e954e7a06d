/*
 * Period unit, numbered implicitly; Month is 0 and so the default.
 */
namespace TORTELIO.Payments.Contracts.Models
{
    public enum PeriodType
    {
        Month,

        Year,

        Day
    }
}
