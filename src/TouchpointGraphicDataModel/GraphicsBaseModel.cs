/*
 * DataContract base for GPU records, holding the manufacturer id, timestamp, card serial and
 * names. The KnownType list names the four derived models, so the serializer accepts them where
 * this base type is declared.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.TouchpointGraphicDataModel
{

    using System.Runtime.Serialization;

    [DataContract]
    [KnownType(typeof(GraphicsCardModel))]
    [KnownType(typeof(GraphicsSettingsModel))]
    [KnownType(typeof(GraphicsMonitorModel))]
    [KnownType(typeof(GraphicsTemperaturesModel))]
    public class GraphicsBaseModel
    {

        [DataMember] protected const String DEFAULT_STRING_VALUE = "";

        [DataMember] protected const int DEFAULT_INTEGER_VALUE = 0;

        [DataMember] protected const double DEFAULT_DOUBLE_VALUE = 0.0d;

        [DataMember] protected const long DEFAULT_LONG_VALUE = 0L;

        [DataMember] protected const bool DEFAUL_BOOLEAN_VALUE = false;

        /// <summary>
        /// This is never assigned, so it holds default(DateTime), which is DateTime.MinValue.
        /// </summary>
        [DataMember] protected static DateTime DEFAULT_DATE_TIME_VALUE;


        [DataMember]
        public String ManufacturerId { get; set; }

        /// <summary>
        /// DataContractSerializer does not run property initializers when it creates objects, so a
        /// deserialized record keeps only the values found in the data.
        /// </summary>
        [DataMember]
        public DateTime DateTime { get; set; } = DateTime.Now;

        [DataMember]
        public string GraphicsCardSN { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public string GraphicsName { get; set; } = DEFAULT_STRING_VALUE;

        [DataMember]
        public string CardName { get; set; } = DEFAULT_STRING_VALUE;

    }
}
