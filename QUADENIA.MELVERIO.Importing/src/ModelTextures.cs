/*
 * Turns an Assimp material into an imported part and, when texture import is on, rewrites its
 * texture slots as PNG files in a textures subfolder. Colour, metallic, smoothness, emission and
 * alpha settings are read with fallbacks and then clamped. Each map conversion reads its sources
 * through Read, which takes embedded textures from the scene or files that the resolver's index
 * allows. It then repacks channels as BGRA byte arrays and writes them through Save, which returns
 * a numbered file name. Results are cached per input in converted, and the pixel and byte budgets
 * add up over the instance's lifetime, so they cover everything one instance converts.
 */
using Assimp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
namespace QUADENIA.MELVERIO.Importing;
internal sealed class ModelTextures {
    private readonly Scene scene;
    private readonly ModelImportOptions options;
    private readonly string output;
    private readonly string source;
    private readonly Action<string> warn;
    private readonly MaterialTextureResolver resolver;
    /// <summary>
    /// Running count of decoded pixels across every Read; once it passes 512 × 1024 × 1024 the read
    /// throws.
    /// </summary>
    private long totalPixels;
    /// <summary>
    /// totalBytes sums the sizes of written PNGs for Save's budget, and serial numbers the output
    /// files. converted maps a key built from the conversion kind and its inputs to the saved name;
    /// it also stores null for inputs that failed, so they are neither retried nor warned about
    /// twice.
    /// </summary>
    private long totalBytes; private int serial; private readonly Dictionary<string, string?> converted = new(StringComparer.Ordinal);
    internal ModelTextures(Scene scene, ModelImportOptions options, string output, Action<string> warn) {
        this.scene = scene;
        this.options = options;
        // Save writes here and returns only the file name, so texture names on a part are relative
        // to this folder.
        this.output = Path.Combine(output, "textures");
        this.warn = warn;
        source = Path.GetDirectoryName(options.SourcePath)!;
        Directory.CreateDirectory(this.output);
        resolver = new(scene, options, warn);
    }
    internal UnboundModelTextures.Maps Resolve(Mesh mesh, Material material, int index, bool inspect = false)
        => resolver.Resolve(mesh, material, index, inspect);
    /// <summary>
    /// Builds the part from scalar properties first, then from texture maps. When recovered is null
    /// every conversion returns null and the part keeps only its scalar values.
    /// </summary>
    internal SPTVFXImportedModelData.Part Material(Material material, UnboundModelTextures.Maps? recovered = null) {
        Vector4 surface = material.HasColorDiffuse ? material.ColorDiffuse : Vector4.One;
        var baseColor = material.GetNonTextureProperty("$clr.base"); if(baseColor!=null)surface=baseColor.GetVector4Value();
        // Opacity is folded into alpha only for non-GLB sources.
        if(!IsGlb&&material.HasOpacity)surface.W*=material.Opacity;
        // Roughness prefers the explicit factor; otherwise it is derived from shininess as
        // sqrt(2/(s+2)). Shininess 30 gives sqrt(2/32) = 0.25, so smoothness is 0.75; with neither
        // property, 0.65 gives smoothness 0.35.
        float metallic = Scalar(material,"$mat.metallicFactor",0),roughness=Scalar(material,"$mat.roughnessFactor",material.HasShininess?(float)Math.Sqrt(2/(Math.Max(0f,material.Shininess)+2)):.65f);
        // Intensity takes $mat.emissiveIntensity, then $mat.gltf.emissiveStrength, then 1, and
        // scales each channel before clamping to 0..100. For example, (1, 0.5, 0) at strength 4
        // becomes (4, 2, 0).
        Vector4 emission=material.HasColorEmissive?material.ColorEmissive:Vector4.Zero;float intensity=Scalar(material,"$mat.emissiveIntensity",Scalar(material,"$mat.gltf.emissiveStrength",1));
        // Smoothness is stored as 1 − roughness. Bit 4 is set when the options force double-sided,
        // Assimp reports two-sided, or the raw $mat.twosided property has any non-zero byte.
        var part=new SPTVFXImportedModelData.Part{Color=[(float)ModelConverter.Clamp(surface.X,0,1),(float)ModelConverter.Clamp(surface.Y,0,1),(float)ModelConverter.Clamp(surface.Z,0,1),(float)ModelConverter.Clamp(surface.W,0,1)],Metallic=(float)ModelConverter.Clamp(metallic,0,1),Smoothness=1-(float)ModelConverter.Clamp(roughness,0,1),Emission=[(float)ModelConverter.Clamp(emission.X*intensity,0,100),(float)ModelConverter.Clamp(emission.Y*intensity,0,100),(float)ModelConverter.Clamp(emission.Z*intensity,0,100)],AlphaCutoff=(float)ModelConverter.Clamp(Scalar(material,"$mat.gltf.alphaCutoff",.5f),0,1),NormalScale=1,SurfaceFlags=options.DoubleSided||material.IsTwoSided||material.GetNonTextureProperty("$mat.twosided")?.RawData.Any(b=>b!=0)==true?4:0};
        // The glTF alpha mode decides first: MASK sets bit 2 and BLEND sets bit 1. A GLB with
        // neither mode is forced opaque, while other formats blend when alpha is below 0.999 or an
        // opacity map was recovered.
        string? mode=material.GetNonTextureProperty("$mat.gltf.alphaMode")?.GetStringValue(); if(mode=="MASK")part.SurfaceFlags|=2;
            else if(mode=="BLEND")part.SurfaceFlags|=1;
            else if(IsGlb)part.Color[3]=1;
            else if(surface.W<.999f||recovered?.Opacity!=null)part.SurfaceFlags|=1;
        if(options.ImportTextures){TextureSlot? color=recovered?.Albedo,opacity=recovered?.Opacity,normal=recovered?.Normal,height=recovered?.Height,emissive=recovered?.Emission;
            // A neutral tint resets RGB to white so the albedo texture shows unmodified; an
            // opacity map then also turns on blending.
            part.AlbedoTexture=ConvertColor(color,opacity);if(recovered?.NeutralTint==true&&part.AlbedoTexture!=null){part.Color[0]=part.Color[1]=part.Color[2]=1;if(opacity!=null)part.SurfaceFlags|=1;}
            // A normal map wins; the height map is converted into normals only when no normal map
            // exists.
            part.NormalTexture=normal is not null?ConvertNormal(normal):ConvertHeight(height);
            part.NormalScale=normal is not null?(float)ModelConverter.Clamp(material.GetProperty("$tex.scale",normal.Value.TextureType,normal.Value.TextureIndex)?.GetFloatValue()??1,0,10):1;
            part.EmissionTexture=ConvertColor(emissive,null);
            // Emission starts at zero without an emissive colour, so it is set to white to keep
            // the emission texture from being multiplied to black.
            if(part.EmissionTexture!=null&&!material.HasColorEmissive)part.Emission=[1,1,1];
            part.MetallicGlossTexture=ConvertSurface(material,metallic,roughness,recovered);
            // Gathers only the slots that feed a written map, dropping height when a normal map is
            // used, to check UV sets and wrap modes.
            var slots=new[]{color,opacity,normal,normal is not null?null:height,emissive,recovered?.Metallic,recovered?.Roughness}.Where(s=>s!=null).Select(s=>s!.Value).ToArray();
            if(slots.Select(s=>s.UVIndex).Distinct().Count()>1)warn($"Material '{material.Name}' uses multiple UV sets; this import uses the base-color UV set for all maps.");
            if(slots.Any(s=>s.WrapModeU!=TextureWrapMode.Wrap||s.WrapModeV!=TextureWrapMode.Wrap))warn($"Material '{material.Name}' uses non-repeating texture edges; imported maps currently repeat.");
            if(material.GetMaterialTextureCount(TextureType.Transmission)>0||material.GetMaterialTextureCount(TextureType.Clearcoat)>0||material.GetMaterialTextureCount(TextureType.Sheen)>0)warn($"Material '{material.Name}' uses advanced shader layers; it is rendered with the standard metallic material.");}
        return part;}
    private bool IsGlb=>Path.GetExtension(options.SourcePath).Equals(".glb",StringComparison.OrdinalIgnoreCase);
    internal bool HasTextures(SPTVFXImportedModelData.Part p)=>p.AlbedoTexture!=null||p.NormalTexture!=null||p.EmissionTexture!=null||p.MetallicGlossTexture!=null;
    /// <summary>
    /// Takes the UV index of the first present slot, in albedo, normal, height, emission, opacity,
    /// metallic, roughness order, clamped to 0..7. An index of 9 gives 7, and no slots give 0.
    /// </summary>
    internal int UVChannel(UnboundModelTextures.Maps maps)=>Math.Max(0,Math.Min(7,(maps.Albedo??maps.Normal??maps.Height??maps.Emission??maps.Opacity??maps.Metallic??maps.Roughness)?.UVIndex??0));
    private static float Scalar(Material m,string key,float fallback)=>m.GetNonTextureProperty(key)?.GetFloatValue()??fallback;
    private string? ConvertColor(TextureSlot? slot,TextureSlot? opacity){
        if(slot==null&&opacity==null)return null;
        // The key combines both paths, so one colour file paired with different opacity maps gives
        // separate outputs.
        string key="color|"+slot?.FilePath+"|"+opacity?.FilePath;if(converted.TryGetValue(key,out var cached))return cached;
        using var color=Read(slot);using var alpha=Read(opacity);
        if(color==null&&alpha==null)return converted[key]=null;
        using var target=new Bitmap(color?.Width??alpha!.Width,color?.Height??alpha!.Height,PixelFormat.Format32bppArgb);
        // Without a colour map the base is opaque white, so only the opacity map shapes the
        // result.
        using(var graphics=Graphics.FromImage(target)){if(color!=null)graphics.DrawImageUnscaled(color,0,0);else graphics.Clear(Color.White);}
        // The opacity map is stretched to the colour size, and its red byte (offset 2 in BGRA)
        // scales the existing alpha. Alpha 255 with red 128 gives 255 × 128 / 255 = 128.
        if(alpha!=null){using var resized=Resize(alpha,target.Width,target.Height);var pixels=Pixels(target);var alphaPixels=Pixels(resized);for(int i=0;i<pixels.Length;i+=4)pixels[i+3]=(byte)(pixels[i+3]*alphaPixels[i+2]/255);using var packed=Packed(target.Width,target.Height,pixels);return converted[key]=Save(packed);}
        return converted[key]=Save(target);
    }
    private string? ConvertNormal(TextureSlot? slot){
        if(slot==null)return null;string key="normal|"+slot.Value.FilePath;if(converted.TryGetValue(key,out var cached))return cached;using var image=Read(slot);
        if(image==null)return converted[key]=null;var pixels=Pixels(image);
        // Moves red into alpha and fills red and blue with 255, leaving green in place. B=200,
        // G=100, R=50, A=255 becomes B=255, G=100, R=255, A=50.
        for(int i=0;i<pixels.Length;i+=4){pixels[i+3]=pixels[i+2];pixels[i+2]=255;pixels[i]=255;}
        using var packed=Packed(image.Width,image.Height,pixels);
        return converted[key]=Save(packed);
    }
    private string? ConvertHeight(TextureSlot? slot)
    {
        if (slot == null) return null; string key="height|"+slot.Value.FilePath; if (converted.TryGetValue(key, out var cached)) return cached;
        using var image=Read(slot); if (image == null) return converted[key] = null;
        using var packed=Packed(image.Width,image.Height,HeightMapNormals.Pack(Pixels(image),image.Width,image.Height,0.01f));
        // Only the first conversion of each file warns, because later calls hit the cache.
        warn($"Bump/height map '{Path.GetFileName(slot.Value.FilePath)}' was converted to tangent-space normals with approximate depth; mesh geometry is unchanged.");
        return converted[key] = Save(packed);
    }
    /// <summary>
    /// Writes metallic into red and 1 − roughness into alpha, leaving blue and green at zero. A
    /// packed map supplies metallic from blue and roughness from green, each scaled by its factor;
    /// an unpacked map's red channel is used as is. When both slots name one file it is read once
    /// and its bytes serve both. The output takes the metallic map's size, and the key includes
    /// factors and packing flags because they change the pixels. Packed green 204 with roughness 1
    /// gives alpha round(0.2 × 255) = 51.
    /// </summary>
    private string? ConvertSurface(Material material,float metallic,float roughness,UnboundModelTextures.Maps? recovered){TextureSlot? a=recovered?.Metallic,b=recovered?.Roughness;if(a==null&&b==null)return null;string key="surface|"+a?.FilePath+"|"+b?.FilePath+"|"+metallic+"|"+roughness+"|"+recovered?.MetallicPacked+"|"+recovered?.RoughnessPacked;if(converted.TryGetValue(key,out var cached))return cached;bool shared=a!=null&&b!=null&&a.Value.FilePath==b.Value.FilePath;using var metallicMap=Read(a);using var roughnessMap=shared?null:Read(b);var source=metallicMap??roughnessMap;if(source==null)return converted[key]=null;using var output=new Bitmap(source.Width,source.Height,PixelFormat.Format32bppArgb);using var left=metallicMap==null?null:Resize(metallicMap,output.Width,output.Height);using var right=roughnessMap==null?null:Resize(roughnessMap,output.Width,output.Height);var result=new byte[output.Width*output.Height*4];var leftBytes=left==null?null:Pixels(left);var rightBytes=shared?leftBytes:right==null?null:Pixels(right);for(int i=0;i<result.Length;i+=4){float metallicAmount=leftBytes!=null?leftBytes[i+(recovered!.MetallicPacked?0:2)]/255f*(recovered.MetallicPacked?metallic:1):metallic;float roughnessAmount=rightBytes!=null?rightBytes[i+(recovered!.RoughnessPacked?1:2)]/255f*(recovered.RoughnessPacked?roughness:1):roughness;result[i+2]=(byte)Math.Round(ModelConverter.Clamp(metallicAmount,0,1)*255);result[i+3]=(byte)Math.Round((1-ModelConverter.Clamp(roughnessAmount,0,1))*255);}SetPixels(output,result);return converted[key]=Save(output);}
    private Bitmap? Read(TextureSlot? slot)
    {
        if (slot == null || string.IsNullOrWhiteSpace(slot.Value.FilePath)) return null;
        string raw = slot.Value.FilePath;
        try
        {
            var embedded = scene.GetEmbeddedTexture(raw);
            Bitmap result;
            if (embedded != null)
            {
                if (embedded.IsCompressed)
                {
                    // Embedded compressed data over 32 MiB is refused before decoding.
                    if (embedded.CompressedDataSize > 32 * 1024 * 1024) throw new InvalidDataException("texture exceeds 32 MB");
                    using var bytes=new MemoryStream(embedded.CompressedData);result=Decode(bytes);
                }
                else
                {
                    CheckDimensions(embedded.Width, embedded.Height);
                    result = new Bitmap(embedded.Width, embedded.Height, PixelFormat.Format32bppArgb);
                    // Uncompressed texels are copied in B, G, R, A byte order, the layout
                    // SetPixels expects for 32bpp ARGB.
                    var pixels = new byte[embedded.Width * embedded.Height * 4];
                    for (int i = 0; i < embedded.NonCompressedData.Length; i++)
                    {
                        var p = embedded.NonCompressedData[i]; pixels[i * 4] = p.B; pixels[i * 4 + 1] = p.G; pixels[i * 4 + 2] = p.R; pixels[i * 4 + 3] = p.A;
                    }
                    SetPixels(result, pixels);
                }
            }
            else
            {
                // Disk paths are used only when the resolver's index allows them and the file
                // exists.
                string? path=resolver.Index.Allowed(raw)&&File.Exists(raw)?raw:null;
                if(path==null)throw new FileNotFoundException("not found beside the model or in the selected texture folder");
                if(new FileInfo(path).Length>32*1024*1024)throw new InvalidDataException("texture exceeds 32 MB");
                using FileStream bytes=File.OpenRead(path);result=Decode(bytes);
            }
            totalPixels += (long)result.Width * result.Height;
            if (totalPixels > 512L * 1024 * 1024) { result.Dispose(); throw new InvalidDataException("texture processing budget exceeded"); }
            return result;
        }
        catch (Exception e) when (e is ArgumentException or IOException or ExternalException)
        {
            // Reached only for argument, IO or GDI+ external errors, a missing file included.
            // InvalidDataException is none of these, so size, dimension and budget failures
            // propagate out of Read.
            warn($"Texture '{Path.GetFileName(raw.Replace('\\', '/'))}' could not be imported: {e.Message}. Material color is retained.");
            return null;
        }
    }
    private Bitmap Decode(Stream bytes)
    {
        try
        {
            using var source = Image.FromStream(bytes, false, true);
            CheckDimensions(source.Width, source.Height);
            // Redrawing into a new 32bpp ARGB bitmap detaches the result from the stream, which a
            // GDI+ image otherwise keeps using, so the caller can dispose the stream.
            return Resize(source, source.Width, source.Height);
        }
        catch (ArgumentException)
        {
            // The failed GDI+ attempt may have advanced the stream, so it is rewound before the
            // TGA decoder reads it.
            bytes.Position = 0;
            return TgaImage.Decode(bytes);
        }
    }
    private static void CheckDimensions(int width, int height)
    {
        if (width < 1 || height < 1 || width > 8192 || height > 8192) throw new InvalidDataException("texture dimensions must be at most 8192 × 8192");
    }
    private static Bitmap Resize(Image image, int width, int height)
    {
        var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(result);
        // SourceCopy writes alpha as is instead of blending onto the new bitmap's transparent
        // pixels.
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        g.DrawImage(image, 0, 0, width, height);
        return result;
    }
    private string Save(Bitmap image)
    {
        // Names count up from map-0001.png for each instance.
        string name="map-"+(++serial).ToString("D4")+".png";string path=Path.Combine(output,name);
        image.Save(path,ImageFormat.Png);long size=new FileInfo(path).Length;totalBytes+=size;
        // Checked after writing, against a 32 MiB per-file limit and a 512 MiB cumulative limit.
        if(size>32L*1024*1024||totalBytes>512L*1024*1024)throw new InvalidDataException("Prepared textures exceed the model texture budget.");
        return name;
    }
    private static byte[] Pixels(Bitmap image)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Rows are copied one at a time because Stride can include padding; the result is tightly
        // packed at width × 4 bytes per row.
        try { var bytes = new byte[image.Width * image.Height * 4]; for (int y = 0; y < image.Height; y++) Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bytes, y * image.Width * 4, image.Width * 4); return bytes; }
        finally { image.UnlockBits(data); }
    }
    /// <summary>
    /// Repacked channels go into a bitmap no Graphics has drawn on: GDI+ on Linux (libgdiplus)
    /// keeps drawn bitmaps premultiplied, which would round colour under partial alpha.
    /// </summary>
    private static Bitmap Packed(int width, int height, byte[] bytes)
    {
        var result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        SetPixels(result, bytes);
        return result;
    }
    private static void SetPixels(Bitmap image, byte[] bytes)
    {
        var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // Mirror of Pixels; bytes must hold width × height × 4 values.
        try { for (int y = 0; y < image.Height; y++) Marshal.Copy(bytes, y * image.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), image.Width * 4); }
        finally { image.UnlockBits(data); }
    }
}
