/*
 * Stand-in for the Cryptlex LexActivator licence SDK and its licence server, which cannot be had
 * here. It holds only what the license manager calls, and it stands for a licence server that
 * cannot be reached: it always refuses. No activation, trial, deactivation or offline exchange
 * ever succeeds, every validity check returns LA_SERVER_UNREACHABLE, metadata is not available
 * and no expiry date is known. No key, setting, file or date passes it.
 */
using System;

namespace Cryptlex
{
    public static class LexActivator
    {
        [Flags]
        public enum PermissionFlags : uint
        {
            LA_USER = 1,
            LA_SYSTEM = 2
        }

        public static void SetProductData(string productData)
        {
        }

        public static void SetLicenseKey(string licenseKey)
        {
        }

        public static void Reset()
        {
        }

        public static int ActivateLicense()
        {
            throw Refusal();
        }

        public static int ActivateTrial()
        {
            throw Refusal();
        }

        public static int ActivateLicenseOffline(string responseFile)
        {
            throw Refusal();
        }

        public static int DeactivateLicense()
        {
            throw Refusal();
        }

        public static int SyncLicenseActivation()
        {
            throw Refusal();
        }

        public static void GenerateOfflineActivationRequest(string requestFile)
        {
            throw Refusal();
        }

        public static void GenerateOfflineDeactivationRequest(string requestFile)
        {
            throw Refusal();
        }

        public static int IsLicenseGenuine()
        {
            return LexStatusCodes.LA_SERVER_UNREACHABLE;
        }

        public static int IsLicenseValid()
        {
            return LexStatusCodes.LA_SERVER_UNREACHABLE;
        }

        public static int IsTrialGenuine()
        {
            return LexStatusCodes.LA_SERVER_UNREACHABLE;
        }

        public static string GetLicenseMetadata(string key)
        {
            throw Refusal();
        }

        public static string GetProductMetadata(string key)
        {
            throw Refusal();
        }

        /// <summary>
        /// 0: no expiry date is known.
        /// </summary>
        public static long GetLicenseExpiryDate()
        {
            return 0;
        }

        private static LexActivatorException Refusal()
        {
            return new LexActivatorException(LexStatusCodes.LA_SERVER_UNREACHABLE);
        }
    }

    public class LexStatusCodes
    {
        public const int LA_OK = 0;
        public const int LA_EXPIRED = 2;
        public const int LA_GRACE_PERIOD_OVER = 3;
        public const int LA_SERVER_UNREACHABLE = 4;
    }

    public class LexActivatorException : Exception
    {
        public LexActivatorException(int code)
            : base("The licence server cannot be reached (" + code + ")")
        {
        }
    }
}
