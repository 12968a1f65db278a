/*
 * Reads and writes DemoDriveSound as JSON. Both integers and strings are read. Three fixed names
 * map to ids 1, 2 and 3, other strings are parsed case-insensitively as enum names, and any other
 * token throws JsonSerializationException. Every id then passes through Migrate, which turns 3, 2
 * and 1 into Auto, Res2GermanI6 and Res2ItalianV8 and casts any other id unchanged.
 */
using Newtonsoft.Json;
using System;

namespace QUADENIA.MELVERIO {
    internal sealed class DriveSoundConverter : JsonConverter {
        public override bool CanConvert(Type type) { return type == typeof(DemoDriveSound); }
        public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer) {
            int id;
            if (reader.TokenType == JsonToken.Integer) id = Convert.ToInt32(reader.Value);
            else if (reader.TokenType == JsonToken.String) {
                string name = (string)reader.Value;
                if (string.Equals(name, "Ferrari308", StringComparison.OrdinalIgnoreCase)) id = 1;
                else if (string.Equals(name, "BmwM5", StringComparison.OrdinalIgnoreCase)) id = 2;
                else if (string.Equals(name, "Generic", StringComparison.OrdinalIgnoreCase)) id = 3;
                else if (Enum.TryParse(name, true, out DemoDriveSound sound)) id = (int)sound;
                else throw new JsonSerializationException("Unknown engine sound set.");
            } else throw new JsonSerializationException("Invalid engine sound set.");
            return Migrate(id);
        }
        internal static DemoDriveSound Migrate(int id) {
            switch (id) {
                case 3: return DemoDriveSound.Auto;
                case 2: return DemoDriveSound.Res2GermanI6;
                case 1: return DemoDriveSound.Res2ItalianV8;
            }
            return (DemoDriveSound)id;
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            // The value is migrated before writing, so a value still numbered 3 is written as the
            // integer of Auto.
            writer.WriteValue((int)Migrate((int)(DemoDriveSound)value));
        }
    }
}
