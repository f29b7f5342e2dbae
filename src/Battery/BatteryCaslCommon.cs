/*
 * Runs the battery info command through CaslUtils once, in the constructor, and deserializes its
 * XML output into BatteryCaslInfo, storing the result in the public _batteryInfo field. Each
 * Output/Data element becomes one Data object whose readings are kept as raw strings, with no
 * parsing or units applied. The field is null when the output cannot be deserialized, and it is
 * not refreshed afterwards; a new BatteryCaslCommon must be built to read the battery again.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Battery
{

    public class BatteryCaslCommon
    {

        public BatteryCaslInfo _batteryInfo;
        const string HPUTILS_LIB_CASL_COMMAND = "Interop.hputilsLib";

        public BatteryCaslCommon()
        {
            _batteryInfo = GetBatteryInfo();
        }

        //***********************************************************************************
        //helper method
        //***********************************************************************************

        /*
         * this function will convert the Xml string to object
         * change here if you wish to change the size of this class or add more class
         */
        public BatteryCaslInfo ConvertXmlToObject(string batteryInfo)
        {
            // Any failure, including null input or XML that does not match the model, returns null
            // instead of throwing, so callers must check the result.
            try
            {
                // prevent XXE injection
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                // Setting XmlResolver to null on the reader settings stops external entities and
                // DTD references from being fetched while the command output is parsed.
                XmlReader reader = XmlReader.Create(new StringReader(batteryInfo), new XmlReaderSettings()
                {
                    XmlResolver = null
                });
                // The serializer expects the root element name and namespace declared on
                // BatteryCaslInfo; a different root makes Deserialize throw, which ends in null.
                XmlSerializer serializer = new XmlSerializer(typeof(BatteryCaslInfo));
                
                BatteryCaslInfo batteryCaslInfo = (BatteryCaslInfo)serializer.Deserialize(reader);

                reader.Close();
                return batteryCaslInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        //***********************************************************************************
        //helper private method
        //***********************************************************************************
        /*
         * Execute the casl command
         * change xml model class here if add new attributes in xml file
         */
        private BatteryCaslInfo GetBatteryInfo()
        {
            byte batteryID = 0x00;//Battery0 in HPUtilsLib:AS_xxxx
            // The command result is requested as a string holding the whole XML document.
            string xml = CaslUtils.ExecuteCaslCommand<string>("Battery.Info", batteryID);
            return ConvertXmlToObject(xml);
        }

    }

    #region xml model class
    //========================================================================================
    //xml model class
    //========================================================================================

    [Serializable()]
    [XmlRoot("GetBatteryInfoOutput", DataType = "string", IsNullable = true, Namespace = "schemas-hp-com.casl")]
    public class BatteryCaslInfo
    {
        /// <summary>
        /// Maps the Data children of the Output element; child elements with names not declared on
        /// Data are ignored by the serializer.
        /// </summary>
        [XmlArray("Output")]
        [XmlArrayItem("Data", typeof(Data))]
        public Data[] Data { get; set; }

        public Data getCurrentData()
        {
            // Returns the first entry only; a null or empty array throws here.
            return Data[0];
        }
    }


    /// <summary>
    /// Every property is a string, so values are taken exactly as the command wrote them; a missing
    /// element leaves its property null.
    /// </summary>
    [Serializable]
    public class Data
    {
        [XmlElement("GetBatteryInfoOutput")]
        public string GetBatteryInfoOutput { get; set; }

        [XmlElement("DesignCapacity")]
        public string DesignCapacity { get; set; }

        [XmlElement("LastFullChargeCapacity")]
        public string LastFullChargeCapacity { get; set; }

        [XmlElement("RemainingCapacity")]
        public string RemainingCapacity { get; set; }

        [XmlElement("MaxError")]
        public string MaxError { get; set; }

        [XmlElement("CycleCount")]
        public string CycleCount { get; set; }

        [XmlElement("Temperature")]
        public string Temperature { get; set; }

        [XmlElement("Voltage")]
        public string Voltage { get; set; }

        [XmlElement("Current")]
        public string Current { get; set; }

        [XmlElement("DesignVoltage")]
        public string DesignVoltage { get; set; }

        [XmlElement("StatusWord")]
        public string StatusWord { get; set; }

        [XmlElement("CellVoltage1")]
        public string CellVoltage1 { get; set; }

        [XmlElement("CellVoltage2")]
        public string CellVoltage2 { get; set; }

        [XmlElement("CellVoltage3")]
        public string CellVoltage3 { get; set; }

        [XmlElement("CellVoltage4")]
        public string CellVoltage4 { get; set; }

        [XmlElement("SerialNumber")]
        public string SerialNumber { get; set; }

        [XmlElement("Manufacturer")]
        public string Manufacturer { get; set; }

        [XmlElement("CTLabel")]
        public string CTLabel { get; set; }
    }


    #endregion
}
