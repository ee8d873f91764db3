/*
 * Keeps voice entries in the local machine registry in step with a Voice list, writing each change
 * to both the 64-bit and the 32-bit registry view. Entries are the subkeys of
 * ProductData.VoicesTokensRegistryKey whose names start with the product's VoiceRegistryKeyPrefix.
 * Registering writes one such subkey plus an Attributes child per voice, and unregistering deletes
 * the matching subkeys. RegisterAllVoices and Update64IfRequired rebuild the set from scratch,
 * UnregisterMissingVoices prunes entries for removed or unknown voices, and the last method reads
 * ids from a separate fixed key.
 */
using System.Collections.Generic;
using System.Linq;
using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Infrastructure;
using Microsoft.Win32;

namespace LicenseManager3.Logic
{
    public static class VoiceRegistrator
    {
        /// <summary>
        /// Serializes only the writes in RegisterVoice; the enumerating and deleting methods do not
        /// take it.
        /// </summary>
        private static object _registrySync = new object();

        public static void RegisterAllVoices(Voice[] voices)
        {
            // Clearing first means a voice that is no longer downloaded loses its entry; voices
            // with IsDownloaded false are skipped.
            UnregisterAllVoices();

            foreach (var item in voices.Where(it=>it.IsDownloaded))
            {
                RegisterVoice(item);
            }
        }

        public static void Update64IfRequired(Voice[] voices, ILogging log)
        {
            var v64Count = GetRegisteredVoiceCount(RegistryView.Registry64);
            var v32Count = GetRegisteredVoiceCount(RegistryView.Registry32);
            // Only the counts of prefixed subkeys are compared, so the two views count as matching
            // even when they hold different voices.
            if (v64Count == v32Count)
            {
                log.LogInfo("x64 = x32 voices. skipping the update", $"x64:{v64Count} == x32:{v32Count}");
            }
            else
            {
                log.LogInfo("x64 = x32 voices. Diff count. updating", $"x64:{v64Count} != x32:{v32Count}");
                UnregisterAllVoices();
                RegisterAllVoices(voices);

                v64Count = GetRegisteredVoiceCount(RegistryView.Registry64);
                v32Count = GetRegisteredVoiceCount(RegistryView.Registry32);
                log.LogInfo("x64 = x32 voices. Done", $"x64:{v64Count} != x32:{v32Count}");
            }
        }

        private static int GetRegisteredVoiceCount(RegistryView view)
        {
            var count = 0;
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                // The tokens key must exist in the view, since OpenSubKey returns null for a
                // missing key.
                using (var keyVoicesEn = rootKey.OpenSubKey(ProductData.VoicesTokensRegistryKey))
                {
                    foreach (var key in keyVoicesEn.GetSubKeyNames())
                    {
                        if (key.StartsWith(LicensingManager.Instance.Product.VoiceRegistryKeyPrefix))
                        {
                            count++;
                        }
                    }
                }
            }

            return count;
        }

        public static void UnregisterMissingVoices(Voice[] allVoices, ILogging log)
        {
            UnregisterMissingVoices_Core(allVoices, log, RegistryView.Registry32);
            UnregisterMissingVoices_Core(allVoices, log, RegistryView.Registry64);
        }

