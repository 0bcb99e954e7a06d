/*
 * Tariff and tariff history enums. Free is -1 and value 1 is unassigned, so an unset zero tariff
 * reads as CloudOffice, and TariffHistoryState defaults to None.
 */
namespace TORTELIO.Payments.Contracts.Entities
{
    public enum PaymentTariffType
    {
        Free = -1,

        CloudOffice = 0,

        FixedPriceCloudAndDesktop = 2,

        Standalone = 3,

        CloudAndDesktop = 4,

        CloudBusiness = 5,

        CloudCorporative = 6,

        Free3000Files = 7,

        Trial = 8,

        MonthlyTrial = 9
    }

    public enum TariffHistoryState
    {
        None = 0,

        Active = 1
    }
}
