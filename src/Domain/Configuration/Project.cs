/*
 * Lists the assemblies a project links to and its source file entries, with both lists starting
 * empty.
 */
using System.Collections.Generic;

namespace RENRITIA.Library.Domain.Configuration
{

    public class Project
    {
        public Project()
        {
            this.DLLs = new List<LinkedAssembly>();
            this.SourceFiles = new List<string>();
        }
        public List<LinkedAssembly> DLLs { get; set; }
        public List<string> SourceFiles { get; set; }

    }
}
