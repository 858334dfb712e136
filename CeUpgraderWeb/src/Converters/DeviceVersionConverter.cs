/*
 * Lets Newtonsoft.Json read and write DeviceVersion values as one dotted string; Startup adds it
 * to the controllers' serializer settings, so versions in request and response bodies take that
 * form.
 */
using System;
using Newtonsoft.Json;
using CeUpgraderCommon;
using Newtonsoft.Json.Linq;

namespace CeUpgraderWeb.Converters
{
    class DeviceVersionConverter : JsonConverter<DeviceVersion>
    {
        public override DeviceVersion ReadJson(JsonReader reader, Type objectType, DeviceVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var item = JToken.Load(reader);
            var data = item.ToObject<string>();
            if (data == null)
            {
                return null;
            }

            // Empty parts are dropped before indexing, so "1..2.3.4" still gives four parts; the
            // string needs at least four, and any after the fourth are ignored.
            var split = data.Split(".", StringSplitOptions.RemoveEmptyEntries);
            return new DeviceVersion(split[0], split[1], split[2], split[3]);
        }

        public override void WriteJson(JsonWriter writer, DeviceVersion value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
