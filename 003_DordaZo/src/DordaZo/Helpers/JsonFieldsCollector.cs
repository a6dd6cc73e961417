/*
 * Flattens a JSON token tree into a map from each leaf value's path to that value, walking
 * objects, arrays and properties recursively when the collector is constructed. For example,
 * {"a":{"b":[1,2]}} yields a.b[0]→1 and a.b[1]→2.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DordaZo.Helpers
{
    public class JsonFieldsCollector
    {
        private readonly Dictionary<string, JValue> fields;

        public JsonFieldsCollector(JToken token)
        {
            fields = new Dictionary<string, JValue>();
            CollectFields(token);
        }

        private void CollectFields(JToken jToken)
        {
            switch (jToken.Type)
            {
                case JTokenType.Object:
                    foreach (JProperty jProperty in jToken.Children<JProperty>())
                    {
                        CollectFields(jProperty);
                    }
                    break;

                case JTokenType.Array:
                    foreach (JToken arrayItem in jToken.Children())
                    {
                        CollectFields(arrayItem);
                    }
                    break;

                case JTokenType.Property:
                    CollectFields(((JProperty)jToken).Value);
                    break;

                // Leaves are keyed by JToken.Path, and JSON nulls are kept as leaves. An empty
                // object or array adds nothing, so it does not appear in the result.
                default:
                    fields.Add(jToken.Path, (JValue)jToken);
                    break;
            }
        }

        public IEnumerable<KeyValuePair<string, JValue>> GetAllFields()
        {
            return fields;
        }
    }
}
