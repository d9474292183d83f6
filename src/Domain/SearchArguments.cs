/*
 * Search filters by date range, name, status and data, all held as strings.
 */
namespace RENRITIA.Library.Domain
{
    public class SearchArguments
    {
        public string StartDate{get;set;}
        public string EndDate{get;set;}
        public string Name{get;set;}
        public string Status{get;set;}
        public string SearchData{get;set;}
    }
}
