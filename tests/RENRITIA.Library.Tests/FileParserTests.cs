/*
 * Writes a fixed-width format to the file named by the PackFileFormatFilepath setting, then parses
 * the same text once with that setting and once with an explicit full path to it. The expectations
 * show that blank lines yield no record, field names are looked up upper-cased and without their
 * padding, values are trimmed, a field past the end of a line or an unknown name reads as "", and
 * a format path that doesn't exist throws.
 */
using System;
using System.Configuration;
using System.IO;
using RENRITIA.Library.FileParsers;
using Xunit;

namespace RENRITIA.Library.Tests
{
    public class FileParserTests
    {
        [Fact]
        public void ParsesFixedWidthRecordsWithTheConfiguredOrGivenFormat()
        {
            var formatFile = ConfigurationManager.AppSettings["PackFileFormatFilepath"];
            File.WriteAllText(formatFile, "[{Field:'name ',StartPosition:0,Length:5},{Field:'qty',StartPosition:5,Length:3},{Field:'note',StartPosition:8,Length:10}]");
            // Three lines of which the middle is blank, so two records; "APPLE012" is 8
            // characters, so the note field starting at 8 is empty.
            var contents = "APPLE012" + Environment.NewLine + Environment.NewLine + "PEAR 7  x";

            var records = FixedWidthFlatFileParser.Parse(contents);
            var given = FixedWidthFlatFileParser.Parse(contents, Path.GetFullPath(formatFile));

            Assert.Equal(2, records.Count);
            Assert.Equal("APPLE", records[0]["NAME"]);
            Assert.Equal("012", records[0]["QTY"]);
            Assert.Equal("", records[0]["NOTE"]);
            Assert.Equal("PEAR", given[1]["NAME"]);
            Assert.Equal("7", given[1]["QTY"]);
            Assert.Equal("PEAR 7  x", given[1].RawData);
            Assert.Equal("", given[1]["MISSING"]);
            Assert.Throws<ApplicationException>(() => FixedWidthFlatFileParser.Parse(contents, "no-such-format.json"));
        }
    }
}
