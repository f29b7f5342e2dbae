/*
 * Reports whether the agent's registry key exists under `HKEY_LOCAL_MACHINE` and reads its
 * `ValidatedCompanyName` value.
 */
using System;
using Microsoft.Win32;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
	public class LighthouseInformation
	{
		private static string REGISTRY_KEY = @"SOFTWARE\MellaDor\IXVEVO Touchpoint Manager\Agent";

		public static bool Installed
		{
			get
			{
				return RegistryUtils.SubKeyExists(Registry.LocalMachine, REGISTRY_KEY);
			}
		}

		public static string AccountName
		{
			get
			{
				string validatedCompanyName = RegistryUtils.ReadValue(Registry.LocalMachine, REGISTRY_KEY, "ValidatedCompanyName");
				// An empty value is returned as null, so callers only need a null check.
				if (!String.IsNullOrEmpty(validatedCompanyName)) { return validatedCompanyName; }
				return null;
			}
		}
	}
}
