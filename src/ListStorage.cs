/*
 * Keeps a list of items in a JSON file through Storage. Each add or remove saves the whole list,
 * and several items may share one order id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.WinnersPlugin
{
    public class ListStorage<T> where T : IStorageItem
    {
        Storage<List<T>> storage = null;
        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }
        public void AddData(T item)
        {
            storage.GetData().Add(item);
            storage.Save();
        }
        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            storage.Save();
        }
        /// <summary>
        /// LastOrDefault returns the most recently added item for the order, or the default of T
        /// when none matches.
        /// </summary>
        internal T GetData(Guid OrderId) => storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        internal List<T> GetAllData() => storage.GetData();
        internal void Save() => storage.Save();
        internal void RemoveAllData() => storage.RemoveAllData();
    }
}
