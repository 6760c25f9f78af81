/*
 * Persists plugin state as JSON in the platform's data storage directory and shares per-order
 * records across terminals. Storage<T> loads one file into memory when it is built and rewrites
 * the whole file on each save. ListStorage<T> keeps a list of records keyed by orderId inside a
 * Storage, locks the Storage object around list access and saves snapshots of the list. Adding a
 * record saves and then sends that order's latest record to every other terminal in the
 * background; removing records saves without sending.
 */
using Newtonsoft.Json;
using Resto.Front.Api.CalviTec.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.CalviTec
{
    /// <summary>
    /// Per-order record holding the order, the last status response, the local Status and the
    /// create-order response, keyed by orderId so ListStorage can find, remove and sync it.
    /// </summary>
    public class GarnoVanData : IStorageItem
    {
        public Guid orderId { get; set; }
        public Order order { get; set; }
        public StatusResponse response { get; set; }
        public Status status { get; set; }
        public CreateOrderResponse data { get; set; }
        public bool waiter { get; set; }
    }

    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }

    /// <summary>
    /// Keeps one JSON file's contents in memory; T needs a parameterless constructor so that a
    /// missing or unreadable file can start from an empty value.
    /// </summary>
    public class Storage<T> where T : class, new()
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Storage<T>));
        private readonly string filename;
        private T data;
        /// <summary>
        /// Serializes this instance's file writes so that two saves never write the file at the
        /// same time.
        /// </summary>
        private object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename;
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                try
                {
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to deserialize storage file " + filename, ex);
                }

                // Reached both when deserialization threw and left data unset and when the file
                // held JSON null; in either case an empty T replaces it.
                if (data == null)
                    data = new T();
            }

            // Writes the loaded or new value back at once, so a missing file is created and an
            // unreadable one is replaced by the empty state.
            Save();
        }

        public void Save()
        {
            try
            {
                lock (lock_obj)
                {
                    string s = JsonConvert.SerializeObject(data);
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                        s);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save storage file " + filename, ex);
            }
        }

        /// <summary>
        /// Writes caller-supplied text instead of serializing data, and leaves the in-memory value
        /// as it is.
        /// </summary>
        public void Save(string data)
        {
            try
            {
                lock (lock_obj)
                {
                    File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                        data);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save storage file " + filename, ex);
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        /// <summary>
        /// Returns the live object, not a copy; ListStorage locks on this Storage before touching
        /// the list it gets back.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T : IStorageItem
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(ListStorage<T>));
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// With sync on, the record is saved and then pushed to the other terminals; with sync off,
        /// nothing is written, so only memory changes.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {
            lock (storage) storage.GetData().Add(item);
            if (sync) Save(item.orderId);
        }

        /// <summary>
        /// Drops every record with this id and saves, but does not push the removal to other
        /// terminals.
        /// </summary>
        public void RemoveData(Guid OrderId)
        {
            lock (storage) storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        /// <summary>
        /// Searches a snapshot taken under the list's lock, so it does not run over the live list
        /// while another thread changes it; the last match wins.
        /// </summary>
        internal T GetData(Guid OrderId)
        {
            return GetAllData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            lock (storage) return storage.GetData().ToList();
        }

        /// <summary>
        /// Runs on a thread-pool task and returns at once; the record is read when the task runs,
        /// and nothing is sent if the id is no longer stored.
        /// </summary>
        public void Sync(Guid orderId)
        {
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                T data = GetData(orderId);
                if (data == null) return;
                foreach (var terminal in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        // Each send is wrapped on its own, so a failure toward one terminal is
                        // logged and the remaining terminals still receive the record.
                        PluginContext.Operations.CallExternalOperation<string, string>(21065818,
                            "Resto.Front.Api.CalviTec", "Sync", JsonConvert.SerializeObject(data), terminal);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Failed to sync data to terminal " + terminal.Name, ex);
                    }
                }
            });
        }

        public void Save(Guid? orderId=null)
        {
            try
            {
                // Serializes a copy taken under the list lock, so other threads can keep changing
                // the live list while the text is built and written.
                List<T> data = GetAllData();
                storage.Save(JsonConvert.SerializeObject(data));
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to save storage", ex);
            }

            // Only saves given an id trigger Sync; the call sits outside the try, so it still runs
            // after a failed write.
            if (orderId.HasValue) Sync(orderId.Value);
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
