/*
 * Time units from Minutes up to Years for an installation retry frequency.
 */
namespace Ixtelin.Storage
{
    public enum InstallationRetryFrequencyUnitType
    {
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years
    }
}
