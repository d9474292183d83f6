/*
 * Describes a named queue connection: the client and server classes it uses and a list of
 * name/value parameters that starts empty.
 */
using System;
using System.Collections.Generic;

namespace RENRITIA.Library.Domain.Configuration
{
    /// <summary>
    /// One name/value pair passed to a queue connection.
    /// </summary>
    public class QueueConnectionParameter
    {
        public string Name { get; set; }
        public string Value { get; set; }

    }
    public class QueueConnection
    {
        public QueueConnection()
        {
            this.Parameters = new List<QueueConnectionParameter>();
        }

        public List<QueueConnectionParameter> Parameters { get; set; }
        public String Name { get; set; }
        public String ClientClass { get; set; }
        public String ServerClass { get; set; }

    }
}
