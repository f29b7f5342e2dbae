/*
 * Holds the URLs and versions of the privacy, telemetry and warranty documents, serialized as a
 * data contract with lowercase member names. The constructor reads each value from the
 * configuration file and falls back to a built-in URL or "Unknown" when ReadString returns null.
 * FromJson and ToJson pass the object through JsonHelper.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
	[DataContract]
	public class PrivacyDocuments
	{
		[DataMember(Name = "privacyurl")]
		public string PrivacyDocURL;

		[DataMember(Name = "telemetryurl")]
		public string TelemetryDocURL;

		[DataMember(Name = "warrantyurl")]
		public string WarrantyDocURL;

		[DataMember(Name = "privacyver")]
		public string PrivacyDocVersion;

		[DataMember(Name = "telemetryver")]
		public string TelemetryDocVersion;

		[DataMember(Name = "warrantyver")]
		public string WarrantyDocVersion;

		private static TaConfigurationFile ConfigurationFile = TaConfigurationFile.Instance;

		/// <summary>
		/// Only a null result triggers a fallback, so any value present in the configuration takes
		/// precedence over the built-in default.
		/// </summary>
		public PrivacyDocuments()
		{
			PrivacyDocURL = TaConfigurationFile.Instance.ReadString("privacyDocs.privacy.url") ?? "https://www.vendor.example/privacy";
			PrivacyDocVersion = TaConfigurationFile.Instance.ReadString("privacyDocs.privacy.version") ?? "Unknown";
			TelemetryDocURL = TaConfigurationFile.Instance.ReadString("privacyDocs.telemetry.url") ?? "http://www.telemetry-docs.example";
			TelemetryDocVersion = TaConfigurationFile.Instance.ReadString("privacyDocs.telemetry.version") ?? "Unknown";
			WarrantyDocURL = TaConfigurationFile.Instance.ReadString("privacyDocs.warranty.url") ?? "http://www.vendor.example/go/orderdocuments";
			WarrantyDocVersion = TaConfigurationFile.Instance.ReadString("privacyDocs.warranty.version") ?? "Unknown";
		}

		public static PrivacyDocuments FromJson(string input)
		{
			return JsonHelper.GetObject<PrivacyDocuments>(input);
		}

		public string ToJson()
		{
			return JsonHelper.GetJson(this);
		}
	}
}
