namespace dalsavik.License
{
    using Lics;
    using LicenseServerClient;
    using NLog;

    /// <summary>
    /// Checks licences out from the licence server named in service.lic.server through the
    /// licence client.
    /// </summary>
    public class GTLicenseManager
    {
        private const string Feature = "gts_service";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly bool _borrow;

        public GTLicenseManager(bool borrow)
        {
            _borrow = borrow;
        }

        /// <summary>
        /// True when the server granted a licence; a refusal is logged with its text.
        /// </summary>
        public bool CheckOutLicense()
        {
            var server = GTGlobals.Instance.Config["service.lic.server"];
            var status = LicenseClient.CheckOut(server, Feature, _borrow);
            if (status == 0) return true;

            Logger.Error("Licence check-out from \"{0}\" refused ({1}): {2}", server, status,
                new GTFlexErrorTranslate().TryGetValue(status, out var text) ? text : "Unknown error");
            return false;
        }

        public static void UnLoad()
        {
            LicenseClient.CheckInAll();
        }
    }
}
