/*
 * Named, versioned definitions for events, tasks and endpoints, plus status names, grouped in one
 * object whose lists all start null.
 */
using System.Collections.Generic;

namespace RENRITIA.Library.Domain
{


    public class Definition
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long Version { get; set; }
    }

    public class ScriptDefinitions
    {
        public List<Definition> EventNames { get; set; }
        public List<Definition> TaskNames { get; set; }
        public List<Definition> EndPoints { get; set; }
        public List<string> Status { get; set; }
    }
}
