// Stands in for AssimpNet's Material, MaterialProperty and TextureSlot: a material is libassimp's
// list of keyed properties (aiMaterialProperty: key, texture semantic, texture index, type, raw
// bytes); the typed members read and write those same properties, so an imported material exports
// as it came and a material built in code exports with the keys libassimp's exporters read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Assimp
{
    /// <summary>aiTextureType; Roughness is aiTextureType_DIFFUSE_ROUGHNESS.</summary>
    public enum TextureType
    {
        None = 0, Diffuse = 1, Specular = 2, Ambient = 3, Emissive = 4, Height = 5, Normals = 6, Shininess = 7, Opacity = 8,
        Displacement = 9, Lightmap = 10, Reflection = 11, BaseColor = 12, NormalCamera = 13, EmissionColor = 14, Metalness = 15,
        Roughness = 16, AmbientOcclusion = 17, Unknown = 18, Sheen = 19, Clearcoat = 20, Transmission = 21
    }

    public enum TextureMapping { FromUV = 0, Sphere = 1, Cylinder = 2, Box = 3, Plane = 4, Unknown = 5 }
    public enum TextureOperation { Multiply = 0, Add = 1, Subtract = 2, Divide = 3, SmoothAdd = 4, SignedAdd = 5 }
    public enum TextureWrapMode { Wrap = 0, Clamp = 1, Mirror = 2, Decal = 3 }
    /// <summary>aiPropertyTypeInfo.</summary>
    public enum PropertyType { Float = 1, Double = 2, String = 3, Integer = 4, Buffer = 5 }

    public struct TextureSlot
    {
        public string FilePath;
        public TextureType TextureType;
        public int TextureIndex;
        public TextureMapping Mapping;
        public int UVIndex;
        public float BlendFactor;
        public TextureOperation Operation;
        public TextureWrapMode WrapModeU;
        public TextureWrapMode WrapModeV;
        public int Flags;

        public TextureSlot(string filePath, TextureType typeSemantic, int texIndex, TextureMapping mapping, int uvIndex, float blendFactor,
            TextureOperation texOp, TextureWrapMode wrapModeU, TextureWrapMode wrapModeV, int flags)
        {
            FilePath = filePath; TextureType = typeSemantic; TextureIndex = texIndex; Mapping = mapping; UVIndex = uvIndex;
            BlendFactor = blendFactor; Operation = texOp; WrapModeU = wrapModeU; WrapModeV = wrapModeV; Flags = flags;
        }
    }

    public sealed class MaterialProperty
    {
        public MaterialProperty(string name, PropertyType type, TextureType textureType, int textureIndex, byte[] rawData)
        {
            Name = name; PropertyType = type; TextureType = textureType; TextureIndex = textureIndex; RawData = rawData;
        }
        public string Name { get; }
        public PropertyType PropertyType { get; }
        public TextureType TextureType { get; }
        public int TextureIndex { get; }
        public byte[] RawData { get; }

        public float GetFloatValue() => PropertyType switch
        {
            PropertyType.Double when RawData.Length >= 8 => (float)BitConverter.ToDouble(RawData, 0),
            PropertyType.Integer when RawData.Length >= 4 => BitConverter.ToInt32(RawData, 0),
            _ => RawData.Length >= 4 ? BitConverter.ToSingle(RawData, 0) : 0f
        };

        public int GetIntegerValue() => PropertyType switch
        {
            PropertyType.Float when RawData.Length >= 4 => (int)BitConverter.ToSingle(RawData, 0),
            PropertyType.Double when RawData.Length >= 8 => (int)BitConverter.ToDouble(RawData, 0),
            _ => RawData.Length >= 4 ? BitConverter.ToInt32(RawData, 0) : RawData.Length > 0 ? RawData[0] : 0
        };

        public bool GetBooleanValue() => GetIntegerValue() != 0;

        /// <summary>A string property is stored as aiString is: a 32-bit length, the UTF-8 bytes and a terminating zero.</summary>
        public string GetStringValue()
        {
            if (PropertyType != PropertyType.String || RawData.Length < 4) return null;
            int length = Math.Min(BitConverter.ToInt32(RawData, 0), RawData.Length - 4);
            return Encoding.UTF8.GetString(RawData, 4, Math.Max(0, length));
        }

        /// <summary>A colour: four components, or three with alpha 1.</summary>
        public Vector4 GetVector4Value()
        {
            int size = PropertyType == PropertyType.Double ? 8 : 4;
            float Component(int i, float fallback) => RawData.Length < (i + 1) * size ? fallback : size == 8 ? (float)BitConverter.ToDouble(RawData, i * 8) : BitConverter.ToSingle(RawData, i * 4);
            return new Vector4(Component(0, 0), Component(1, 0), Component(2, 0), Component(3, 1));
        }

        internal static byte[] StringData(string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value ?? "");
            if (text.Length > 1023) Array.Resize(ref text, 1023);
            byte[] data = new byte[text.Length + 5];
            BitConverter.GetBytes(text.Length).CopyTo(data, 0);
            text.CopyTo(data, 4);
            return data;
        }

        internal static byte[] FloatData(params float[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    }

    public sealed class Material
    {
        private const string NameKey = "?mat.name", DiffuseKey = "$clr.diffuse", EmissiveKey = "$clr.emissive", OpacityKey = "$mat.opacity",
            ShininessKey = "$mat.shininess", TwoSidedKey = "$mat.twosided", FileKey = "$tex.file";
        private readonly List<MaterialProperty> properties = new List<MaterialProperty>();

        public IReadOnlyList<MaterialProperty> Properties => properties;
        public int PropertyCount => properties.Count;

        public string Name
        {
            get => GetNonTextureProperty(NameKey)?.GetStringValue() ?? "";
            set => AddProperty(new MaterialProperty(NameKey, PropertyType.String, TextureType.None, 0, MaterialProperty.StringData(value)));
        }
        public bool HasColorDiffuse => GetNonTextureProperty(DiffuseKey) != null;
        public Vector4 ColorDiffuse
        {
            get => GetNonTextureProperty(DiffuseKey)?.GetVector4Value() ?? Vector4.Zero;
            set => AddProperty(new MaterialProperty(DiffuseKey, PropertyType.Float, TextureType.None, 0, MaterialProperty.FloatData(value.X, value.Y, value.Z, value.W)));
        }
        public bool HasColorEmissive => GetNonTextureProperty(EmissiveKey) != null;
        /// <summary>
        /// ColorEmissive, Opacity, Shininess and IsTwoSided have getters only in this stub, unlike
        /// AssimpNet, where each also has a setter that stores the matching property. A material
        /// built in code here can therefore carry only a name, a diffuse colour and a diffuse
        /// texture through these typed members.
        /// </summary>
        public Vector4 ColorEmissive => GetNonTextureProperty(EmissiveKey)?.GetVector4Value() ?? Vector4.Zero;
        public bool HasOpacity => GetNonTextureProperty(OpacityKey) != null;
        public float Opacity => GetNonTextureProperty(OpacityKey)?.GetFloatValue() ?? 1f;
        public bool HasShininess => GetNonTextureProperty(ShininessKey) != null;
        public float Shininess => GetNonTextureProperty(ShininessKey)?.GetFloatValue() ?? 0f;
        public bool IsTwoSided => GetNonTextureProperty(TwoSidedKey)?.GetBooleanValue() ?? false;

        public TextureSlot TextureDiffuse
        {
            get => Slot(TextureType.Diffuse, 0) ?? default;
            set => AddTexture(value);
        }

        /// <summary>Adds a property, replacing one with the same key, semantic and index.</summary>
        public void AddProperty(MaterialProperty property)
        {
            int at = properties.FindIndex(p => p.Name == property.Name && p.TextureType == property.TextureType && p.TextureIndex == property.TextureIndex);
            if (at >= 0) properties[at] = property; else properties.Add(property);
        }

        public MaterialProperty GetProperty(string key, TextureType textureType, int textureIndex)
            => properties.Find(p => p.Name == key && p.TextureType == textureType && p.TextureIndex == textureIndex);

        public MaterialProperty GetNonTextureProperty(string key) => GetProperty(key, TextureType.None, 0);

        public int GetMaterialTextureCount(TextureType type) => properties.Count(p => p.Name == FileKey && p.TextureType == type);

        public TextureSlot[] GetAllMaterialTextures()
            => properties.Where(p => p.Name == FileKey).Select(p => Slot(p.TextureType, p.TextureIndex).Value).ToArray();

        private TextureSlot? Slot(TextureType type, int index)
        {
            MaterialProperty file = GetProperty(FileKey, type, index);
            if (file == null) return null;
            int Integer(string key, int fallback) => GetProperty(key, type, index)?.GetIntegerValue() ?? fallback;
            return new TextureSlot(file.GetStringValue(), type, index, (TextureMapping)Integer("$tex.mapping", 0), Integer("$tex.uvwsrc", 0),
                GetProperty("$tex.blend", type, index)?.GetFloatValue() ?? 1f, (TextureOperation)Integer("$tex.op", 0),
                (TextureWrapMode)Integer("$tex.mapmodeu", 0), (TextureWrapMode)Integer("$tex.mapmodev", 0), Integer("$tex.flags", 0));
        }

        private void AddTexture(TextureSlot slot)
        {
            TextureType type = slot.TextureType;
            int index = slot.TextureIndex;
            MaterialProperty Integer(string key, int value) => new MaterialProperty(key, PropertyType.Integer, type, index, BitConverter.GetBytes(value));
            AddProperty(new MaterialProperty(FileKey, PropertyType.String, type, index, MaterialProperty.StringData(slot.FilePath)));
            AddProperty(Integer("$tex.mapping", (int)slot.Mapping));
            AddProperty(Integer("$tex.uvwsrc", slot.UVIndex));
            AddProperty(new MaterialProperty("$tex.blend", PropertyType.Float, type, index, MaterialProperty.FloatData(slot.BlendFactor)));
            AddProperty(Integer("$tex.op", (int)slot.Operation));
            AddProperty(Integer("$tex.mapmodeu", (int)slot.WrapModeU));
            AddProperty(Integer("$tex.mapmodev", (int)slot.WrapModeV));
            AddProperty(Integer("$tex.flags", slot.Flags));
        }
    }
}
