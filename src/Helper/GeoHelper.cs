/*
 * Finds the two-letter country code of the current user or machine. It first asks the Windows geo
 * API for the user's nation and reads that nation's ISO2 code through GetGeoInfo. If that yields
 * nothing, it falls back to the operating system locale read through WMI. GetCountryCode is the
 * entry point that chains the two. The WMI path returns "__" instead of failing, so the combined
 * result is either a region code or "__".
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
    using log4net;
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;

    public class GeoHelper
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(GeoHelper));

        #region Enums

        /// <summary>
        /// An enum constant representing the geo class option
        /// </summary>
        private enum GeoClass
        {
            /// <summary>
            /// These values are passed unchanged to GetUserGeoID as the Windows geo class. Only
            /// Nation is used, by GetUserGeoIDByNation and therefore by GetCountryISO.
            /// </summary>
            Nation = 16,
            Region = 14
        }

        /// <summary>
        /// Values that represent a Geo Type
        /// </summary>
        /// <remarks>
        /// http://msdn.microsoft.com/en-us/library/dd318104(v=vs.85).aspx
        /// https://msdn.microsoft.com/en-us/library/windows/desktop/dd373757(v=vs.85).aspx
        /// </remarks>
        private enum SYSGEOTYPE
        {
            /// <summary>
            /// Each member's value is cast to int and passed as the GetGeoInfo geo type. Within
            /// this class, only GEO_ISO2 is passed, from GetCountryISO.
            /// </summary>
            GEO_NATION = 0x0001,
            GEO_LATITUDE = 0x0002,
            GEO_LONGITUDE = 0x0003,
            GEO_ISO2 = 0x0004,
            GEO_ISO3 = 0x0005,
            GEO_RFC1766 = 0x0006,
            GEO_LCID = 0x0007,
            GEO_FRIENDLYNAME = 0x0008,
            GEO_OFFICIALNAME = 0x0009,
            GEO_TIMEZONES = 0x000A,
            GEO_OFFICIALLANGUAGES = 0x000B,
            /// <summary>
            /// Geo ISO UN number.
            /// </summary>
            GEO_ISO_UN_NUMBER = 0x000C,
            /// <summary>
            /// Geo parent.
            /// </summary>
            GEO_PARENT = 0x000D,
            /// <summary>
            /// Geo dialing code.
            /// </summary>
            GEO_DIALINGCODE = 0x000E,
            /// <summary>
            /// Geo currency code.
            /// </summary>
            GEO_CURRENCYCODE = 0x000F,
            /// <summary>
            /// Geo currency symbol.
            /// </summary>
            GEO_CURRENCYSYMBOL = 0x0010,
            GEO_NAME=0x0011,
            GEO_ID=0x000E
        }
        #endregion

        #region Methods

        /// <summary>
        /// SetLastError is set for this import only, so Marshal.GetLastWin32Error is meaningful
        /// after this call and not after the other two.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        private static extern int GetUserGeoID(GeoClass geoClass);

        [DllImport("kernel32.dll")]
        private static extern int GetUserDefaultLCID();

        /// <summary>
        /// GetGeoInfo writes up to cchData characters into lpGeoData. Its return value is ignored
        /// by the caller.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetGeoInfo(int geoid, int geoType, StringBuilder lpGeoData, int cchData, int langid);

        /// <summary>
        /// Gets the user geo ID by nation.
        /// </summary>
        private static int GetUserGeoIDByNation
        {
            get { return GetUserGeoID(GeoClass.Nation); }
        }

        /// <summary>
        /// Gets the geo i dby region.
        /// </summary>
        ///
        /// <value>The geo i dby region.</value>
        private static int GetUserGeoIDByRegion
        {
            get { return GetUserGeoID(GeoClass.Region); }
        }

        /// <summary>
        /// To get Country ISO - 2 Letter Code
        /// </summary>
        /// <returns>2 digit string</returns>
        private static string GetCountryISO()
        {
            string countryISO = string.Empty;

            try
            {
                // The geo ID, the user's default LCID and an empty StringBuilder are combined into
                // one GetGeoInfo request. The buffer size passed is the builder's current
                // capacity, which is 16 characters for a new StringBuilder.
                var geoId = GetUserGeoIDByNation;
                var langid = GetUserDefaultLCID();
                var sb = new StringBuilder();
                GetGeoInfo(geoId, (int)SYSGEOTYPE.GEO_ISO2, sb, sb.Capacity, langid);

                // If GetGeoInfo wrote nothing, the builder converts to an empty string. The else
                // branch then keeps it empty, and GetCountryCode falls back to WMI.
                countryISO = Convert.ToString(sb);

                if (!string.IsNullOrEmpty(countryISO))
                {
                    countryISO = countryISO.Trim();
                }
                else
                {
                    countryISO = string.Empty;
                }
            }
            catch (Exception e)
            {
                // Any exception from the native calls leaves countryISO empty, which also triggers
                // the WMI fallback.
                LOG.Error("Error while Getting Country-ISO using UserGeoIdUtils.\nEx : " + e);
            }

            return countryISO;
        }

        public static string GetCountryCode()
        {
            // The native geo lookup is preferred. WMI is queried only when that lookup returns
            // null or an empty string.
            string countryCode = GetCountryISO();
            if (string.IsNullOrEmpty(countryCode))
            {
                countryCode = GetCountryISOWmi();
            }

            return countryCode;
        }

        /// <summary>
        /// To get Country - 2 Letter Code
        /// </summary>
        /// <returns>2 digit string</returns>
        public static string GetCountryISOWmi()
        {
            string countryISO = "";
            try
            {
                // Win32_OperatingSystem.Locale is a hexadecimal LCID string. For example, "0409"
                // parses as hex to 1033, and RegionInfo(1033) gives "US".
                var lcid = WmiUtils.GetSingleWmiValue<string>(@"root\cimv2:Win32_OperatingSystem", "Locale");
                // A value that is not hex falls to the "__" branch.
                if (int.TryParse(lcid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int lcidNumber))
                    countryISO = new RegionInfo(lcidNumber).TwoLetterISORegionName;
                else
                    countryISO = "__";
            }
            catch
            {
                // Exceptions, including RegionInfo rejecting an LCID that has no region, also
                // yield "__". As a result, this method never returns an empty code.
                countryISO = "__";
            }

            return countryISO;
        }
        #endregion
    }
}
