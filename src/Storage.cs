/*
 * Holds one object of type T, stored as JSON in the plugin's data storage directory. The
 * constructor loads the file, or makes a new instance, then calls Save, so the file exists after
 * construction. GetData returns the live object: callers change it and then call Save.
 * Save(string) writes the given text instead, which ListStorage uses for its snapshot.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.RalvoRio.Logger;

namespace Resto.Front.Api.RalvoRio;

public class Storage<T> where T : class, new()
{
    private static readonly PluginLogger _logger = new PluginLogger($"Storage<{typeof(T).Name}>");
    private string filename;
    private T data;
    private object lock_obj = new object();

    public Storage(string filename)
    {
        this.filename = filename;
        var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);

        // A missing file starts as an empty new instance.
        if (!File.Exists(filePath))
        {
            data = Activator.CreateInstance<T>();
        }
        else
        {
            try
            {
                // Content that cannot be parsed or deserializes to null falls back to a new
                // instance, which the Save below writes over the file. A file that cannot be read
                // (locked, say) throws, so its records are not written over.
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
            }
            catch (JsonException ex)
            {
                _logger.Error("Error reading storage data", ex);
            }

            if (data == null)
            {
                data = Activator.CreateInstance<T>();
            }
        }

        // The file is rewritten even right after loading, so new or reset data is on disk at once.
        Save();
    }

    public void Save()
    {
        try
        {
            // The lock keeps writes from different threads on this instance from overlapping. I/O
            // errors are logged and not thrown.
            lock (lock_obj)
            {
                var data_string = JsonConvert.SerializeObject(data);
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    data_string);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Error saving storage data", ex);
        }
    }

    /// <summary>
    /// Writes the text exactly as given. The in-memory data is not changed.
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
            _logger.Error("Error saving storage data", ex);
        }
    }

    /// <summary>
    /// Replaces the data with a new instance and saves it. Anyone holding the old object from
    /// GetData no longer affects the file.
    /// </summary>
    public void RemoveAllData()
    {
        data = Activator.CreateInstance<T>();
        Save();
    }

    /// <summary>
    /// Returns the same instance on every call, not a copy, so changes made to it are picked up by
    /// the next Save().
    /// </summary>
    public T GetData()
    {
        return data;
    }
}
