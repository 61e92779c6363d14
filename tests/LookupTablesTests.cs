/*
 * Tests the LookupTables singleton: adding, listing, looking up and removing named key/value
 * tables, parsing CSV rows, and what a lookup returns for a key that is not in the table. Every
 * test shares LookupTables.Instance, so each test uses its own table names. Adding a table under a
 * name that already exists replaces its contents, as the Quoted test relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.LookupTables;
using Xunit;

namespace DravaZo.Tests
{
    public class LookupTablesTests
    {
        public LookupTablesTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
        }

        /// <summary>
        /// Table names match without regard to case, so sexes finds Sexes. Both a comma and a
        /// quote-free value must come back unchanged.
        /// </summary>
        [Fact]
        public void TablesAreListedByNameAndLookedUp()
        {
            var tables = LookupTables.LookupTables.Instance;
            tables.AddLookupTable("Sexes", new Dictionary<string, string> { { "M", "Male" }, { "F", "Female" } });
            tables.AddLookupTable("Wards", new Dictionary<string, string> { { "W1", "Ward, One" } });

            var names = tables.GetLookupTables().Select(t => t.Name).ToList();
            Assert.Contains("Sexes", names);
            Assert.Contains("Wards", names);

            Assert.Equal("Female", tables.GetValue("Sexes", "F"));
            Assert.Equal("Female", tables.GetValue("sexes", "F"));
            Assert.Equal("Ward, One", tables.GetValue("Wards", "W1"));

            // Once a table is removed it is gone from the list, and GetValue on it throws a plain
            // Exception rather than returning a missing-key result.
            tables.RemoveLookupTable("Wards");
            Assert.DoesNotContain("Wards", tables.GetLookupTables().Select(t => t.Name));
            Assert.Throws<Exception>(() => tables.GetValue("Wards", "W1"));
        }

        [Fact]
        public void QuotesAndEmptyTablesComeBackAsSaved()
        {
            var tables = LookupTables.LookupTables.Instance;
            tables.AddLookupTable("Quoted", new Dictionary<string, string> { { "say \"hi\"", "He said \"no\", then left" } });
            Assert.Equal("He said \"no\", then left", tables.GetValue("Quoted", "say \"hi\""));

            // Adding Quoted again with an empty dictionary replaces the earlier entry rather than
            // merging with it, so the table ends up empty.
            tables.AddLookupTable("Quoted", new Dictionary<string, string>());
            Assert.Empty(tables.GetLookupTable("Quoted").Table);
        }

        /// <summary>
        /// Double quotes group a field so its comma is kept, and a doubled quote inside quotes
        /// gives one quote: "x""y" becomes x"y.
        /// </summary>
        [Fact]
        public void CsvRowsSplitOnCommasOutsideQuotes()
        {
            Assert.Equal(new[] { "a", "b,c", "d" }, LookupTables.LookupTables.ParseCsvRow("a,\"b,c\",d"));
            Assert.Equal(new[] { "x\"y", "z" }, LookupTables.LookupTables.ParseCsvRow("\"x\"\"y\",z"));
        }

        /// <summary>
        /// The handler is a property of the table object returned by GetLookupTable. Changing it
        /// changes what GetValue returns for a missing key in Codes: the key itself, an empty
        /// string, null, or an exception whose message quotes the key.
        /// </summary>
        [Fact]
        public void MissingKeysFollowTheTablesHandler()
        {
            var tables = LookupTables.LookupTables.Instance;
            tables.AddLookupTable("Codes", new Dictionary<string, string> { { "A", "Alpha" } });
            var table = tables.GetLookupTable("Codes");

            table.MissingHandlerType = MissingHandlerTypes.ReturnOriginalValue;
            Assert.Equal("Z", tables.GetValue("Codes", "Z"));
            table.MissingHandlerType = MissingHandlerTypes.ReturnEmptyString;
            Assert.Equal("", tables.GetValue("Codes", "Z"));
            table.MissingHandlerType = MissingHandlerTypes.ReturnNull;
            Assert.Null(tables.GetValue("Codes", "Z"));
            table.MissingHandlerType = MissingHandlerTypes.ThrowError;
            Assert.Contains("'Z'", Assert.Throws<Exception>(() => tables.GetValue("Codes", "Z")).Message);
        }
    }
}
