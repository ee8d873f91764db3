/*
 * Logging contract with four severities. Debug and info take optional details, while the error
 * levels need details as text or as an exception.
 */
namespace LicenseManager3.Logic.Infrastructure;

/// <summary>
/// Interface for LogModule.
/// </summary>
public interface ILogging
{
    void LogDebug(string message, string details = null);
    void LogInfo(string message, string details = null);
    void LogError(string message, string details);
    void LogFatalError(string message, string details);
    void LogError(string message, Exception ex);
    void LogFatalError(string message, Exception ex);
}
