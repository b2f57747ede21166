using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.RalvoRio
{
    /// <summary>
    /// List of storage items that lets the same orderId appear more than once; readers get the last
    /// one added.
    /// </summary>
    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage;
        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }
        public void AddData(T item, bool sync = true)
        {
            if (item == null)
                return;

            // The list is changed without a lock, so calls from different threads can race.
            storage.GetData().Add(item);
            if (sync)
                Save(item.orderId);
        }
        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a != null && a.orderId == OrderId);
            Save();
        }

        internal T GetData(Guid OrderId)
        {
            // The latest entry for an order wins when earlier ones were never removed.
            return storage.GetData().LastOrDefault(a => a != null && a.orderId == OrderId);
        }
        internal List<T> GetAllData()
        {
            // Returns a copy, so callers cannot change the stored list through it.
            return storage.GetData().ToList();
        }

        public void Sync(Guid orderId)
        {
            // Runs in the background; the caller gets no result and failures on other terminals
            // are ignored.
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
                        // Sends the current record to every terminal except this one through the
                        // "Sync" operation.
                        PluginContext.Operations.CallExternalOperation<string, string>(21023018, "Resto.Front.Api.RalvoRio", "Sync", JsonConvert.SerializeObject(value), item);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void Save(Guid? orderId = null, bool sync = true)
        {
            try
            {
                // Serializes a snapshot of the list so it is not enumerated while it is being
                // written.
                var data = storage.GetData().ToList();
                storage.Save(JsonConvert.SerializeObject(data));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            // Without an orderId the data is only saved to disk and nothing is sent to other
            // terminals.
            if (sync && orderId!= null)
                Sync(orderId.Value);
        }

        internal void RemoveAllata()
        {
            storage.RemoveAllData();
        }
    }
}
