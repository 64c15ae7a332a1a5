/*
 * Holds one object of type T in memory and mirrors it as JSON in the plugin data directory. The
 * constructor loads the file, or uses a new T if the file is missing or reads as null, then writes
 * it back at once.
 */
using Newtonsoft.Json;
using System.IO;

namespace Resto.Front.Api.WinnersPlugin
{
   public class Storage<T> where T: class, new()
    {
        string filename;
        T data = null;
        
        object lock_obj = new object();
        public Storage(string filename)
        {
            this.filename = filename;

            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data =  new T();
            } else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new T();
                }
            }

            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }
        public void RemoveAllData()
        {
            data = new T();
            Save();
        }
        /// <summary>
        /// Returns the live instance, so callers change it in place and must call Save to persist
        /// the change.
        /// </summary>
        public T GetData() => data;
    }
}
