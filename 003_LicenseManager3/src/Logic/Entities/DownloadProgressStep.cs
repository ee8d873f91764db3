/*
 * Coarse download stages whose values are percentages; Percent12 is 0 and Installing is 99.
 */
namespace LicenseManager3.Logic.Entities;

public enum DownloadProgressStep
{
    Percent12 = 0,
    Percent25 = 25,
    Percent37 = 37,
    Percent50 = 50,
    Percent62 = 62,
    Percent75 = 75,
    Percent87 = 87,
    Installing = 99,
    Percent100 = 100
}
