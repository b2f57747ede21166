/*
 * Keeps a list of items keyed by order id in a Storage-backed JSON file and pushes single items to
 * other terminals. Reads and changes of the list go through lock_obj. Save snapshots the list and
 * writes it whole, then, given an order id, calls Sync. Sync sends the latest entry for that order
 * to each terminal except the host.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.RalvoRio
{
    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;
        object lock_obj = new object();
        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }
        public void AddData(T item, bool sync = true)
        {
            if (item == null)
                return;

            // The list is changed under a lock, as every read of it is.
            lock (lock_obj)
                storage.GetData().Add(item);
            if (sync)
                Save(item.orderId);
        }
        /// <summary>
        /// Removing never syncs, because Save is called here without an order id.
        /// </summary>
        public void RemoveData(Guid OrderId)
        {
            lock (lock_obj)
                storage.GetData().RemoveAll(a => a != null && a.orderId == OrderId);
            Save();
        }

        /// <summary>
        /// Several entries may share an order id; the one added last wins, and null (the default of
        /// T) is returned when none matches.
        /// </summary>
        internal T GetData(Guid OrderId)
        {
            lock (lock_obj)
                return storage.GetData().LastOrDefault(a => a != null && a.orderId == OrderId);
        }
        /// <summary>
        /// Returns a copy, so Save can serialize it outside the lock while other threads change the
        /// list.
        /// </summary>
        internal List<T> GetAllData()
        {
            lock (lock_obj)
                return storage.GetData().ToList();
        }

        public void Sync(Guid orderId)
        {
            // Runs in the background; the caller gets no result and failures on other terminals
            // are only logged.
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var value = GetData(orderId);
                if (value == null)
                    return;


                foreach (var item in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<string, string>(21023018, "Resto.Front.Api.RalvoRio", "Sync", JsonConvert.SerializeObject(value), item);
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                }
            });
        }

        /// <summary>
        /// The file write catches and logs its own failure, so Sync still runs after a failed
        /// write; a false sync or a null order id skips it.
        /// </summary>
        public void Save(Guid? orderId = null, bool sync = true)
        {
            try
            {
                var data = GetAllData();
                storage.Save(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            if (sync && orderId!= null)
                Sync(orderId.Value);
        }

        internal void RemoveAllData()
        {
            lock (lock_obj)
                storage.RemoveAllData();
        }
    }
}
