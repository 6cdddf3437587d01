
/*
 * Enumerates subscription lengths, declared in increasing order from one week up to one year.
 */
namespace ValroVan
{
    public enum SubscriptionPeriod
    {
        OneWeek,
        OneMonth,
        TwoMonths,
        ThreeMonths,
        SixMonths,
        OneYear,
    }

}
