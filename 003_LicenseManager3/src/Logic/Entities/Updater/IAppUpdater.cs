namespace LicenseManager3.Logic.Entities.Updater;

/// <summary>
/// Обновитель приложения
/// </summary>
public interface IAppUpdater
{
    /// <summary>
    /// Приоритет обновления при котором обновляются несколько программ
    /// </summary>
    int UpdatePriority { get; }

    /// <summary>
    /// Установка updater-а
    /// </summary>
    /// <param name="localDistrib">Путь к скачанному инсталлятору</param>
    Task<bool> Update(string localDistrib);

    /// <summary>
    /// Информация об обновлениях этой программы
    /// </summary>
    AppVersion AppInfo { get; }
}
