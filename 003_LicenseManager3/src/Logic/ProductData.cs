/*
 * Holds fixed product values and derives registry paths from the app folder name: RegistryKey
 * becomes SOFTWARE\Pelmenex, and VoiceRegistryKey ends in Tokens\Pelmenex_.
 */
namespace LicenseManager3.Logic
{
    public class ProductData
    {
        public static string VoicesTokensRegistryKey = @"SOFTWARE\Microsoft\Speech\Voices\Tokens";

        public string ProductId { get; } = "YOUR_PRODUCT_ID";
        public string Data { get; } = "YOUR_PRODUCT_DATA";
        public string AppFolderName { get; } = "Pelmenex";
		public string CLSID { get; } = "{EA7DF03F-EB62-4CB0-8F4B-E3138555D86D}";
        public string RegistryKey => @"SOFTWARE\" + AppFolderName;
        public string VoiceRegistryKeyPrefix => this.AppFolderName + "_";
        public string VoiceRegistryKey => VoicesTokensRegistryKey + @"\" + this.VoiceRegistryKeyPrefix;
    }
}
