/*
 * Update server reply holding a description link and one AppVersion entry per application.
 */
namespace LicenseManager3.Logic.Entities.Updater;
/// <summary>
/// Аналог класса AppVersions, возвращаемого сервером обновлений
/// </summary>
public class AppVersions
{
    public string DescriptionUrl { get; set; }
    public AppVersion[] Apps { get; set; } //Информация об обновлениях CL-приложений - Движка и Процесса
}
