/*
 * Defines the 16 text colours as fixed instances, each with its palette index, lower-case name and
 * RGB components as 0–1 floats. It converts between them by index, by name and by inversion.
 * Json.NET writes a colour as its index and reads it back as the shared instance, so loaded
 * colours are the same objects as the static fields.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

// The 16 CGA text colours, as static instances in CGA index order. Saved as their index.
[JsonConverter(typeof(Color16.IndexConverter))]
public class Color16
{
    public static readonly Color16 Black = new Color16(0, "black", 0x00, 0x00, 0x00);
    public static readonly Color16 Blue = new Color16(1, "blue", 0x00, 0x00, 0xAA);
    public static readonly Color16 Green = new Color16(2, "green", 0x00, 0xAA, 0x00);
    public static readonly Color16 Cyan = new Color16(3, "cyan", 0x00, 0xAA, 0xAA);
    public static readonly Color16 Red = new Color16(4, "red", 0xAA, 0x00, 0x00);
    public static readonly Color16 Magenta = new Color16(5, "magenta", 0xAA, 0x00, 0xAA);
    public static readonly Color16 Yellow = new Color16(6, "yellow", 0xAA, 0x55, 0x00);
    public static readonly Color16 LtGray = new Color16(7, "ltgray", 0xAA, 0xAA, 0xAA);
    public static readonly Color16 Gray = new Color16(8, "gray", 0x55, 0x55, 0x55);
    public static readonly Color16 LtBlue = new Color16(9, "ltblue", 0x55, 0x55, 0xFF);
    public static readonly Color16 LtGreen = new Color16(10, "ltgreen", 0x55, 0xFF, 0x55);
    public static readonly Color16 LtCyan = new Color16(11, "ltcyan", 0x55, 0xFF, 0xFF);
    public static readonly Color16 LtRed = new Color16(12, "ltred", 0xFF, 0x55, 0x55);
    public static readonly Color16 LtMagenta = new Color16(13, "ltmagenta", 0xFF, 0x55, 0xFF);
    public static readonly Color16 LtYellow = new Color16(14, "ltyellow", 0xFF, 0xFF, 0x55);
    public static readonly Color16 White = new Color16(15, "white", 0xFF, 0xFF, 0xFF);

    /// <summary>
    /// Must stay after the static fields and in index order: static initializers run in textual
    /// order, and IdxToColor, InvertColor and the converter index this array by each colour's _idx.
    /// </summary>
    static readonly Color16[] _colors =
        { Black, Blue, Green, Cyan, Red, Magenta, Yellow, LtGray, Gray, LtBlue, LtGreen, LtCyan, LtRed, LtMagenta, LtYellow, White };

    readonly int _idx;
    readonly string _name;

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public Color Color => new Color(R, G, B);

    Color16(int idx, string name, int r, int g, int b)
    {
        _idx = idx;
        _name = name;
        // Byte components become 0–1 floats, e.g. 0xFF gives 1.
        R = r / 255f;
        G = g / 255f;
        B = b / 255f;
    }

    /// <summary>
    /// Valid for 0–15; any other index throws IndexOutOfRangeException.
    /// </summary>
    public static Color16 IdxToColor(int idx) => _colors[idx];
    public static int ColorToIdx(Color16 color) => color._idx;
    /// <summary>
    /// Matches case-insensitively by lower-casing the input against the lower-case names; an
    /// unknown name throws ArgumentException.
    /// </summary>
    public static Color16 NameToColor(string name) =>
        _colors.FirstOrDefault(x => x._name == name.ToLower()) ?? throw new ArgumentException($"Unknown colour '{name}'");
    /// <summary>
    /// Mirrors the index, e.g. Blue (1) becomes LtYellow (14) and White becomes Black.
    /// </summary>
    public static Color16 InvertColor(Color16 color) => _colors[15 - color._idx];
    /// <summary>
    /// fore | back combines two colours into a text attribute, as in White | Blue.
    /// </summary>
    public static KVideo.TextAttribute operator |(Color16 fore, Color16 back) => new KVideo.TextAttribute(fore, back);

    public override string ToString() => _name;

    class IndexConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Color16);
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            writer.WriteValue(((Color16)value)._idx);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            reader.TokenType == JsonToken.Null ? null : _colors[Convert.ToInt32(reader.Value)];
    }
}
