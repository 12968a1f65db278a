// Stands in for the loader's value text form (BepInEx.Configuration.TomlTypeConverter): how each setting type is written to and read from the .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        private sealed class TypeConverter
        {
            internal Func<object, Type, string> ConvertToString;
            internal Func<string, Type, object> ConvertToObject;
        }

        /// <summary>
        /// The converter table is fixed: only these types and enums can be written or read, and no
        /// others can be added. BepInEx's public TomlTypeConverter differs here, since its
        /// AddConverter registers converters for more types.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => (bool)o ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(byte)] = Number(),
            [typeof(sbyte)] = Number(),
            [typeof(short)] = Number(),
            [typeof(ushort)] = Number(),
            [typeof(int)] = Number(),
            [typeof(uint)] = Number(),
            [typeof(long)] = Number(),
            [typeof(ulong)] = Number(),
            [typeof(float)] = Number(),
            [typeof(double)] = Number(),
            [typeof(decimal)] = Number(),
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s),
            },
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
        };

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (o, t) => o.ToString(),
            ConvertToObject = (s, t) => Enum.Parse(t, s, true),
        };

        private static TypeConverter Number() => new TypeConverter
        {
            ConvertToString = (o, t) => Convert.ToString(o, CultureInfo.InvariantCulture),
            ConvertToObject = (s, t) => Convert.ChangeType(s, t, CultureInfo.InvariantCulture),
        };

        private static TypeConverter Find(Type type)
        {
            if (type.IsEnum) return EnumConverter;
            Converters.TryGetValue(type, out var converter);
            return converter;
        }

        internal static bool CanConvert(Type type) => Find(type) != null;

        internal static string ConvertToString(object value, Type valueType)
        {
            var converter = Find(valueType) ?? throw new InvalidOperationException($"Cannot convert from type {valueType}");
            return converter.ConvertToString(value, valueType);
        }

        internal static object ConvertToValue(string value, Type valueType)
        {
            var converter = Find(valueType) ?? throw new InvalidOperationException($"Cannot convert to type {valueType.Name}");
            return converter.ConvertToObject(value, valueType);
        }

        /// <summary>A colour is written as RRGGBBAA hex.</summary>
        private static string ColorToHex(Color color)
        {
            int Byte(float channel) => (int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
            return $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}{Byte(color.a):X2}";
        }

        private static Color HexToColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
                throw new FormatException("Expected RRGGBB or RRGGBBAA: " + text);
            float Channel(int index) => int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '"': builder.Append("\\\""); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { builder.Append(c); continue; }
                char next = text[++i];
                switch (next)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    default: builder.Append(next); break;
                }
            }
            return builder.ToString();
        }
    }
}