        private static void UnregisterMissingVoices_Core(Voice[] allVoices, ILogging log, RegistryView view)
        {
            // Voices flagged IsRemoved are left out, so their entries are deleted too; a duplicate
            // Id makes ToDictionary throw.
            var dictVoices = allVoices.Where(it => !it.IsRemoved).ToDictionary(it => it.Id);
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                using (var keyVoicesEn = rootKey.OpenSubKey(ProductData.VoicesTokensRegistryKey))
                {
                    foreach (var key in keyVoicesEn.GetSubKeyNames())
                    {
                        if (key.StartsWith(LicensingManager.Instance.Product.VoiceRegistryKeyPrefix))
                        {
                            // The id is the text between the first and second underscore of the
                            // subkey name: a subkey named P_v42 gives v42. A name with no
                            // underscore makes the index throw.
                            var voiceId = key.Split('_')[1];
                            if (!dictVoices.ContainsKey(voiceId))
                            {
                                log.LogInfo("Voice removed from registry", voiceId);
                                // Deleting inside the loop works because GetSubKeyNames returned
                                // an array before the loop began; throwOnMissingSubKey false
                                // tolerates a key that is already gone.
                                rootKey.DeleteSubKeyTree(ProductData.VoicesTokensRegistryKey + "\\" + key, throwOnMissingSubKey: false);
                            }
                        }
                    }
                }
            }
        }

        public static void UnregisterAllVoices()
        {
            UnregisterAllVoices_Core(ProductData.VoicesTokensRegistryKey, RegistryView.Registry64);
            UnregisterAllVoices_Core(ProductData.VoicesTokensRegistryKey, RegistryView.Registry32);
        }

        private static void UnregisterAllVoices_Core(string registryKey, RegistryView view)
        {
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                using (var keyVoicesEn = rootKey.OpenSubKey(registryKey))
                {
                    foreach (var key in keyVoicesEn.GetSubKeyNames())
                    {
                        if (key.StartsWith(LicensingManager.Instance.Product.VoiceRegistryKeyPrefix))
                        {
                            // The path is built from rootKey because keyVoicesEn was opened
                            // read-only by OpenSubKey.
                            rootKey.DeleteSubKeyTree(registryKey + "\\" + key, throwOnMissingSubKey: false);
                        }
                    }
                }
            }
        }

        public static void RegisterVoice(Voice voice)
        {
            RegisterVoice(voice, RegistryView.Registry64);
            RegisterVoice(voice, RegistryView.Registry32);
        }

        private static void RegisterVoice(Voice voice, RegistryView view)
        {
            lock (_registrySync)
            {
                using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // The voice Id is appended directly to VoiceRegistryKey. CreateSubKey opens
                    // the key if it already exists, so registering again overwrites its values.
                    using (var newKeyVoice = rootKey.CreateSubKey(LicensingManager.Instance.Product.VoiceRegistryKey + voice.Id, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        // The unnamed default value and the value named by the language hex id
                        // both hold the display name.
                        newKeyVoice.SetValue(null, voice.NameForSapi, RegistryValueKind.String);
                        newKeyVoice.SetValue(voice.LanguageHexId, voice.NameForSapi, RegistryValueKind.String);
                        newKeyVoice.SetValue("CLSID", LicensingManager.Instance.Product.CLSID, RegistryValueKind.String);
                        newKeyVoice.SetValue("internal-name", voice.Id, RegistryValueKind.String);
                    }

                    using (var newKeyVoiceAttr = rootKey.CreateSubKey(LicensingManager.Instance.Product.VoiceRegistryKey + voice.Id + "\\Attributes", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        // A blank Age or Gender falls back to Adult or Male.
                        newKeyVoiceAttr.SetValue("Age", string.IsNullOrWhiteSpace(voice.Age) ? "Adult" : voice.Age, RegistryValueKind.String);
                        newKeyVoiceAttr.SetValue("Gender", string.IsNullOrWhiteSpace(voice.Gender) ? "Male" : voice.Gender, RegistryValueKind.String);
                        newKeyVoiceAttr.SetValue("Language", voice.LanguageHexId, RegistryValueKind.String);
                        newKeyVoiceAttr.SetValue("Name", voice.NameForSapi, RegistryValueKind.String);
                        // One of two fixed vendor strings, chosen by IsPersonal.
                        var vendor = voice.IsPersonal ? "The Voice Keeper" : "PELMENEX";
                        newKeyVoiceAttr.SetValue("Vendor", vendor, RegistryValueKind.String);
                    }
                }
            }
        }

        public static List<string> GetInstalledAcapelaVoicesIds()
        {
            var ids = new List<string>();
            // Registry.LocalMachine uses the view that matches the process bitness, unlike the
            // explicit views above; a missing key gives an empty list.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\VoiceSMS\ExternalVoices", RegistryKeyPermissionCheck.ReadSubTree))
            {
                if (key != null)
                {
                    var voices = key.GetSubKeyNames();
                    ids.AddRange(voices.Select(x =>
                    {
                        using (var subKey = key.OpenSubKey(x))
                        {
                            // Each subkey's external-voice value becomes an id, and a missing
                            // value adds null.
                            return (string)subKey.GetValue("external-voice");
                        }
                    }));
                }
            }

            return ids;
        }
    }
}
