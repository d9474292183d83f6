/*
 * Named group of DataSourceItemState entries; Sources starts as an empty list, so items can be
 * added without a null check.
 */
using System.Collections.Generic;

namespace RENRITIA.Library.Domain
{
    public class DataSourceState
    {
        public DataSourceState()
        {
            Sources = new List<DataSourceItemState>();
        }

        public string Name { get; set; }

        public List<DataSourceItemState> Sources { get; set; }
    }
}
