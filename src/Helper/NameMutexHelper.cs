namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    using log4net;
    using System;
    using System.Threading;
    
    /// <summary>A base class for system-wide Named Mutex helper uses.</summary>
    /// <remarks>System-wide helpers rule over instance based help.</remarks>
    public abstract class NameMutexHelper : IDisposable
    {
        #region Fields

        private static readonly ILog Log = LogManager.GetLogger(typeof(NameMutexHelper));

        /// <summary>Protected mutex instance.</summary>
        private Mutex mGlobalInstanceMutex;

        #endregion

        #region Properties

        public readonly string Name = string.Empty;

        /// <summary>Gets the name of the caller.</summary>
        ///
        /// <value>The name of the caller.</value>
        public abstract string CallerName { get;  }


        #endregion
        #region Methods

        /// <summary>Constructor.</summary>
        ///
        /// <param name="name">The name to use for the named mutex.</param>
        public NameMutexHelper(string name)
        {
            this.Name = name;
        }

        /// <summary>Gets or creates an instance mutex; existing instance has no guaranteed name match.</summary>
        ///
        /// <returns>True if an existing mutex was found.</returns>
        public virtual bool GetInstanceMutexOpenExisting()
        {
            bool mutexExisted = true;
            try
            {
                if(!Mutex.TryOpenExisting(this.Name, out this.mGlobalInstanceMutex))
                {
                    Log.Info("Creating new Global Mutex for '" + this.CallerName + "'");
                    this.mGlobalInstanceMutex = new Mutex(false, this.Name);
                    mutexExisted = false;
                }
                // This is also logged after a new mutex has just been created.
                Log.Info("Global mutex already exist for '" + this.CallerName + "'");
            }
            catch ( Exception )
            {
                this.mGlobalInstanceMutex = new Mutex(false, this.Name);
                mutexExisted = false;
                Log.Info("Global new mutex created");

            }

            return mutexExisted;
        }
        
        /// <summary>Releases the instance mutex.</summary>
        public virtual void ReleaseInstanceMutex()
        {
            try
            {
                if(this.mGlobalInstanceMutex != null)
                {
                    this.mGlobalInstanceMutex.Dispose();
                    this.mGlobalInstanceMutex = null;
                }
            }
            catch(Exception e)
            {
                Log.Info("Global mutex for '" + this.CallerName + "' release failed " + e.Message);
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            ReleaseInstanceMutex();
        }
        #endregion Methods
    }
}
