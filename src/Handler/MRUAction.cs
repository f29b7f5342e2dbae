using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Handler
{
    /// <summary>
    /// Tries a fixed set of options in most-recently-successful order and keeps that order in a
    /// store, so the option that last worked is tried first next time.
    /// </summary>
    public class MRUAction<T>
    {
        /// <summary>
        /// Delegate to call on event
        /// </summary>
        /// <param name="actionParam">action param on which action delegate is to be invoked</param>
        /// <returns>if action can be performed on actionparam then return true otherwise false</returns>
        public delegate bool MRUActionDelegate(T actionParam);
        private LinkedList<T> _actionParamsRank;
        private readonly static ILog LOG = LogManager.GetLogger(typeof(MRUAction<T>));
        private IMRUStore<T> _mruStore;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="actionParams">List of actionParams</param>
        public MRUAction(List<T> actionParams, IEqualityComparer<T> equalityComparer, IMRUStore<T> mruStore)
        {
            //LoadParamsRank
            {
                _mruStore = mruStore;
                LoadMRUFile();

                // Stored items that are no longer offered are dropped, and new options go after
                // the known ones in the caller's order. e.g. stored [B, X] with options [A, B]
                // gives [B, A].
                var validItems = _actionParamsRank.Where(item => actionParams.Contains(item, equalityComparer)).ToList();
                var newItems = actionParams.Where(item => !validItems.Contains(item, equalityComparer));
                validItems.AddRange(newItems);
                _actionParamsRank = new LinkedList<T>(validItems);
            }
        }

        private void LoadMRUFile()
        {
            try
            {
                if (_mruStore != null)
                {
                    _actionParamsRank = _mruStore.Load();
                }
            }
            catch
            {
                //Ignore
            }

            // A null store, failed load or missing file all start from an empty ranking.
            if (_actionParamsRank == null)
            {
                _actionParamsRank = new LinkedList<T>();
            }
        }

        /// <summary>
        /// Save MRU file
        /// </summary>
        private void SaveMRUFile()
        {
            if (_mruStore == null)
                return;

            try
            {
                _mruStore.Save(_actionParamsRank);
            }
            catch (Exception error)
            {
                LOG.Info(error);
            }
        }

        /// <summary>
        /// Method to try and perform action on action param
        /// </summary>
        /// <param name="action">Action delegate</param>
        /// <returns>List of action params where action was invoked false</returns>
        public IEnumerable<T> TryNextAction(MRUActionDelegate action)
        {
            // The sequence is lazy; nothing is tried until it is enumerated. Each option that
            // fails is yielded to the caller, and enumeration stops at the first success.
            foreach (var actionParam in _actionParamsRank)
            {
                bool result = false;
                try
                {
                    result = action(actionParam);
                }
                catch (Exception ex)
                {
                    LOG.Info(ex);
                }

                if (result)
                {
                    // Changing the list while iterating is allowed only because the loop breaks
                    // right after; remove the break and the enumerator throws.
                    _actionParamsRank.Remove(actionParam);
                    _actionParamsRank.AddFirst(actionParam);

                    // The new order is persisted only after a success, so failures never reorder
                    // the ranking.
                    SaveMRUFile();
                    break;
                }

                yield return actionParam;
            }
        }
    }
}
