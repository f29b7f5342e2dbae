/*
 * Finds types implementing T in the signed DLLs of a plugin folder and creates one instance of
 * each. Loading is governed by the deployer's consent and by whitelist and blacklist keys that a
 * subclass supplies. LoadClasses checks DeployerConsent first. LoadFromFolder then walks the
 * folder and verifies each file's signature. ListInstancesFromFile loads the assembly, filters its
 * exported types and instantiates them with their parameterless constructors. Types implementing a
 * form of IServiceMonitorModule<> are left out, a full type name already loaded from an earlier
 * file is not added twice, and failures are logged to log4net and the Windows event log rather
 * than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons;
using IXVEVO.Code.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects.Attributes;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
	public abstract class DynamicTypeLoader<T> where T : IHasDataclass
	{
		/// <summary>
		/// Read once when the loader is constructed. As a public field it can be changed before
		/// LoadClasses, and every per-type consent check receives it.
		/// </summary>
		public OwnerShipUtils.ConsentEnum DeployerConsent = TaInstallerUtils.HasDeployerConsent;

		/// <summary>
		/// Whitelist and Blacklist hold DataClassKey values, not type names. A null or empty
		/// whitelist admits every key.
		/// </summary>
		protected abstract List<string> Whitelist { get; }

		protected abstract List<string> Blacklist { get; }

		/// <summary>
		/// Only the top-level *.dll files of this folder are scanned; subfolders are not searched.
		/// </summary>
		protected abstract string SearchDirectory { get; }

		public List<T> LoadClasses()
		{
			List<T> classInstances = null;
			// Only EnableAllProvider and BetaVersion load anything. Any other consent value yields
			// an empty list without touching the disk.
			switch (DeployerConsent)
			{
			case OwnerShipUtils.ConsentEnum.EnableAllProvider:
			case OwnerShipUtils.ConsentEnum.BetaVersion:
				classInstances = InternalLoadClasses();
				break;
			default:
				classInstances = new List<T>();
				break;
			}
			return classInstances;
		}

		/// <summary>
		/// Subclasses can override this to change where instances come from. The default scans the
		/// folder with the current lists.
		/// </summary>
		protected virtual List<T> InternalLoadClasses()
		{
			return LoadFromFolder(Whitelist, Blacklist);
		}

		private List<T> LoadFromFolder(List<string> whiteListClasses, List<string> blackListClasses)
		{
			List<T> instances = new List<T>();
			LOG.InfoFormat("Loading subclasses of " + typeof(T).Name + " from folder...");
			// FileInfo resolves a relative path to the full path used by GetFiles and by the error
			// message.
			FileInfo fileInfo = new FileInfo(SearchDirectory);
			try
			{
				List<string> dllFiles = new List<string>(Directory.GetFiles(fileInfo.FullName, "*.dll"));
				// Files are processed in the order GetFiles returns them, and that order decides
				// which copy of a duplicated type is kept.
				dllFiles.FindAll((string file) => 0 == (File.GetAttributes(file) & FileAttributes.Directory)).ForEach(delegate(string file)
				{
					LOG.InfoFormat("Checking signature of file {0}", new FileInfo(file).Name);
					// A DLL that fails verification is skipped entirely, so none of its types are
					// loaded.
					if (VerifyFileSignature(file))
					{
						LOG.InfoFormat("Loading providers from file {0}", new FileInfo(file).Name);
						List<T> fileInstances = ListInstancesFromFile(file, whiteListClasses, blackListClasses);
						fileInstances.ForEach(delegate(T instance)
						{
							// Duplicates are detected by full type name, so a type already taken
							// from an earlier DLL is ignored even if this copy comes from a
							// different assembly.
							if (!instances.Exists((T existingInstance) => existingInstance.GetType().FullName == instance.GetType().FullName))
							{
								LOG.InfoFormat("Loaded type {0}.", instance.GetType().FullName);
								instances.Add(instance);
							}
							else
							{
								LOG.DebugFormat("Type {0} already loaded.", instance.GetType().FullName);
							}
						});
					}
					else
					{
						LOG.WarnFormat("Unable to verify signature for file {0}, not trying to load providers from it", new FileInfo(file).Name);
					}
				});
			}
			catch (DirectoryNotFoundException)
			{
				string text = $"Plugin directory [{fileInfo.FullName}] was not found!";
				LOG.Error(text);
				_logManager.LogWindowsEventError(text, WindowsEventCodes.PluginDirectoryNotFound);
			}
			LOG.InfoFormat("{0} providers loaded.", instances.Count);
			return instances;
		}

		private List<T> LoadFromVisualStudioDebug(List<string> whiteListClasses, List<string> blackListClasses)
		{
			throw new Exception("This method is only available on DEBUG");
		}

		/// <summary>
		/// Virtual so a derived loader can replace the check. The default passes the file and the
		/// embedded key to SecurityUtils.
		/// </summary>
		protected virtual bool VerifyFileSignature(string file)
		{
			return SecurityUtils.VerifyFileSignature(new FileInfo(file), "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ==");
		}

		private List<T> ListInstancesFromFile(string fileName)
		{
			List<T> instances = new List<T>();
			try
			{
				List<Type> exportedTypes = new List<Type>(Assembly.LoadFrom(fileName).GetExportedTypes());
				foreach (Type type in exportedTypes)
				{
					if (typeof(Provider).IsAssignableFrom(type) && (type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract && !IsTypeOfInterest(type) && !OwnerShipUtils.GetProviderHasConsent(DeployerConsent, type.Name))
					{
						instances.Add((T)Activator.CreateInstance(type));
					}
				}
			}
			catch (Exception ex)
			{
				string text = $"Failed loading providers from file {fileName}: {ex}";
				LOG.ErrorFormat(text);
				_logManager.LogWindowsEventError(text, WindowsEventCodes.UnableToLoadProvidersFromFile);
			}
			return instances;
		}

		/// <summary>
		/// Assembly.LoadFrom loads the file into the process before any type is examined, whether
		/// or not any type ends up instantiated.
		/// </summary>
		private List<T> ListInstancesFromFile(string fileName, List<string> whiteListProviders, List<string> blackListProviders)
		{
			List<T> instances = new List<T>();
			try
			{
				List<Type> exportedTypes = new List<Type>(Assembly.LoadFrom(fileName).GetExportedTypes());
				foreach (Type type in exportedTypes)
				{
					// A candidate must implement T, be non-abstract and not be an
					// IServiceMonitorModule implementor.
					if (typeof(T).IsAssignableFrom(type) && (type.Attributes & TypeAttributes.Abstract) != TypeAttributes.Abstract && !IsTypeOfInterest(type))
					{
						try
						{
							// The key comes from the first exported type whose lower-cased name
							// contains "dataclass", so every candidate in one DLL shares it. If no
							// such type exists, the call throws and the empty catch skips the
							// candidate.
							DataClassKey dataClassKey = exportedTypes.FirstOrDefault((Type item) => item.Name.ToLower().Contains("dataclass")).GetCustomAttribute<DataClassKey>();
							if (dataClassKey != null)
							{
								string key = dataClassKey.value;
								// Example: with whitelist [A] and key B nothing is added. With key
								// A the type is added only if consent allows it.
								if (whiteListProviders != null && whiteListProviders.Count > 0)
								{
									if (whiteListProviders.Contains(key) && OwnerShipUtils.GetProviderHasConsent(DeployerConsent, type.Name))
									{
										instances.Add((T)Activator.CreateInstance(type));
									}
								}
								else if (OwnerShipUtils.GetProviderHasConsent(DeployerConsent, type.Name))
								{
									instances.Add((T)Activator.CreateInstance(type));
								}
								// A blacklisted key drops the instance just added for this type.
								if (blackListProviders != null && blackListProviders.Count > 0 && blackListProviders.Contains(key))
								{
									instances.RemoveAll((T instance) => instance.GetType() == type);
								}
							}
						}
						catch
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
				string text = $"Failed loading types from file {fileName}: {ex}";
				LOG.ErrorFormat(text);
				_logManager.LogWindowsEventError(text, WindowsEventCodes.UnableToLoadProvidersFromFile);
			}
			return instances;
		}

		/// <summary>
		/// Returns true for classes implementing any closed form of IServiceMonitorModule&lt;&gt;,
		/// such as IServiceMonitorModule&lt;Foo&gt;, and false for interfaces and structs. The
		/// loader uses it to exclude those classes.
		/// </summary>
		protected bool IsTypeOfInterest(Type type)
		{
			if (!type.IsClass)
			{
				return false;
			}
			Type typeOfInterest = typeof(IServiceMonitorModule<>);
			return typeOfInterest.IsAssignableFrom(type) || type.GetInterfaces().Any((Type i) => i.IsGenericType && i.GetGenericTypeDefinition() == typeOfInterest);
		}

		/// <summary>
		/// Both loggers are keyed on the open generic type, so every closed loader logs under the
		/// same name.
		/// </summary>
		private static readonly ILog LOG = LogManager.GetLogger(typeof(DynamicTypeLoader<>));

		private static readonly IEventLog _logManager = EventLogManager.GetEventLogWrapper(typeof(DynamicTypeLoader<>));
	}
}
