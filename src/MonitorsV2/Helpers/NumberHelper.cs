/*
 * Converts between boxed numeric values and double, so that values of several primitive types can
 * be worked on as doubles and written back in their original type. IsNumberType tells whether a
 * type is one of the nine supported types. ConvertToDouble and ConvertFromDouble cover the same
 * nine types and throw ArgumentException for any other.
 */
using System;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.MonitorsV2.Helpers
{
    class NumberHelper
    {
        /// <summary>
        /// Matches exact types only, so IsNumberType rejects sbyte, decimal and nullable forms such
        /// as int?.
        /// </summary>
        static readonly Type[] NumberTypes = new[]
        {
            typeof (byte), typeof (short), typeof (ushort), typeof (int), typeof (uint), typeof (long), typeof (ulong),
            typeof (float), typeof (double)
        };

        public static bool IsNumberType(Type type)
        {
            return NumberTypes.Contains(type);
        }

        public static double ConvertToDouble(object value)
        {
            switch (value)
            {
                case byte typedValue: return Convert.ToDouble(typedValue);
                case short typedValue: return Convert.ToDouble(typedValue);
                case ushort typedValue: return Convert.ToDouble(typedValue);
                case int typedValue: return Convert.ToDouble(typedValue);
                case uint typedValue: return Convert.ToDouble(typedValue);
                case long typedValue: return Convert.ToDouble(typedValue);
                case ulong typedValue: return Convert.ToDouble(typedValue);
                case float typedValue: return Convert.ToDouble(typedValue);
                case double typedValue: return typedValue;
            }

            // A null value matches no case, so value.GetType() here throws NullReferenceException
            // rather than ArgumentException.
            throw new ArgumentException($"Cannot convert {value.GetType()} to double");
        }


        /// <summary>
        /// Integral targets go through Convert, which rounds to the nearest integer with ties to
        /// even (2.5 becomes 2, 3.5 becomes 4). It throws OverflowException when the value is out
        /// of range, e.g. 300.0 to byte.
        /// </summary>
        public static object ConvertFromDouble(double value, Type targetType)
        {
            if (targetType == typeof(byte)) return Convert.ToByte(value);
            if (targetType == typeof(short)) return Convert.ToInt16(value);
            if (targetType == typeof(ushort)) return Convert.ToUInt16(value);
            if (targetType == typeof(int)) return Convert.ToInt32(value);
            if (targetType == typeof(uint)) return Convert.ToUInt32(value);
            if (targetType == typeof(long)) return Convert.ToInt64(value);
            if (targetType == typeof(ulong)) return Convert.ToUInt64(value);
            if (targetType == typeof(float)) return Convert.ToSingle(value);
            if (targetType == typeof(double)) return value;

            throw new ArgumentException($"Cannot convert from double to {targetType}");
        }
    }
}
