/*
 * Describes one referenced assembly by name, DLL file name, full name and processor architecture.
 */
using System;

namespace RENRITIA.Library.Domain.Configuration
{
    public class LinkedAssembly
    {
        public String Name { get; set; }
        public String DLLName { get; set; }
        public String FullName { get; set; }
        public String ProcessorArchitecture { get; set; }
    }
}
