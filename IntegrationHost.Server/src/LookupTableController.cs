/*
 * Converts lookup tables held by LookupTables to and from a transport form made of a name and a
 * list of key/value rows. Get returns one table with its rows, GetAll returns only the names in
 * sorted order, and Put replaces a table with the posted rows. Every action checks the license
 * first and logs, then rethrows, any error.
 */
using DravaZo;
using DravaZo.LookupTables;
using IntegrationHost.Types.LookupTable;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;

namespace IntegrationHost.Server
{
    public class LookupTableController : ApiController
    {

        [Route("LookupTableSetting/{name}")]
        [HttpGet]
        public LookupTableSetting Get(string name)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                // A missing table, or one whose Table is null, gives a null result rather than an
                // exception.
                LookupTableSetting setting = null;
                var table = LookupTables.Instance.GetLookupTable(name);
                if (table != null && table.Table != null)
                {
                    // Each dictionary entry becomes a Row of Key and Value, in the dictionary's
                    // own enumeration order.
                    setting = new LookupTableSetting(name, table.Table.Select(x => new Row(x.Key, x.Value)).ToList());
                }
                return setting;
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }

        }

        [Route("LookupTableSetting")]
        [HttpGet]
        public List<LookupTableSetting> GetAll()
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                var settings = new List<LookupTableSetting>();
                var tables = LookupTables.Instance.GetLookupTables();
                if (tables != null && tables.Count > 0)
                {
                    // The sort runs in place on the list that GetLookupTables returned, ordering
                    // by Name with culture-sensitive CompareTo.
                    tables.Sort((w1, w2) => w1.Name.CompareTo(w2.Name));
                    foreach (var table in tables)
                    {
                        // Only the name is passed, so entries in this list carry no rows; a
                        // table's contents come only from Get.
                        settings.Add(new LookupTableSetting(table.Name));
                    }
                }
                return settings;
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpDelete]
        [Route("LookupTableSetting/{name}")]
        public void Delete(string name)
        {
            try
            {
                WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

                LookupTables.Instance.RemoveLookupTable(name);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }

        [HttpPut]
        [Route("LookupTableSetting/{name}")]
        public async Task Put(string name)
        {
            WorkflowHost.Instance.ThrowErrorIfLicenseIsInvalid();

            try
            {
                string content = await Request.Content.ReadAsStringAsync();
                var setting = JsonConvert.DeserializeObject<LookupTableSetting>(content);
                var table = new Dictionary<string, string>();
                // Rows are copied into a dictionary keyed by X, and a duplicate X overwrites the
                // earlier one. For example, rows ("a","1") and ("a","2") store "a" mapped to "2".
                // A null Table or a null X throws, and the catch logs and rethrows it.
                foreach (var row in setting.Table)
                {
                    table[row.X] = row.Y;
                }
                LookupTables.Instance.AddLookupTable(name, table);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception);
                throw;
            }
        }
    }

}
