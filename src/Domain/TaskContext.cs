/*
 * Reports a task as alive while its wait handle is unsignalled, polling it for one tick, and also
 * when no handle is set.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public class TaskContext : BaseContext
    {

        internal System.Threading.EventWaitHandle TaskAlive { get; set; }

        public bool IsTaskAlive()
        {
            if(TaskAlive == null){return true;}
            return !TaskAlive.WaitOne(new TimeSpan(1));
        }
    }
}
