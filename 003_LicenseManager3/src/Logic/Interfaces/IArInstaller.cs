/*
 * Contract for installing the reader from the web, from a local archive or from a given file, and
 * for uninstalling it.
 */
namespace LicenseManager3.Logic.Interfaces;

public interface IArInstaller
{
    void StartInstallation();

    /// <summary>
    /// Установить AR из ранее скачанного файла
    /// </summary>
    /// <returns>false - если во время установки был выполнен полный откат уснтановки или отмена пользователем при инсталляции</returns>
    Task<bool> InstallFromLocalArchive();
    Task Install(string sourceFile);
    void Uninstall();
    Task InstallFromWeb();
}

public interface ICombinedDictionarySource
{
    string[] GetCombinedData();
}
