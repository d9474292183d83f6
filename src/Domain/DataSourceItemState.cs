/*
 * Plain holder for one named item's processed, error and pending counts, plus its status text,
 * last processed time and error message.
 */
using System;

namespace RENRITIA.Library.Domain
{
    public class DataSourceItemState
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public long Processed { get; set; }

        public long Error { get; set; }

        public long Pending { get; set; }

        public string Status { get; set; }

        public DateTime LastProcessed { get; set; }

        public string ErrorMessage { get; set; }
    }
}
