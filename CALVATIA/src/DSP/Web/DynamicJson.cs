using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CALVATIA.DSP.Web
{
    /// <summary>
    /// A JSON object that the Settings contract walks through dynamic calls. It wraps a live
    /// JObject, so a child got through the indexer changes its parent too.
    /// </summary>
    public class DynamicJson
    {
        private readonly JObject _object;

        public DynamicJson() : this(new JObject()) { }

        private DynamicJson(JObject value)
        {
            _object = value;
        }

        /// <summary>
        /// An object gives a DynamicJson, an array its JArray, a scalar its CLR value.
        /// </summary>
        public static dynamic Parse(string json)
        {
            return Wrap(JToken.Parse(json));
        }

        private static object Wrap(JToken token)
        {
            // A JSON null and a missing property both read back as null; IsDefined tells them
            // apart.
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is JObject) return new DynamicJson((JObject)token);
            if (token is JValue) return ((JValue)token).Value;
            // Arrays come back as the live JArray, so editing one edits this object too.
            return token;
        }

        private static JToken Unwrap(object value)
        {
            if (value == null) return JValue.CreateNull();
            if (value is DynamicJson) return ((DynamicJson)value)._object;
            if (value is JToken) return (JToken)value;
            if (value is string || value.GetType().IsPrimitive || value is decimal) return new JValue(value);
            // Any other object is serialized into a new JObject, so later changes to that object
            // are not seen here.
            return JObject.FromObject(value);
        }

        public bool IsDefined(string name) => _object.Property(name) != null;

        public void Delete(string name) => _object.Remove(name);

        public object this[string name]
        {
            get { return Wrap(_object[name]); }
            set { _object[name] = Unwrap(value); }
        }

        public void Add(object value)
        {
            // Names already present are overwritten and others are added. The value must be a
            // DynamicJson or the cast throws.
            foreach (var property in ((DynamicJson)value)._object.Properties().ToArray())
                _object[property.Name] = property.Value;
        }

        public void Replace(object value)
        {
            // This clears first, so Replace(this) leaves the object empty.
            _object.RemoveAll();
            Add(value);
        }

        /// <summary>
        /// Null when the object has no properties.
        /// </summary>
        public string GetFirstName() => _object.Properties().Select(p => p.Name).FirstOrDefault();

        public object ToDictionary() => ToPlain(_object);

        private static object ToPlain(JToken token)
        {
            if (token is JObject) return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
            if (token is JArray) return token.Select(ToPlain).ToList();
            // Objects become nested dictionaries, arrays become lists, and scalars become their
            // CLR values.
            return ((JValue)token).Value;
        }

        public override string ToString() => _object.ToString(Formatting.None);
    }
}
