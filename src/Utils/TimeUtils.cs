/*
 * Converts between date and time representations: reads network time, formats timestamps as
 * compact text, counts Unix seconds, parses formatted text and decodes manufacture dates carried
 * in serial numbers. The two serial-number decoders write failures to the Windows event log and
 * return null or an unset DateTime instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Test;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class TimeUtils
    {
        public static DateTime GetNTPTime(string ntpServer = "time.windows.com")
        {
            return NtpClient.GetNetworkTime(ntpServer);
        }

        /// <summary>
        /// Local time as 15 characters: four-digit year, month, day, a literal T, then 24-hour
        /// hours, minutes and seconds.
        /// </summary>
        public static string GetFormattedDT
        {
            get { return DateTime.Now.ToString("yyyyMMdd'T'HHmmss"); }
        }

        public static string FormatDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMdd'T'HHmmss");
        }

        public static long UtcNowTimestamp()
        {
            // Whole seconds since the Unix epoch, truncated toward zero by the cast.
            return (long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Reads the fourth character as the last digit of the year and the fifth and sixth as the
        /// week number; a week above 52 gives null, and Regex.Match throws on null input.
        /// </summary>
        public static DateTime? DecodeManufactureDateTimeFromSerialNumber(string serialNumber)
        {
            Regex serialNumberRegex = new Regex(@".{3}(\d)(\d\d).+");
            Match match = serialNumberRegex.Match(serialNumber);
            if (match.Success)
            {
                int yearDigit = int.Parse(match.Groups[1].ToString());
                int week = int.Parse(match.Groups[2].ToString());
                if (week > 52) return null;
                DateTime utcNow = DateTime.UtcNow;
                int decade = (int) Math.Floor(utcNow.Year/10.0);
                // Picks the latest year ending in yearDigit that is not after the current year: if
                // the current year ends in 4, digit 3 stays in this decade and digit 5 goes back
                // one decade.
                int year = ((decade - ((decade*10 + yearDigit) > utcNow.Year ? 1 : 0))*10) + yearDigit;
                DateTime weekDate = new DateTime(year, 1, 1);
                // Week 1 starts on the first Wednesday on or after January 1, except that a
                // Thursday January 1 steps back to the preceding December 31; each later week adds
                // 7 days.
                if (weekDate.DayOfWeek == DayOfWeek.Thursday) weekDate = weekDate.AddDays(-1);
                while (weekDate.DayOfWeek != DayOfWeek.Wednesday) weekDate = weekDate.AddDays(+1);
                weekDate = weekDate.AddDays((week - 1)*7);

                return weekDate;
            }
            else
            {
                EventLogUtils.WriteEntryInEvents("Invalid SerialNumber for manufacture date",
                    EventLogEntryType.Warning, WindowsEventCodes.ManufactureDate);
                return null;
            }
        }

        public static DateTime ParseDateTime(string dateTime, params string[] dateFormats)
        {
            // All periods are removed before exact parsing, so the formats must describe the
            // dot-free text; if no format matches, ParseExact throws FormatException.
            return DateTime.ParseExact(dateTime.Replace(".", ""), dateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal);
        }

        /// <summary>
        /// Takes the text after the first space, or the whole string when there is none, and reads
        /// it as year-first or month-first by where the first slash falls. Unknown layouts, dates
        /// more than three years before now and any parse error all return an unset DateTime, never
        /// null.
        /// </summary>
        public static DateTime DecodeBatteryManufactureDateTimeFromSerialNumber(string serialNumber)
        {
            try
            {
                IFormatProvider culture = new CultureInfo("en-US", true);
                var dateText = serialNumber.Substring(serialNumber.IndexOf(" ") + 1);
                DateTime? batteryMdate;
                if (dateText.IndexOf("/") == 4)
                    batteryMdate = DateTime.ParseExact(dateText, "yyyy/MM/dd", culture);
                else if (dateText.IndexOf("/") == 2)
                    batteryMdate = DateTime.ParseExact(dateText, "MM/dd/yyyy", culture);
                else
                    batteryMdate = new DateTime();

                if (batteryMdate != new DateTime())
                {
                    if (batteryMdate < DateTime.Now.AddYears(-3))
                    {
                        batteryMdate = new DateTime();
                    }
                }

                return batteryMdate.GetValueOrDefault();
            }
            catch (Exception)
            {
                EventLogUtils.WriteEntryInEvents("Invalid SerialNumber for manufacture date",
                    EventLogEntryType.Warning, WindowsEventCodes.ManufactureDate);
                return new DateTime();
            }
        }

        internal static TimeSpan? GetNTPTimeDiff()
        {
            TimeSpan? diff = null;
            DateTime ntpTime = GetNTPTime(TestingProperties.Instance.NTPServer);
            DateTime systemTime = DateTime.UtcNow;

            // An NTP result dated 1970 or earlier is taken as no answer and yields null; otherwise
            // a positive difference means network time is ahead of the local UTC clock.
            if (ntpTime.Year > 1970) diff = ntpTime - systemTime;
            return diff;
        }
    }
}
