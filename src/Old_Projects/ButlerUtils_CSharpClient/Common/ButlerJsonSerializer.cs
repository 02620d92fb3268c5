/*
 * Serializes one object or an enumerable to JSON through base-class helpers, using the array form
 * for anything enumerable.
 */
using Library.DataProxy.Helpers;
using System.Collections;
using System.Text;

namespace ALNEVIO.JaldaVia.Butler.Common
{
    public class ButlerJsonSerializer : RSJsonBaseSerializer
    {
        public override string Serialize(object item)
        {
            StringBuilder serializer = new StringBuilder();

            // A string implements IEnumerable, so a string item goes down the array branch.
            if (!(item is IEnumerable))
                serializer.Append(SerializeObject(item, true));
            else
                serializer.Append(SerializeObjectArray((IEnumerable)item, false));

            return serializer.ToString();
        }
    }
}
