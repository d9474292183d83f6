using System.Threading;

namespace RENRITIA.Library
{
    public static class SyncEventFactory2
    {
        /// <summary>
        /// Opens the named event, or creates it when it does not exist yet.
        /// </summary>
        public static EventWaitHandle OpenOrCreate(string name, bool initialState, EventResetMode mode)
        {
            EventWaitHandle handle;
            if (EventWaitHandle.TryOpenExisting(name, out handle))
                return handle;
            return new EventWaitHandle(initialState, mode, name);
        }
    }
}
