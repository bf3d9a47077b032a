/*
 * Generic item store contract: initialise, bulk write, read all, update one item, delete or test
 * items by string id, and close.
 */
using System.Collections.Generic;

namespace Evritra.MessagingPlugin.Providers
{
    public interface IDataProvider<T>
    {
        bool Initialize();

        bool WriteItems(IEnumerable<T> items);

        IEnumerable<T> ReadAllItems();

        bool UpdateItem(T item);

        bool DeleteItem(string id);

        bool DeleteAllItems();

        bool ItemExists(string id);

        void Close();
    }
}
