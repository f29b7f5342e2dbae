/*
 * Splits a 14-character CT label string into commodity, assembly, revision, supplier and
 * manufacture-week fields. Callers use the lazily created Instance, whose GetCTLabelInfo builds a
 * CTLabelInfo. The CTLabelInfo constructor checks the length, looks the first character up in the
 * commodity table, slices fixed positions and passes the week code to ManufactureDateUtils. A
 * label of the wrong length does not throw: it yields "NA" fields and a fixed fallback date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public sealed class CTLabelSingleton
    {
        /// <summary>
        /// Keys are single characters matched case-sensitively, so a lowercase first character
        /// finds no entry.
        /// </summary>
        private static Dictionary<string, string> COMMODITY_CODES = new Dictionary<string, string> {
            { "1", "Floppy Drive" },
            { "2", "Hard Drive" },
            { "3", "Monitor" },
            { "4", "Tape Drive" },
            { "5", "Power Supply" },
            { "6", "Battery" },
            { "7", "ODD (CD ROM, DVD or DVD/CD Combo )" },
            { "8", "Sheetmetal" },
            { "9", "Plastics" },
            { "A", "Fan" },
            { "B", "Keyboard" },
            { "C", "LCD Display Module" },
            { "D", "Multimedia" },
            { "E", "Electro-Mechanical" },
            { "F", "Input Device" },
            { "G", "Communication Device" },
            { "H", "Media" },
            { "J", "I/R Device" },
            { "K", "Networking/Internet" },
            { "L", "Super Midas Chassis/Barebone" },
            { "M", "Printer" },
            { "N", "inactive DVD or DVD/CD Combo" },
            { "P", "PCA" },
            { "Q", "Chassis Drawer" },
            { "R", "Memory Module" },
            { "T", "Processor" },
            { "U", "Solid State Drive (SSD)" },
            { "W", "Power Adapters" }
        };

        private static CTLabelSingleton _instance = null;

        public static CTLabelSingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    // Created on the first read of Instance and returned unchanged after that.
                    _instance = new CTLabelSingleton();
                }
                return _instance;
            }
        }

        public CTLabelInfo GetCTLabelInfo(String ctNumber)
        {
            // Each call parses the label again; nothing is cached per label.
            return new CTLabelInfo(ctNumber);
        }

        public class CTLabelInfo
        {
            public string CommodityType { get; private set; }
            public string AssemblyCode { get; private set; }
            public string RevisionLevel { get; private set; }
            public string SupplierCode { get; private set; }
            public DateTime ManufactureWeek { get; private set; }

            private CTLabelInfo() { }

            public CTLabelInfo(String ctLabel)
            {
                // Only null or a length other than 14 fails here; the characters themselves are
                // not checked, so an unknown first character still reaches the lookup below.
                if (!IsValidCtLabel(ctLabel))
                {
                    this.CommodityType = "NA";
                    this.AssemblyCode = "NA";
                    this.RevisionLevel = "NA";
                    this.SupplierCode = "NA";
                    this.ManufactureWeek = new DateTime(2000, 01, 03);
                    return;
                }

                string commodityType;
                // Example: "R1234AB5610XYZ" gives CommodityType "Memory Module", AssemblyCode
                // "1234", RevisionLevel "AB", SupplierCode "56" and week code "10"; the last three
                // characters are never read.
                COMMODITY_CODES.TryGetValue(ctLabel.Substring(0, 1), out commodityType);
                // A key missing from the table, such as "S", leaves commodityType null and gives
                // "Invalid commodity code -> S".
                this.CommodityType = commodityType ?? ("Invalid commodity code -> " + ctLabel.Substring(0, 1));

                this.AssemblyCode = ctLabel.Substring(1, 4) ?? "NA";
                this.RevisionLevel = ctLabel.Substring(5, 2) ?? "NA";
                this.SupplierCode = ctLabel.Substring(7, 2) ?? "NA";

                this.ManufactureWeek = ManufactureDateUtils.GetDateTimeForManufactureWeekCode(ctLabel.Substring(9, 2));

                // Debug.WriteLine is compiled only into builds that define DEBUG.
                Debug.WriteLine(this.ManufactureWeek);
            }

            public Boolean IsValidCtLabel(string ctLabel)
            {
                return !(ctLabel == null || ctLabel.Length != 14);
            }
        }
    }
}
