/*
 * Severity order in which lower numbers are more severe, with FatalError as 1.
 */
namespace LicenseManager3.Logic.Infrastructure;

/// <summary>
/// Possible logging levels.
/// </summary>
public enum LogLevel
{
    FatalError = 1,
    Error = 2,
    Information = 3,
    Debug = 4
}
