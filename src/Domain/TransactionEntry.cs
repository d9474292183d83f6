/*
 * Records one transaction's source, name, context and direction; EntryDate defaults to the UTC
 * time at construction.
 */
using System;
using RENRITIA.Library.DataAccess.Adapter;

namespace RENRITIA.Library.Domain
{
    public class TransactionEntry
    {
        public TransactionEntry()
        {
            // Callers that never set EntryDate, such as FileWriter's send entries, get the
            // creation time.
            EntryDate = DateTime.UtcNow;
        }

        public string Source { get; set; }

        public string Name { get; set; }

        public DateTime EntryDate { get; set; }

        public string Context { get; set; }

        public TransactionDirectionEnum Direction { get; set; }
    }
}
