/*
 * Holds the shared Newtonsoft.Json settings for Klarna payloads, with wrappers for serializing and
 * deserializing. The wrappers handle blank input themselves, and one variant turns any parse
 * failure into a default value.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.KlarnaCheckout.Helpers
{
    /// <summary>
    /// One place for the settings every Klarna envelope is (de)serialized with.
    /// </summary>
    public static class KlarnaJson
    {
        /// <summary>
        /// Null properties are left out of the output and output is compact. When parsing into
        /// untyped tokens, date-like text stays a string and numbers become decimal rather than
        /// double.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal,
            Formatting = Formatting.None
        };

        public static string Serialize(object value)
        {
            // A null value gives an empty string, not the JSON literal null.
            return value is null ? "" : JsonConvert.SerializeObject(value, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            // Null, empty or whitespace-only input returns default(T) without calling the parser.
            return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json, Settings);
        }

        public static T TryDeserialize<T>(string json)
        {
            // Any exception gives default(T), so callers cannot tell malformed JSON from blank
            // input.
            try
            {
                return Deserialize<T>(json);
            }
            catch
            {
                return default;
            }
        }
    }
}
