using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;

namespace RENRITIA.Library.FileParsers
{
    internal class FlatFileField
    {
        public string Field { get; set; }
        public int StartPosition { get; set; }
        public int Length { get; set; }
    }


    /// <summary>
    /// This class transforms a large string by parsing into array of values that correspond to a field specification in the FMD file
    /// </summary>
    public static class FixedWidthFlatFileParser
    {
        /// <summary>
        /// Parses contents using a file format definition defined in the app.config file as appSettings["PackFileFormatFilepath"]
        /// </summary>
        /// <param name="fileContents"></param>
        /// <returns></returns>
        public static List<Record> Parse(string fileContents)
        {
            // If the key is absent the path is null, File.Exists returns false and the call ends
            // in ApplicationException.
            var fileFormatFilepath = ConfigurationManager.AppSettings["PackFileFormatFilepath"];
            return Parse(fileContents, fileFormatFilepath);
        }

        /// <summary>
        /// A more general parser for flat files that relies on a know format supplied as a list of positions and values
        /// </summary>
        /// <param name="fileContents"></param>
        /// <param name="fileFormatFilepath"></param>
        /// <returns></returns>
        public static  List<Record> Parse(string fileContents, string fileFormatFilepath)
        {
            var fileField = GetFlatFileRecordIndexes(fileFormatFilepath);
            var results = new List<Record>();
            // Lines are split only on Environment.NewLine and blank lines are dropped, so the
            // result can hold fewer records than the file has lines.
            foreach(var str in fileContents.Split(new string[]{Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries))
            {
                var record = new Record();
                foreach(var ff in fileField)
                {
                    string v = "";
                    // A line too short for the whole field gives an empty value, not partial text.
                    // Positions are zero-based, so a field at StartPosition 10 with Length 5 needs
                    // a line of at least 15 characters.
                    if (str.Length >= ff.StartPosition + ff.Length)
                    {
                        v=str.Substring(ff.StartPosition, ff.Length).Trim();
                    }
                    else
                    {
                        v = "";
                    }
                    // Field names are trimmed and upper-cased before use as keys. Two spec entries
                    // that differ only in case or surrounding spaces make Dictionary.Add throw
                    // ArgumentException.
                    record.FieldList.Add(ff.Field.Trim().ToUpper(), v);
                }
                record.RawData = str;
                results.Add(record);
            }
            return results;
        }

        internal static List<FlatFileField> GetFlatFileRecordIndexes(string fileFormatFilepath)
        {
            var flatFileFieldCollection = new List<FlatFileField>();

            if (!File.Exists(fileFormatFilepath))
                throw new ApplicationException(string.Format("Cannot find file AdtFileFormatSpecFilepath = {0} as defined in app.config", fileFormatFilepath));

            flatFileFieldCollection = JsonConvert.DeserializeObject<List<FlatFileField>>(File.ReadAllText(fileFormatFilepath));

            return flatFileFieldCollection;
        }
    }

    public class Record
    {
        private string _RawData="";
        public Record()
        {
            this.FieldList = new Dictionary<string, string>();
        }
        /// <summary>
        /// Parsed field values keyed by upper-case field name
        /// </summary>
        public Dictionary<string, string> FieldList { get; set; }
        /// <summary>
        /// Record of the record before parsing
        /// </summary>
        public string RawData
        {
            get { return _RawData; }
            set { _RawData = value; }
        }

        public string this[string field]
        {
            // An unknown field reads as an empty string, the same as a blank field. The lookup is
            // case-sensitive, so pass the upper-case name.
            get { return FieldList.ContainsKey(field) ? FieldList[field] : ""; }
        }
    }
}
