/*
 * Localized strings by path, plus the current UI language and its text direction.
 */
using System.Windows;

namespace LicenseManager3.Logic.Interfaces;

public interface ILocalizer
{
    string this[string path] { get; }
    string? CurrentLanguage { get; set; }
    FlowDirection FlowDirection { get; }
}
