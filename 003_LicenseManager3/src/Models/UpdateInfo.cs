/*
 * Reports whether an update exists and which packages it offers. Packages starts as an empty
 * array.
 */
using System;
using LicenseManager3.Logic.Entities.Updater;

namespace LicenseManager3.Models;

public sealed class UpdateInfo
{
    public bool HasUpdate { get; init; }

    public AppVersion[] Packages { get; init; } = Array.Empty<AppVersion>();
}
