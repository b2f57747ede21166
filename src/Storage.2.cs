/*
 * Holds one object of type T in memory and mirrors it as JSON in a named file under the plugin's
 * data storage directory. The constructor loads the file, or starts from a new T, and writes it
 * back at once. GetData hands out the live object, so changes made through it reach disk only on a
 * later Save.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.RalvoRio.Properties;

namespace Resto.Front.Api.RalvoRio
{
    public class Storage<T> where T : class, new()
    {
        String filename;
        T data;
        public Storage(string filename)
        {
            this.filename = filename;

            string filePath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!System.IO.File.Exists(filePath))
            {
                data = new T();
            }
            else
            {
                try
                {
                    // A corrupt file is logged and replaced by a new T, and the constructor then
                    // writes over it. A file that cannot be read throws, so it is not written over.
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
                }
                catch (JsonException e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
                if (data == null) {
                    data = new T();
                }
            }
            Save();
        }

        object lock_obj = new object();
        public void Save()
        {
            try
            {
                lock (lock_obj)
                {
                    string save = JsonConvert.SerializeObject(data);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), save);
                }

            }
            catch (Exception e)
            {
                // Write failures are logged with the message only and not rethrown, so callers
                // cannot tell that a save failed.
                PluginContext.Log.Error(e.Message);
            }
        }
        /// <summary>
        /// Writes the given text as the file content without touching the in-memory object;
        /// ListStorage passes its own serialized snapshot here.
        /// </summary>
        public void Save(string data)
        {
            try
            {
                lock (lock_obj)
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), data);
                }

            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Replaces the object and writes the empty state at once; references from earlier GetData
        /// calls keep the old object.
        /// </summary>
        public void RemoveAllData()
        {
            data = new T();
            Save();
        }


        public T GetData()
        {
            return data;
        }
    }
}
