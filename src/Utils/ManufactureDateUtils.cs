/*
 * Converts a two-character manufacture week code into a week start date. It steps forward from
 * code "R7", which maps to the base date, adding seven days for each code reached that is not in
 * `IGNORED_SETS`. The static constructor builds the 36-symbol alphabet 0–9 then A–Z, and the
 * ignored codes "O0", "OO" and "K" followed by any letter.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class ManufactureDateUtils
	{
		private static List<char> BASE_LIST;
		private static List<string> IGNORED_SETS;

		private static readonly ILog LOG = LogManager.GetLogger(typeof(ManufactureDateUtils));

		static ManufactureDateUtils()
		{
			BASE_LIST = new List<char>();
			IGNORED_SETS = new List<string>();
			for (char c = '0'; c != (char)('9' + 1); c++)
			{
				BASE_LIST.Add(c);
			}

			for (char c = 'A'; c != (char)('Z' + 1); c++)
			{
				BASE_LIST.Add(c);
			}

			IGNORED_SETS.Add("O0");
			IGNORED_SETS.Add("OO");

			for (char c = 'A'; c != (char)('Z' + 1); c++)
			{
				IGNORED_SETS.Add(string.Format("K{0}", c));
			}
		}

		public static DateTime GetDateTimeForManufactureWeekCode(string weekCode)
		{
			DateTime weekStart = new DateTime(2005, 1, 3, new System.Globalization.GregorianCalendar());
			Regex twoDigitRegex = new Regex(@"\d\d", RegexOptions.IgnoreCase);
			// Any rejected code, including lower-case "k" starts and two-digit codes, returns the
			// base date unchanged.
			if (weekCode.StartsWith("k") || "00".Equals(weekCode) || "0O".Equals(weekCode) || "O0".Equals(weekCode) || twoDigitRegex.IsMatch(weekCode)
				|| weekCode.Length != 2 || !BASE_LIST.Contains(weekCode[0]) || !BASE_LIST.Contains(weekCode[1]))
			{
				LOG.Warn(string.Format("The week code {0} is not valid", weekCode));
				return weekStart;
			}

			string currentCode = "R7";
			while (!currentCode.Equals(weekCode))
			{
				char firstChar = currentCode.ElementAt(0);
				char secondChar = currentCode.ElementAt(1);

				int firstIndex = BASE_LIST.IndexOf(firstChar);
				int secondIndex = BASE_LIST.IndexOf(secondChar);

				// Advances the second character and wraps it. After a digit first character it
				// restarts at 'A' (index 10), otherwise at '0'. For example "RZ" becomes "S0",
				// "9Z" becomes "A0", and "ZZ" becomes "0A". Every code that passes the check above
				// lies on this cycle, so the loop ends.
				secondIndex += 1;
				if (secondIndex >= BASE_LIST.Count())
				{
					firstIndex = (firstIndex + 1) % BASE_LIST.Count();
					secondIndex = firstIndex < 10 ? 10 : 0;
				}

				currentCode = string.Format("{0}{1}", BASE_LIST.ElementAt(firstIndex), BASE_LIST.ElementAt(secondIndex));

				// Ignored codes are stepped through without counting as a week.
				if (!IGNORED_SETS.Contains(currentCode))
				{
					weekStart = weekStart.AddDays(7);
				}
			}

			return weekStart;
		}
	}
}
