/*
 * Keeps a list of order-linked records in memory through Storage, writes the whole list to a JSON
 * file after changes, and sends a record to the other terminals. lock_obj guards every access to
 * the list. Save serializes a copy taken by GetAllData, so it does not hold the lock while it
 * writes. AddData, and Save when given an orderId, start Sync in the background unless sync is
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.RalvoRio.Logger;

namespace Resto.Front.Api.RalvoRio;

public class ListStorage<T> where T : IStorageItem
{
    private static readonly PluginLogger _logger = new PluginLogger($"ListStorage<{typeof(T).Name}>");

    private Storage<List<T>> storage;
    private readonly object lock_obj = new object();

    public ListStorage(string filename)
    {
        storage = new Storage<List<T>>(filename);
    }

    /// <summary>
    /// A null item is ignored. With sync false the item is only added in memory, and the file is
    /// not written until a later Save.
    /// </summary>
    public void AddData(T item, bool sync = true)
    {
        if (item == null)
        {
            return;
        }

        lock (lock_obj)
            storage.GetData().Add(item);
        if (sync)
            Save(item.orderId);
    }

    /// <summary>
    /// This removes every record for the order and rewrites the file. Save gets no orderId here, so
    /// nothing is sent to other terminals.
    /// </summary>
    public void RemoveData(Guid OrderId)
    {
        lock (lock_obj)
            storage.GetData().RemoveAll(a => { return a != null && a.orderId == OrderId; });
        Save();
    }

    /// <summary>
    /// If several records share an orderId, the one added last is returned. Returns null when there
    /// is no match.
    /// </summary>
    internal T GetData(Guid OrderId)
    {
        lock (lock_obj)
            return storage.GetData().LastOrDefault(a => { return a != null && a.orderId == OrderId; });
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while other threads change the list.
    /// </summary>
    internal List<T> GetAllData()
    {
        lock (lock_obj)
            return storage.GetData().ToList();
    }

    /// <summary>
    /// The caller does not wait for this. The record is looked up when the task runs, so if it was
    /// removed before then, nothing is sent.
    /// </summary>
    public void Sync(Guid orderId)
    {
        // Send one sync action
        Task.Run(() =>
        {
            var terminalList = PluginContext.Operations.GetTerminals();
            var item = GetData(orderId);

            if (item == null)
            {
                return;
            }

            // The host terminal is skipped, so a record is not sent back to the terminal that made
            // it.
            foreach (var terminal in terminalList.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
            {
                // Failures are logged per terminal, so an offline terminal does not stop the
                // rest.
                try
                {
                    PluginContext.Operations.CallExternalOperation<string, string>(
                        RalvoRio.ModuleId,
                        "Resto.Front.Api.RalvoRio",
                        "Sync",
                        JsonConvert.SerializeObject(item),
                        terminal,
                        null,
                        null);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error syncing with terminal " + terminal.Name, ex);
                }
            }
        });
    }

    public void Save(Guid? orderId = null, bool sync = true)
    {
        try
        {
            var data = GetAllData();
            storage.Save(JsonConvert.SerializeObject(data));
        }
        catch (Exception ex)
        {
            _logger.Error("Error saving list storage", ex);
        }

        // Sync still runs when the file write above failed, because that failure is only logged.
        if (sync && orderId.HasValue)
        {
            Sync(orderId.Value);
        }
    }

    /// <summary>
    /// Clears the list and rewrites the file, but does not sync other terminals.
    /// </summary>
    internal void RemoveAllData()
    {
        lock (lock_obj)
            storage.RemoveAllData();
    }
}
