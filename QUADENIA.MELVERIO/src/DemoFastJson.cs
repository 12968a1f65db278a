/*
 * Reads vectors, quaternions and bone poses by walking Json.NET tokens by hand, and wraps each
 * reader in a read-only JsonConverter. ReadBonePose maps its short property keys to ReadVector3
 * and ReadQuaternion for nested objects and to ToBool for flags. The three converters forward
 * ReadJson to the matching reader. Each reader expects the reader to sit on the value's
 * StartObject or Null token, and leaves it on the matching EndObject, where Json.NET expects a
 * converter to finish.
 */
using System;
using Newtonsoft.Json;

namespace QUADENIA.MELVERIO
{
    /// <summary>Direct token reads for the transform subset of large MVM documents.</summary>
    internal static class DemoFastJson
    {
        public static DemoVector3 ReadVector3(JsonReader reader)
        {
            // A JSON null yields the default value without advancing, so the caller's next Read
            // moves past the null token.
            if (reader.TokenType == JsonToken.Null)
                return default;

            // Components missing from the object stay 0; for example {"X":1,"Z":2} gives (1, 0,
            // 2). Keys match case-sensitively, so "x" is ignored here.
            float x = 0f;
            float y = 0f;
            float z = 0f;
            // Each property value is taken as a single token, so members are expected to be
            // numbers or null; the loop ends on this object's EndObject.
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;
                string key = (string)reader.Value;
                reader.Read();
                // Json.NET reports integers as long and decimals as double; Convert.ToSingle
                // narrows either, and a null value counts as 0.
                float value = reader.Value == null ? 0f : Convert.ToSingle(reader.Value);
                if (key == "X")
                    x = value;
                else if (key == "Y")
                    y = value;
                else if (key == "Z")
                    z = value;
            }
            return new DemoVector3(x, y, z);
        }

        public static DemoQuaternion ReadQuaternion(JsonReader reader)
        {
            // A null token returns the default value, as in ReadVector3.
            if (reader.TokenType == JsonToken.Null)
                return default;

            float x = 0f;
            float y = 0f;
            float z = 0f;
            // An absent W stays 0 like the other parts, so an empty object yields (0, 0, 0, 0)
            // rather than the identity rotation.
            float w = 0f;
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;
                string key = (string)reader.Value;
                reader.Read();
                float value = reader.Value == null ? 0f : Convert.ToSingle(reader.Value);
                if (key == "X")
                    x = value;
                else if (key == "Y")
                    y = value;
                else if (key == "Z")
                    z = value;
                else if (key == "W")
                    w = value;
            }
            return new DemoQuaternion(x, y, z, w);
        }

        public static DemoBonePose ReadBonePose(JsonReader reader)
        {
            if (reader.TokenType == JsonToken.Null)
                return default;

            // Fields whose key never appears keep whatever the DemoBonePose constructor gives
            // them.
            var pose = new DemoBonePose();
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName)
                    continue;
                string key = (string)reader.Value;
                // After this Read the reader is on the value. A primitive is taken from
                // reader.Value directly. A StartObject is handed to a nested reader, which leaves
                // it on the nested EndObject, so the loop's next Read moves on to the following
                // key.
                reader.Read();
                switch (key)
                {
                    case "p":
                        // A non-string value such as a number leaves Path null because of the
                        // as-cast.
                        pose.Path = reader.Value as string;
                        break;
                    // x, r and s are the local transform and wp and wr the world pose, each read
                    // as a nested object; hs, ha and hw are separate boolean flags read beside
                    // them.
                    case "x":
                        pose.LocalPosition = ReadVector3(reader);
                        break;
                    case "r":
                        pose.LocalRotation = ReadQuaternion(reader);
                        break;
                    case "s":
                        pose.LocalScale = ReadVector3(reader);
                        break;
                    case "a":
                        pose.Active = ToBool(reader.Value);
                        break;
                    case "hs":
                        pose.HasScale = ToBool(reader.Value);
                        break;
                    case "ha":
                        pose.HasActiveState = ToBool(reader.Value);
                        break;
                    case "wp":
                        pose.WorldPosition = ReadVector3(reader);
                        break;
                    case "wr":
                        pose.WorldRotation = ReadQuaternion(reader);
                        break;
                    case "hw":
                        pose.HasWorldPose = ToBool(reader.Value);
                        break;
                    // Skip consumes the whole value, including a nested object or array, so
                    // unknown keys do not throw the loop off its position.
                    default:
                        reader.Skip();
                        break;
                }
            }
            return pose;
        }

        private static bool ToBool(object value)
        {
            // A bool token is returned as is and null gives false. Other values go through
            // Convert.ToBoolean, so 1 gives true and 0 gives false, while a string other than true
            // or false throws.
            return value is bool typed ? typed : value != null && Convert.ToBoolean(value);
        }
    }

    /// <summary>JSON converter for Demo vectors.</summary>
    internal sealed class DemoVector3JsonConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET writes DemoVector3 with its normal contract and does not
        /// call WriteJson below.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DemoVector3);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer
        )
        {
            // existingValue and serializer are not used; the value is read in place from the
            // current token.
            return DemoFastJson.ReadVector3(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>JSON converter for Demo quaternions.</summary>
    internal sealed class DemoQuaternionJsonConverter : JsonConverter
    {
        /// <summary>
        /// Read-only in the same way as the vector converter.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DemoQuaternion);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer
        )
        {
            return DemoFastJson.ReadQuaternion(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>JSON converter for a single bone pose.</summary>
    internal sealed class DemoBonePoseJsonConverter : JsonConverter
    {
        /// <summary>
        /// Read-only in the same way as the vector converter; nested vectors and quaternions are
        /// read by the helpers, not by the other converters.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DemoBonePose);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer
        )
        {
            return DemoFastJson.ReadBonePose(reader);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
