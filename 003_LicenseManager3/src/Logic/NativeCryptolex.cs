/*
 * Binds SetProductId directly from the native LicMgr.dll, passing the product id as a UTF-16
 * string together with permission flags.
 */
using static Cryptlex.LexActivator;
using System.Runtime.InteropServices;

namespace LicenseManager3.Logic
{
    internal class NativeCryptolex
    {
        const string DLL_FILE_NAME = "LicMgr.dll";

        [DllImport(DLL_FILE_NAME, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetProductId([MarshalAs(UnmanagedType.LPWStr)] string productId, PermissionFlags flags);
    }
}
