/*
 * Decodes a string of bitmask ranges into a sorted list of Windows event codes. The input splits
 * on '-' into ranges shaped "byte,byte,...|lowerBound". Each byte expands into 8 flags, least
 * significant bit first, for consecutive codes starting at lowerBound. A code is kept when its
 * flag is set and WindowsEventCodes defines it. A null input or any parse error falls back to the
 * pair [0, int.MaxValue].
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Json
{
    public sealed class WindowsEnumCodeConverter<T> : IWinEventLogConfigConverter<T>
    {
        /// <summary>
        /// One decoded range. A LowerBound of -1 marks a range with no bound, which is skipped.
        /// </summary>
        private class WinCodeBitConvertor
        {
            public int LowerBound { get; set; } = -1;
            public List<bool> CodeBitArray { get; set; } = new List<bool>();
        }

        private static ILog Log => LogManager.GetLogger("WindowsEnumCodeConvertor");

        public List<T> ProcessData(object inputValue, object defaultValue)
        {
            List<int> winCodeEnums = new List<int>();

            try
            {
                if (inputValue != null)
                {
                    // An empty string decodes to an empty list, not to the fallback.
                    winCodeEnums = ConvertToWhiteListedEnumCode(ConvertorToWinCodeBit(Convert.ToString(inputValue)));
                    if (winCodeEnums == null)
                    {
                        throw new NullReferenceException($"Windows Event code value cannot be Null.Fallback to default value of WindowsEventEnum code range betweeb 0-{int.MaxValue}");
                    }
                    // The codes are added range by range in input order, so sorting orders them
                    // when the ranges are given out of order.
                    winCodeEnums.Sort();
                }
                else
                {
                    throw new ArgumentException($"Value '{inputValue}' is not valid.Fallback to default value of WindowsEventEnum code range betweeb 0-{int.MaxValue}");
                }
            }
            catch (Exception e)
            {
                // Failures happen before winCodeEnums is reassigned, so this always yields exactly
                // [0, int.MaxValue].
                winCodeEnums.Add(0);
                winCodeEnums.Add(int.MaxValue);
                Log.Debug(e);
            }
            // The cast sits outside the try. A T that a boxed int can't be cast to, such as long
            // or string, throws to the caller.
            return winCodeEnums.Cast<T>().ToList();
        }

        private List<WinCodeBitConvertor> ConvertorToWinCodeBit(string input)
        {
            var winCodeBits = new List<WinCodeBitConvertor>();

            if (!string.IsNullOrEmpty(input))
            {
                // Because '-' separates ranges, a lower bound can never be written as negative.
                var ranges = input.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (var range in ranges ?? Enumerable.Empty<string>())
                {
                    var winCodeBitConvertor = new WinCodeBitConvertor();
                    var parts = range.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    // A range without a "|bound" part gets -1 and is skipped. A non-numeric bound
                    // throws and triggers the fallback.
                    winCodeBitConvertor.LowerBound = Convert.ToInt32(parts?.ElementAtOrDefault(1) ?? "-1");
                    if (winCodeBitConvertor.LowerBound != -1)
                    {
                        var bytes = parts?.ElementAtOrDefault(0)?.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                        foreach (var eachByte in bytes ?? Enumerable.Empty<string>())
                        {
                            // Index 0 of the BitArray is the lowest bit. For example, "5|100" has
                            // byte 5 = 00000101, which flags codes 100 and 102. A value above 255
                            // throws and triggers the fallback.
                            var bitArray = new BitArray(new[] { Convert.ToByte(eachByte) });
                            var bits = new bool[8];
                            bitArray.CopyTo(bits, 0);
                            winCodeBitConvertor.CodeBitArray.AddRange(bits);
                        }
                        winCodeBits.Add(winCodeBitConvertor);
                    }
                }
            }
            return winCodeBits;
        }

        /// <summary>
        /// Handles the first range, then recurses on the rest, so the recursion depth equals the
        /// number of ranges.
        /// </summary>
        private static List<int> ConvertToWhiteListedEnumCode(List<WinCodeBitConvertor> winCodeBits)
        {
            var enabledWinEventList = new List<int>();
            {
                if (winCodeBits?.Count > 0)
                {
                    var winCodeBit = winCodeBits[0];
                    if (winCodeBit != null)
                    {
                        var winEventCodeId = winCodeBit.LowerBound;
                        foreach (var bit in winCodeBit.CodeBitArray)
                        {
                            if (Enum.IsDefined(typeof(WindowsEventCodes), winEventCodeId))
                            {
                                if (bit)
                                {
                                    enabledWinEventList.Add(winEventCodeId);
                                }
                            }
                            // The code advances on every bit, including bits for undefined codes,
                            // so positions stay aligned with lowerBound.
                            winEventCodeId++;

                        }
                    }
                    if (winCodeBits.Count > 1)
                    {
                        enabledWinEventList.AddRange(ConvertToWhiteListedEnumCode(winCodeBits.GetRange(1, winCodeBits.Count - 1)));
                    }
                    else
                    {
                        return enabledWinEventList;
                    }
                }
            }
            return enabledWinEventList;
        }
    }
}
