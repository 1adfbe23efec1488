/*
 * Reads and writes a public property named Id on items of T through reflection, looked up once at
 * construction; both directions swallow any exception and report failure as false or null.
 */
using System.Reflection;

namespace Braritro.Shared.Storages.Details
{
    public class IdPropertyAccessor<T>
    {
        private readonly PropertyInfo idProperty;

        public IdPropertyAccessor()
        {
            idProperty = typeof(T).GetProperty("Id");
        }

        public bool SetId(long id, T item)
        {
            if (idProperty != null)
            {
                try
                {
                    // The long is boxed, so this fails unless the property type accepts a boxed
                    // long; the exception is then caught and false returned.
                    idProperty.SetValue(item, id);
                    return true;
                }
                catch
                {
                }
            }
            return false;
        }

        public long? GetId(T item)
        {
            if (idProperty != null)
            {
                try
                {
                    var id = idProperty.GetValue(item);
                    if (id != null)
                        return (long)id;
                }
                catch
                {
                }
            }
            return null;
        }
    }
}
