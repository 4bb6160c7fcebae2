/*
 * Keeps an in-memory list of Product records mirrored to StopListData.json in the plugin's data
 * storage directory. The static constructor loads the file on first use, and Refresh reloads it.
 * Each mutator changes the list and then calls Save, which rewrites the whole file from the
 * current list. GetData returns the live list itself, so callers share state with later mutations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;

namespace Resto.Front.Api.StopListManagerPlugin
{
    public static class Storage
    {
        private static object lock_obj = new object();

        private static List<Product> data { get; set; }

        /// <summary>
        /// A missing file, or JSON that deserializes to null, gives an empty list, so data is
        /// non-null after loading.
        /// </summary>
        static Storage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "StopListData.json");
            if (!File.Exists(path))
            {
                data = new List<Product>();
                return;
            }
            var dataFromJson = JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(path));
            if (dataFromJson == null)
            {
                data = new List<Product>();
            }
            else
            {
                data = dataFromJson;
            }
        }

        public static void AddData(Product item)
        {
            data.Add(item);
            Save();
        }

        public static void AddRangeData(List<Product> items)
        {
            data.AddRange(items);
            Save();
        }

        /// <summary>
        /// Stores the caller's list reference, so later changes the caller makes to it also change
        /// data.
        /// </summary>
        public static void SetData(List<Product> items)
        {
            data = items;
            Save();
        }

        public static List<Product> GetData()
        {
            return data;
        }
        public static bool IsEmpty()
        {
            return data == null || data.Count == 0;
        }

        /// <summary>
        /// Replaces the current list using the same loading rules as the static constructor.
        /// </summary>
        public static void Refresh()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "StopListData.json");
            if (!File.Exists(path))
            {
                data = new List<Product>();
                return;
            }
            var dataFromJson = JsonConvert.DeserializeObject<List<Product>>(File.ReadAllText(path));
            if (dataFromJson == null)
            {
                data = new List<Product>();
            }
            else
            {
                data = dataFromJson;
            }
        }

        public static void Save()
        {
            // lock_obj keeps concurrent Save calls from writing the file at the same time.
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "StopListData.json"), JsonConvert.SerializeObject(data));
            }
        }

        /// <summary>
        /// Removes every entry with a matching Id, since AddData and AddRangeData do not check for
        /// duplicates.
        /// </summary>
        internal static void RemoveData(Guid id)
        {
            data.RemoveAll(a => a.Id == id);
            Save();
        }

        internal static void RemoveAllData()
        {
            data = new List<Product>();
            Save();
        }

        /// <summary>
        /// Returns the first match, or null when no entry has this Id.
        /// </summary>
        internal static Product GetData(Guid id)
        {
            return data.FirstOrDefault(x => x.Id == id);
        }
    }

    public class Product
    {
        public Guid Id { get; set; }
        public bool PluginUpdate { get; set; }
        public DateTime? PluginUpdateDate { get; set; }
    }
}
