/*
 * Tracks which connection services are bound to which external app ids, and caches the dataclass
 * entries that configuration allows each connected app. ConnectApp reads the configured entry list
 * and keeps the lines whose first field equals the app id. It registers the connection only when
 * at least one such line exists. The cached entries for an app stay as long as any connection
 * still maps to that app, and DisconnectApp drops them when the last one goes. One lazily created
 * instance holds both dictionaries, and every public read or change of them takes the same lock.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.AnalyticsCommunication.Base;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.ExternalAppsCommunication.Management
{
    /// <summary>
    /// One parsed configuration line "Name,DataClassID,MaxCollectionSize". For example,
    /// "appA,dc.x,100" gives Name appA, DataClassID dc.x and MaxCollectionSize 100.
    /// </summary>
    public class ExternalAppConfigEntry
    {
        public string Name { get; set; }
        public string DataClassID { get; set; }
        public int MaxCollectionSize { get; set; }

    }
    public class ExternalAppAuthorizationManager
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ExternalAppAuthorizationManager));

        /// <summary>
        /// Lazy with its default mode creates the single manager on the first Instance() call, and
        /// only once even if threads race.
        /// </summary>
        private static Lazy<ExternalAppAuthorizationManager> _instance = new Lazy<ExternalAppAuthorizationManager>(() => { return new ExternalAppAuthorizationManager(); });

        private object _mutex;

        /// <summary>
        /// Maps each connection to its app id. Several connections may share one app id.
        /// </summary>
        private Dictionary<AbstractConnectionService, string> _connectionContextDictionary;
        /// <summary>
        /// App id to dataclass id to entry. An app's entry here is added by ConnectApp and removed
        /// only when no connection maps to that app any more.
        /// </summary>
        private Dictionary<string, Dictionary<string, ExternalAppConfigEntry>> _externalAppConfigContext;

        private ExternalAppAuthorizationManager()
        {
            _connectionContextDictionary = new Dictionary<AbstractConnectionService, string>();
            this._externalAppConfigContext = new Dictionary<string, Dictionary<string, ExternalAppConfigEntry>>();

            _mutex = new object();

        }

        /// <summary>
        /// Get singleton instance of manager
        /// </summary>
        /// <returns></returns>
        public static ExternalAppAuthorizationManager Instance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// Try to add external app to manager
        /// </summary>
        /// <param name="pAppId"></param>
        /// <param name="pPipeService"></param>
        public bool ConnectApp(string pAppId, AbstractConnectionService pPipeService)
        {
            bool isSuccess = false;
            // Configuration is read on every connect and outside the lock, so a slow read does not
            // block other callers.
            Dictionary<string, ExternalAppConfigEntry> appConfigs = LoadExternalAppConfig(pAppId);

            // An app id with no configured dataclass is not registered, and false is returned.
            if (appConfigs.Count > 0)
            {
                lock (_mutex)
                {
                    // Dictionary.Add throws ArgumentException if this connection is already
                    // registered, and the exception leaves ConnectApp.
                    _connectionContextDictionary.Add(pPipeService, pAppId);
                    // When another connection of the same app already cached entries, those are
                    // kept and the freshly read ones are discarded. Configuration changes
                    // therefore show only after every connection of that app has disconnected.
                    if (!this._externalAppConfigContext.ContainsKey(pAppId))
                        this._externalAppConfigContext.Add(pAppId, appConfigs);
                }
                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns null when the app is not connected or its configuration does not list the
        /// dataclass. RegisterDataClassMessage treats that null as "not authorized".
        /// </summary>
        public ExternalAppConfigEntry GetExternalAppConfig(string pAppId, string pDataclassId)
        {
            ExternalAppConfigEntry configEntry = null;

            lock (_mutex)
            {
                if (this._externalAppConfigContext.ContainsKey(pAppId) && this._externalAppConfigContext[pAppId].ContainsKey(pDataclassId))
                {
                    configEntry = this._externalAppConfigContext[pAppId][pDataclassId];
                }
            }

            return configEntry;
        }

        /// <summary>
        /// Returns the cached inner dictionary itself, not a copy, or null when the app is not
        /// connected.
        /// </summary>
        public Dictionary<string, ExternalAppConfigEntry> GetExternalAppConfig(string pAppId)
        {
            Dictionary<string, ExternalAppConfigEntry> appConfig = null;
            lock (_mutex)
            {
                if (this._externalAppConfigContext.ContainsKey(pAppId))
                {
                    appConfig = this._externalAppConfigContext[pAppId];
                }
            }

            return appConfig;
        }
        /// <summary>
        /// Remove external app from manager
        /// </summary>
        /// <param name="pPipeService"></param>
        public void DisconnectApp(AbstractConnectionService pPipeService)
        {
            // Checked under the lock, so two disconnects of one connection remove it only once.
            lock (_mutex)
            {
                if (_connectionContextDictionary.Keys.Contains(pPipeService))
                {
                    string appId = _connectionContextDictionary[pPipeService];
                    _connectionContextDictionary.Remove(pPipeService);
                    // ContainsValue scans all remaining connections, so the app's entries go only
                    // when this was its last connection.
                    if (!_connectionContextDictionary.ContainsValue(appId))
                    {
                        // Clearing before removal also empties the dictionary for any caller still
                        // holding it from GetExternalAppConfig(appId).
                        this._externalAppConfigContext[appId].Clear();
                        this._externalAppConfigContext.Remove(appId);
                    }
                }
            }
        }
        /// <summary>
        /// Check if this pipe service is connected
        /// </summary>
        /// <param name="pPipeService"></param>
        /// <returns></returns>
        public bool IsConnected(AbstractConnectionService pPipeService)
        {
            lock (_mutex)
            {
                return _connectionContextDictionary.Keys.Contains(pPipeService);
            }
        }

        /// <summary>
        /// Check if there is an external app connected with this app id
        /// </summary>
        /// <param name="pAppId"></param>
        /// <returns></returns>
        public bool IsConnected(string pAppId)
        {
            lock (_mutex)
            {
                // A linear scan over all connections' app ids.
                return _connectionContextDictionary.ContainsValue(pAppId);
            }
        }

        /// <summary>
        /// If this pipe service is already connected will return the configure external app id, otherwise will return an empty string
        /// </summary>
        /// <param name="pPipeService"></param>
        /// <returns></returns>
        public string GetAppId(AbstractConnectionService pPipeService)
        {
            // An unknown connection yields an empty string, never null.
            string appId = string.Empty;
            lock (_mutex)
            {
                if (_connectionContextDictionary.ContainsKey(pPipeService))
                {
                    appId = _connectionContextDictionary[pPipeService];
                }
            }
            return appId;
        }

        /// <summary>
        /// Check if this app id exists in configuration file and returns a list with the allowed dataclasses by app id, othewise return empty dictionary
        /// </summary>
        /// <param name="pAppId"></param>
        /// <returns></returns>
        private Dictionary<string, ExternalAppConfigEntry> LoadExternalAppConfig(string pAppId)
        {
            Dictionary<string, ExternalAppConfigEntry> appConfigs = new Dictionary<string, ExternalAppConfigEntry>();
            List<string> configurationEntries = TaConfigurationFile.Instance.ReadList<string>("providers.HPApps.configs");
            foreach (string entry in configurationEntries)
            {
                ExternalAppConfigEntry entryItem = ParseExternalAppEntry(entry);
                // Lines for other apps are skipped. The comparison is ordinal and case-sensitive.
                if (entryItem.Name == pAppId)
                {
                    // The first line for a dataclass id wins, and later duplicates are only
                    // logged.
                    if (!appConfigs.ContainsKey(entryItem.DataClassID))
                        appConfigs.Add(entryItem.DataClassID, entryItem);
                    else
                        LOG.Warn("There is duplicated dataclass entry with Id " + entryItem.DataClassID + " for app " + entry);
                }
            }
            return appConfigs;
        }

        private ExternalAppConfigEntry ParseExternalAppEntry(string pConfigString)
        {
            // A line with fewer than three comma parts throws IndexOutOfRangeException, and a
            // non-numeric third part throws FormatException. Either one propagates out of
            // ConnectApp. Parts after the third are ignored.
            string[] configElements = pConfigString.Split(new char[] { ',' });
            return new ExternalAppConfigEntry
            {
                Name = configElements[0],
                DataClassID = configElements[1],
                MaxCollectionSize = int.Parse(configElements[2])
            };
        }
    }
}
