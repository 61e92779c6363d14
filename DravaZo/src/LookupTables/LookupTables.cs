/*
 * Keeps two-column CSV lookup tables as files in one folder under
 * EnvironmentFunctions.Instance.ProgramDataPath and serves key-to-value lookups from them through
 * a single shared instance. GetLookupTable reads a table's file the first time it is asked for and
 * caches the result in a case-insensitive dictionary. AddLookupTable rewrites the file and reloads
 * it, and RemoveLookupTable deletes the file and drops the cached entry. GetValue goes through
 * GetLookupTable and applies the table's MissingHandlerType when a key is absent. Access to the
 * cache is serialized by locking the dictionary itself, and ParseCsvRow is a static parser that
 * uses none of this state.
 */
using DravaZo.Functions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DravaZo.LookupTables
{
    public sealed class LookupTables
    {
        /// <summary>
        /// Volatile so the unlocked null check in Instance reads the published reference rather
        /// than a stale cached one.
        /// </summary>
        static volatile LookupTables instance;
        static object syncRoot = new Object();

        /// <summary>
        /// Folder holding every table file, one "&lt;name&gt;.csv" per table; it is a LookupTables
        /// subfolder of ProgramDataPath, fixed when the instance is built.
        /// </summary>
        string settingPath = System.IO.Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, string.Format("Landario{0}LookupTables", System.IO.Path.DirectorySeparatorChar));

        /// <summary>
        /// Private so the only instance is the one Instance creates, which is also the one that
        /// sets up the cache.
        /// </summary>
        private LookupTables()
        {

        }

        public static LookupTables Instance
        {
            get
            {
                if (instance == null)
                {
                    // Double-checked creation; the dictionary is built once, with the instance.
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new LookupTables { LookupTablesDictionary = new Dictionary<string, LookupTable>(StringComparer.InvariantCultureIgnoreCase) };
                            instance.EnsureDirectoryExists();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Creates the table folder when absent, so the first write or listing after startup has a
        /// folder to use.
        /// </summary>
        private void EnsureDirectoryExists()
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
        }

        /// <summary>
        /// used to show lookups
        /// </summary>

        public List<LookupTable> GetLookupTables()
        {
            // A missing folder is created and null is returned instead of an empty list, so
            // callers must check for null.
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
                return null;
            }
            // Each listed table holds only its name: its Table is empty and it is a new object,
            // not the cached one that GetLookupTable returns.
            var lookupTables = new List<LookupTable>();
            foreach (var filename in Directory.GetFiles(settingPath, "*.csv"))
            {
                // Takes the name between the last directory separator and the ".csv" extension, e.g.
                // "C:\x\Codes.csv" gives "Codes".
                var start = filename.LastIndexOf(Path.DirectorySeparatorChar) + 1;
                lookupTables.Add(new LookupTable(filename.Substring(start, filename.Length - start - 4)));
            }
            return lookupTables;
        }

        /// <summary>
        /// Reads the whole file into a new LookupTable and stores it under the given name,
        /// replacing any cached table. It throws when the file is missing, so the cache never
        /// receives a half-loaded entry.
        /// </summary>
        private void LoadLookupTable(string lookupTableName)
        {
            var filePath = GetLookupTableFilePath(lookupTableName);
            if (!File.Exists(filePath))
            {
                throw new Exception("Lookup Table '" + lookupTableName + "' does not exist.  Add with the UI or add it as a two column CSV here. " + filePath);
            }

            // Only keys and values come from the file; CaseSentitive and MissingHandlerType keep
            // their defaults on every load.
            var lookupTable = new LookupTable(lookupTableName);
            foreach (var row in File.ReadAllLines(filePath))
            {
                if (!string.IsNullOrEmpty(row))
                {
                    // Takes a quoted field's inner text, with its doubled quotes made single, or an
                    // unquoted field; only the first two fields are used and a later duplicate key
                    // overwrites an earlier one.
                    var csv = new Regex("((?<=(^|,)[^,\"]*\")(?:[^\"]|\"\")*(?=\"(,|$)+)|(?<=,|^)[^,\"]*(?=,|$))");
                    var items = csv.Matches(row);
                    // A row with a single field yields one match and is skipped. "a,b" gives the
                    // matches "a" and "b", so Table["a"] = "b", and "a," stores an empty value for
                    // "a".
                    if (items.Count > 1)
                    {
                        lookupTable.Table[items[0].ToString().Replace("\"\"", "\"")] = items[1].ToString().Replace("\"\"", "\"");
                    }
                }
            }
            // GetLookupTable calls this while already holding this lock; Monitor locks are
            // re-entrant, so the same thread takes it again without blocking.
            lock (LookupTablesDictionary)
            {
                LookupTablesDictionary[lookupTableName] = lookupTable;
            }
        }

        /// <summary>
        /// Splits one CSV row into cells and honours quoted fields that contain commas. Outside
        /// quotes, commas are swapped for a marker character, the pieces are rejoined, and the text
        /// is split on the marker. Example: a,"b,c",d splits on quotes into [a,] [b,c] [,d]. The
        /// even pieces become a&lt;marker&gt; and &lt;marker&gt;d, the rejoined text is
        /// a&lt;marker&gt;"b,c"&lt;marker&gt;d, and the cells are a, "b,c" and d, with the middle
        /// one then unquoted to b,c.
        /// </summary>
        public static string[] ParseCsvRow(string csvrow)
        {
            // The marker character is reserved as the cell separator, so input that already holds
            // it would be split in the wrong places.
            if (csvrow.Contains("ᖳ"))
            {
                throw new Exception("Error: csv row may not contain the ᖳ character");
            }
            string result = "";
            var rowItems = csvrow.Split('"');
            if (rowItems.Length > 1)
            {
                //basically hijacking the natural csv "" (an empty entry) and making it explicit so that it easy to split on
                for (var i = 0; i < rowItems.Length; i++)
                {
                    // Even-indexed pieces lie outside quotes; every comma there is a field
                    // separator and becomes the marker.
                    if (Math.Round(Math.Round(i / 2m) * 2) == i)
                    {
                        rowItems[i] = rowItems[i].Replace(",", "ᖳ");
                    }
                    // Pieces are trimmed and rejoined with the quote they were split on, so spaces
                    // next to a quote are dropped even inside a quoted field: " a " yields the
                    // cell a.
                    result += (i > 0 ? "\"" : "") + rowItems[i].Trim();
                }
            }
            else
            {
                // With no quotes at all, every comma separates cells: a,,b gives a, an empty cell
                // and b.
                result = csvrow.Replace(",", "ᖳ");
            }
            var rowCells = result.Split("ᖳ"[0]);
            for (int i = 0; i < rowCells.Length; i++)
            {
                var value = rowCells[i].Trim();
                if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal))
                {
                    // Strips surrounding quotes and makes doubled quotes single; a bare "" becomes
                    // an empty field.
                    rowCells[i] = value.Length > 2 ? value.Substring(1, value.Length - 2).Replace("\"\"", "\"") : "";
                }
            }
            return rowCells;
        }

        /// <summary>
        /// The file name is the table name passed through Helpers.ReplaceInvalidFileNameChars with
        /// an empty replacement, plus ".csv", inside the table folder.
        /// </summary>
        private string GetLookupTableFilePath(string lookupTableName)
        {
            return Path.Combine(settingPath, Helpers.ReplaceInvalidFileNameChars(lookupTableName, "") + ".csv");
        }

        private void SaveLookupTable()
        {
        }

        /// <summary>
        /// Cache of loaded tables, keyed without regard to case, so "Codes" and "codes" share one
        /// entry; it is also the lock object for every access to the cache.
        /// </summary>
        private Dictionary<string, LookupTable> LookupTablesDictionary { get; set; }

        /// <summary>
        /// Returns the cached table or loads it from its file. The check and the load happen under
        /// one lock, so two threads asking for the same unloaded table load it only once. A missing
        /// file surfaces as the exception LoadLookupTable throws.
        /// </summary>
        public LookupTable GetLookupTable(string name)
        {
            lock (LookupTablesDictionary)
            {
                if (LookupTablesDictionary.ContainsKey(name))
                {
                    return LookupTablesDictionary[name];
                }
                else
                {
                    LoadLookupTable(name);
                    if (!LookupTablesDictionary.ContainsKey(name))
                    {
                        throw new KeyNotFoundException("Cannot find the Lookup Table '" + name + "'");
                    }
                    else
                    {
                        return LookupTablesDictionary[name];
                    }
                }
            }
        }

        /// <summary>
        /// Writes every entry as one "key,value" row, quoted as needed, replacing any earlier file
        /// of that name, then reloads the table so the cache matches the file. Entries are copied
        /// to an array first, so the loop reads a snapshot of the dictionary.
        /// </summary>
        public void AddLookupTable(string name, Dictionary<string, string> table)
        {
            if (!Directory.Exists(settingPath))
            {
                Directory.CreateDirectory(settingPath);
            }
            var filename = GetLookupTableFilePath(name);
            var lineNumber = 0;
            // The first row overwrites the file and later rows append; an empty dictionary empties
            // it below.
            foreach (KeyValuePair<string, string> entry in table.ToArray())
            {
                //this if statment is just because we want to empty the file if it has some from before
                var key = prepCsvField(entry.Key);
                var value = prepCsvField(entry.Value);
                var row = key + "," + value + Environment.NewLine;
                if (lineNumber == 0)
                {
                    File.WriteAllText(filename, row);
                }
                else
                {
                    File.AppendAllText(filename, row);
                }
                lineNumber++;
            }
            if (lineNumber == 0)
            {
                File.WriteAllText(filename, "");
            }
            LoadLookupTable(name);

        }

        /// <summary>
        /// Builds one CSV field: null becomes an empty field, quotes are doubled, and the field is
        /// wrapped in quotes when it had a quote or a comma. Example: a,b becomes "a,b" and say
        /// "hi" becomes "say ""hi""", so the row reads "a,b","say ""hi""".
        /// </summary>
        string prepCsvField(string value)
        {
            bool hasReplacedQuotes = false;
            if (value == null)
                return "";
            if (value.Contains("\""))
            {
                value = value.Replace("\"", "\"\"");
                hasReplacedQuotes = true;
            }
            if (hasReplacedQuotes || value.Contains(","))
            {
                return "\"" + value + "\"";
            }
            return value;
        }

        /// <summary>
        /// File.Delete does not throw when the file is already absent, so removing an unknown name
        /// only clears a cache entry if one exists.
        /// </summary>
        public void RemoveLookupTable(string name)
        {
            File.Delete(GetLookupTableFilePath(name));
            lock (LookupTablesDictionary)
            {
                LookupTablesDictionary.Remove(Helpers.ReplaceInvalidFileNameChars(name, ""));
            }
        }

        /// <summary>
        /// Loads the table if needed, which throws for a missing file, then reads it under a lock
        /// on Table. Keys must match exactly, because Table uses the default ordinal string
        /// comparer: with {"A":"Alpha"}, "a" is a miss and goes to the MissingHandlerType branch.
        /// </summary>
        public string GetValue(string lookupTableName, string value)
        {
            var lookupTable = GetLookupTable(lookupTableName);
            lock (lookupTable.Table)
            {
                if (lookupTable.Table.ContainsKey(value))
                {
                    return lookupTable.Table[value];
                }
            }

            switch (lookupTable.MissingHandlerType)
            {
                case MissingHandlerTypes.ReturnOriginalValue:
                    return value;
                case MissingHandlerTypes.ReturnEmptyString:
                    return "";
                case MissingHandlerTypes.ReturnNull:
                    return null;
                case MissingHandlerTypes.ThrowError:
                    throw new Exception("The lookup table '" + lookupTableName + " does not contain a value for the incoming value of '" + value + "'");
            }
            // Reached only for a MissingHandlerType value outside the four handled ones.
            throw new NotImplementedException("switch (lookupTable.MissingHandlerType)");
        }


    }



    /// <summary>
    /// One lookup table: its name, its key-to-value pairs and how GetValue treats a key it lacks.
    /// </summary>
    public class LookupTable
    {
        public Dictionary<string, string> Table { get; set; } = new Dictionary<string, string>();
        public LookupTable(string name)
        {
            Name = name;
        }

        public bool CaseSentitive { get; set; }
        public MissingHandlerTypes MissingHandlerType { get; set; }
        public string Name { get; set; }
    }

}
