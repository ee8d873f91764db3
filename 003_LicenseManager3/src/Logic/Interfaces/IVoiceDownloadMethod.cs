/*
 * One way to fetch a voice, returning whether the download succeeded.
 */
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;

namespace LicenseManager3.Logic.Interfaces;

public interface IVoiceDownloadMethod
{
    Task<bool> PerformDownloadVoice(Voice voice);
}
