using System;
using System.Collections.Generic;
using System.Linq;
using RENRITIA.Library.DataAccess.Adapter;

namespace RENRITIA.Library.Domain
{
    public class StateHelper
    {
        /// <summary>
        /// All state is stored and read through DispatchMessageStateAdapter.
        /// </summary>
        internal void Set(string item, string value)
        {
            DispatchMessageStateAdapter.Set(item, value);
        }
        
        /// <summary>
        /// The value is stored as its ToString text. A null reference-type state throws.
        /// </summary>
        public void Set<T>(string name, T state)
        {
            Set(name, state.ToString());
        }

        /// <summary>
        /// Only the first stored value is returned. If none exists, the result is string.Empty.
        /// </summary>
        public string Get(string item)
        {
            var val = DispatchMessageStateAdapter.Get(item);
            if (val.Length == 0)
                return string.Empty;
            return val[0];
        }

        public void Delete(string item)
        {
            DispatchMessageStateAdapter.Delete(item);
        }

        /// <summary>
        /// Missing or empty values give default(T). Text that cannot convert to T makes
        /// Convert.ChangeType throw. For example, Set("n", 5) stores "5", and Get&lt;int&gt;("n")
        /// returns 5.
        /// </summary>
        public T Get<T>(string item)
        {
            var val = Get(item);
            if (string.IsNullOrEmpty(val))
                return default(T);

            return (T)Convert.ChangeType(val, typeof(T));
        }

        /// <summary>
        /// Add a state, if state already exists - cancel and return False
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool StateAdd(string item, string state)
        {
            // The result tells whether this call added the state, so it can act as a simple claim.
            return DispatchMessageStateAdapter.AddState(item, state);
        }

        /// <summary>
        /// Delete a state, if no state then don't worry about it
        /// You should not create parallel workers within a queue by adding non-time-out
        /// inprocess states 
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public void StateDelete(string item, string state)
        {
            DispatchMessageStateAdapter.Delete(item, state);
        }

        /// <summary>
        /// Return Status field from QueueState states
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public string[] StateGet(string item)
        {
            return DispatchMessageStateAdapter.Get(item);
        }

        /// <summary>
        /// Find a list of states within QueueState where the key matchs search word exactly
        /// This is used to find QueueManager-impersonated shared states queue row-states using the searchKey = 'SHARED' 
        ///  also will wildcard time-stamped otherwise fixed names using a searchKey = 'TIMESTAMP'
        /// </summary>
        /// <param name="searchKey"></param>
        /// <param name="searchValue"></param>
        /// <returns></returns>
        public List<StateEntry> StateFind(string searchKey, string searchValue)
        {
            return DispatchMessageStateAdapter.Find(searchKey, searchValue);
        }

        /// <summary>
        /// True if state exists else false
        /// </summary>
        /// <param name="item"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool Exists(string item, string state)
        {
            return DispatchMessageStateAdapter.StateExists(item, state);
        }
    }
}
