using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Converts sizes between binary units, where each step is a factor of 1024, and rounds the
    /// result to 6 decimals.
    /// </summary>
    public class FileSizeConvertor
    {
        /// <summary>
        /// FileSizeEnum Class having File-Size-Name in Enum. 
        /// </summary>
        private enum FileSizeEnum
        {
            /// <summary>
            /// The gap between two members is the number of 1024 divisions needed. Only the
            /// differences between values matter.
            /// </summary>
            Bytes = 1,
            Kilobyte = 2,
            Megabyte = 3,
            Gigabyte = 4,
            Terabyte = 5,
            Petabyte = 6,
            Exabyte = 7,
            Zettabyte = 8,
            Yottabyte = 9
        }

        /// <summary>
        /// Method to convert Data from specific file-Size to another file-size
        /// </summary>
        /// <param name="value">value which is to be converted</param>
        /// <param name="fromSize">File-Size-Enum to convert from</param>
        /// <param name="toSize">File-Size-Enum to convert to</param>
        /// <returns>double</returns>
        private static double SizeConvertor(double value, FileSizeEnum fromSize, FileSizeEnum toSize)
        {
            double returnValue = 0;
            try
            {
                // The loop only divides, so it runs only when toSize is larger. When fromSize is
                // the same or larger, the value comes back unchanged except for rounding.
                for (int i = fromSize.GetHashCode(); i < toSize.GetHashCode(); i++)
                {
                    value = value / 1024;
                }
                // For example, 1048576 bytes to Megabyte gives 1.0, and 1 byte to Gigabyte rounds
                // to 0.0 at 6 decimals.
                returnValue = Math.Round(value, 6);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return returnValue;
        }

        /// <summary>
        /// Method to Convert Bytes to KiloByte
        /// </summary>
        /// <param name="valueInBytes">Value which is to be converted</param>
        /// <returns>double</returns>
        public static double ConvertByteToKB(double valueInBytes)
        {
            double returnValue = 0;

            try
            {
                returnValue = SizeConvertor(valueInBytes, FileSizeEnum.Bytes, FileSizeEnum.Kilobyte);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnValue;
        }


        /// <summary>
        /// Method to Convert KiloByte to MegaByte
        /// </summary>
        /// <param name="valueInKB">Value which is to be converted</param>
        /// <returns>double</returns>
        public static double ConvertKbToMb(double valueInKB)
        {
            double returnValue = 0;

            try
            {
                returnValue = SizeConvertor(valueInKB, FileSizeEnum.Kilobyte, FileSizeEnum.Megabyte);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnValue;
        }


        /// <summary>
        /// Method to Convert MegaByte to GigaByte
        /// </summary>
        /// <param name="valueInMB">Value which is to be converted</param>
        /// <returns>double</returns>
        public static double ConvertMBToGB(double valueInMB)
        {
            double returnValue = 0;

            try
            {
                returnValue = SizeConvertor(valueInMB, FileSizeEnum.Megabyte, FileSizeEnum.Gigabyte);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnValue;
        }

        /// <summary>
        /// Convert Byte value to MB (Rounded off to 6 digits after decimal)
        /// </summary>
        /// <param name="valueInBytes">Value to be Convert</param>
        /// <returns>double</returns>
        public static double ConvertByteToMB(double valueInBytes)
        {
            return SizeConvertor(valueInBytes, FileSizeEnum.Bytes, FileSizeEnum.Megabyte);
        }

        /// <summary>
        /// Convert Byte value to GB (Rounded off to 6 digits after decimal)
        /// </summary>
        /// <param name="valueInBytes">Value to be Convert</param>
        /// <returns>double</returns>
        public static double ConvertByteToGB(double valueInBytes)
        {
            return SizeConvertor(valueInBytes, FileSizeEnum.Bytes, FileSizeEnum.Gigabyte);
        }
    }
}
