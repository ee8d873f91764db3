/*
 * One application's entry from the update server: code, version and distribution URL, with the
 * constants giving the three known codes.
 */
namespace LicenseManager3.Logic.Entities.Updater;

public class AppVersion
{
    public const string APP_ENGINE = "Engine";
    public const string APP_LICENSE_MANAGER = "LicenseManager";
    public const string APP_LORDAZO = "LordaZo";

    public string? Name { get; set; }
    public string Code { get; set; }
    public string Version { get; set; }
    public string DistribUrl { get; set; }

    /// <summary>
    /// Gives Code and Version joined by a comma and a space.
    /// </summary>
    public override string ToString()
    {
        return $"{Code}, {Version}";
    }
}
