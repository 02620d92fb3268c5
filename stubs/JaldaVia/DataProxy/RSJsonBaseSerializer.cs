// Stand-in for Library.DataProxy (the maker's library, not to be had): JSON of an item's public
// properties, only those that carry [DataMember] when asked so.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Library.DataProxy.Helpers
{
    public abstract class RSJsonBaseSerializer
    {
        public abstract string Serialize(object item);

        public string SerializeObject(object item, bool dataMembersOnly)
        {
            return ToJson(item, dataMembersOnly).ToString(Formatting.None);
        }

        public string SerializeObjectArray(IEnumerable items, bool dataMembersOnly)
        {
            return new JArray(items.Cast<object>().Select(item => ToJson(item, dataMembersOnly))).ToString(Formatting.None);
        }

        private static JObject ToJson(object item, bool dataMembersOnly)
        {
            var json = new JObject();
            foreach (var property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!dataMembersOnly || property.IsDefined(typeof(DataMemberAttribute), true))
                {
                    var value = property.GetValue(item);
                    json[property.Name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                }
            }
            return json;
        }
    }
}
