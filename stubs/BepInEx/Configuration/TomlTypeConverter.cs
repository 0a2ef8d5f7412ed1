// Stand-in for BepInEx (BepInEx.Configuration): working, turns setting values into the text of the .cfg file and back.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (valueType == typeof(bool))
            {
                return ((bool)value) ? "true" : "false";
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (IsNumber(valueType))
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(Color))
            {
                // RRGGBBAA, hex, no leading '#'.
                Color color = (Color)value;
                return ColorByte(color.r).ToString("X2") + ColorByte(color.g).ToString("X2") + ColorByte(color.b).ToString("X2") + ColorByte(color.a).ToString("X2");
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == null)
            {
                throw new ArgumentNullException(nameof(valueType));
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value.Trim());
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value.Trim(), true);
            }
            if (valueType == typeof(float))
            {
                return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(double))
            {
                return double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (IsNumber(valueType))
            {
                return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            }
            if (valueType == typeof(Color))
            {
                string hex = value.Trim().TrimStart('#');
                // Only six or eight hex digits pass here; BepInEx parses through Unity's
                // ColorUtility.TryParseHtmlString, which also takes three- or four-digit forms and
                // colour names.
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint rgba))
                {
                    throw new FormatException("'" + value + "' is not a color (RRGGBB or RRGGBBAA)");
                }
                if (hex.Length == 6)
                {
                    rgba = (rgba << 8) | 0xFF;
                }
                return new Color((rgba >> 24) / 255f, ((rgba >> 16) & 0xFF) / 255f, ((rgba >> 8) & 0xFF) / 255f, (rgba & 0xFF) / 255f);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        /// <summary>
        /// The set of types is fixed here; BepInEx also converts types registered through
        /// TomlTypeConverter.AddConverter.
        /// </summary>
        internal static bool CanConvert(Type valueType)
        {
            return valueType == typeof(string) || valueType == typeof(bool) || valueType.IsEnum || IsNumber(valueType) || valueType == typeof(Color);
        }

        private static bool IsNumber(Type valueType)
        {
            // Only int, float and double count as numbers here, where BepInEx also handles the
            // other numeric types and Unity's vectors and quaternions.
            return valueType == typeof(int) || valueType == typeof(float) || valueType == typeof(double);
        }

        private static int ColorByte(float component)
        {
            return (int)Math.Round(Math.Clamp(component, 0f, 1f) * 255f);
        }

        private static string Escape(string text)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }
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
