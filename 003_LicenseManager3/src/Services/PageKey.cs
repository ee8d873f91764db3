/*
 * Keys naming the application's pages; Splash, the first member, is the default value.
 */
namespace LicenseManager3.Services;

public enum PageKey
{
    Splash,   // при запуске LordaZo
    Update,   // проверка/загрузка обновлений
    Login,    // ключ лицензии / вход
    Voices,   // список и скачивание голосов
    License,  // лицензионные условия  
    HebrewSettings,
    VoiceTest
}
