/*
 * Decodes glTF accessor data from a GLB's JSON document into float arrays, taking bytes from the
 * embedded binary chunk, a base64 data URI or a local companion file. Read checks the accessor's
 * element type, gets bytes through View, which loads the whole buffer through Buffer, converts
 * each component with Number, then overlays any sparse values. Decoded arrays and loaded buffers
 * are cached by index. Running totals limit decoded floats to 32,000,000 and buffer bytes to 256
 * MB over the instance's lifetime. Element and Integer guard the JSON lookups and throw
 * InvalidDataException on bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace QUADENIA.MELVERIO.Importing
{
 sealed class GlbAccessors
 {
  readonly JObject document;
  readonly string source;
  readonly string package;
  /// <summary>
  /// Running totals for the whole instance; cached buffers and accessors are not counted again when
  /// requested a second time.
  /// </summary>
  long bufferBytes, valueCount;
  readonly Dictionary<int, byte[]> buffers=new Dictionary<int, byte[]>();
  readonly Dictionary<int, float[]> values=new Dictionary<int, float[]>();
  /// <summary>
  /// Without a package, the directory of source becomes the folder that external buffer files must
  /// stay within.
  /// </summary>
  internal GlbAccessors(JObject document,string source,string package){this.document=document;this.source=source;this.package=package??Path.GetDirectoryName(source);}
  internal int Count(int index){return Integer(Accessor(index),"count",0,8000000);}
  JToken Accessor(int index){return Element(document["accessors"],index,"accessor");}
  internal float[] Read(int index,int components)
  {
   var accessor=Accessor(index);
   // Maps the glTF type name to a component count, for example VEC3 to 3 and MAT4 to 16; an
   // unknown or missing type gives 0.
   int type=accessor["type"]!=null&&(string)accessor["type"]=="SCALAR"?1:accessor["type"]!=null&&(string)accessor["type"]=="VEC2"?2:accessor["type"]!=null&&(string)accessor["type"]=="VEC3"?3:accessor["type"]!=null&&(string)accessor["type"]=="VEC4"?4:accessor["type"]!=null&&(string)accessor["type"]=="MAT4"?16:0;
   // The type check comes before the cache lookup, so a cached accessor requested with the wrong
   // width still throws.
   if(type!=components)throw new InvalidDataException("Unexpected GLB accessor element type.");
   float[] cached;
   if(values.TryGetValue(index,out cached))return cached;
   int count=Count(index),componentType=Integer(accessor,"componentType",5120,5126),size=ComponentSize(componentType);
   long needed=(long)count*components;
   // The total grows before allocation; for example 1000 VEC3 elements add 3000 floats toward the
   // 32,000,000 limit.
   if((valueCount+=needed)>32000000)throw new InvalidDataException("GLB deformation accessors exceed the decoded data budget.");
   var result=new float[(int)needed];
   bool normalized=((bool?)accessor["normalized"]).GetValueOrDefault();
   // Without a bufferView the array stays all zeros, and only sparse entries below can fill it.
   if(accessor["bufferView"]!=null)
   {
    int viewIndex=(int)accessor["bufferView"],offset=Integer(accessor,"byteOffset",0,int.MaxValue,0);
    int bufferOffset,stride;
    // The element size is the component count times the component size, so a float VEC3 needs 12
    // bytes, and each element starts one stride after the previous.
    var bytes=View(viewIndex,offset,count,components*size,out bufferOffset,out stride);
    for(int i=0;i<count;i++)
     for(int c=0;c<components;c++)
      result[i*components+c]=Number(bytes,bufferOffset+i*stride+c*size,componentType,normalized);
   }
   var sparse=accessor["sparse"];
   if(sparse!=null)
   {
    // The sparse count must lie between 1 and the accessor's count.
    int sparseCount=Integer(sparse,"count",1,count);
    var indices=sparse["indices"];var valueAccessor=sparse["values"];
    // The range 5121 to 5125 still admits 5122 and 5124, hence the explicit check that follows.
    int indexType=Integer(indices,"componentType",5121,5125),indexOffset,indexStride;
    if(indexType!=5121&&indexType!=5123&&indexType!=5125)throw new InvalidDataException("Invalid GLB sparse index type.");
    var indexBytes=View((int)indices["bufferView"],Integer(indices,"byteOffset",0,int.MaxValue,0),sparseCount,ComponentSize(indexType),out indexOffset,out indexStride);
    int valueOffset,valueStride;
    var sparseBytes=View((int)valueAccessor["bufferView"],Integer(valueAccessor,"byteOffset",0,int.MaxValue,0),sparseCount,components*size,out valueOffset,out valueStride);
    int previous=-1;
    for(int item=0;item<sparseCount;item++)
    {
     double value=Number(indexBytes,indexOffset+item*indexStride,indexType,false);
     // Sparse indices must be whole numbers, strictly increasing and below count.
     if(value<=previous||value>=count||value!=Math.Truncate(value))throw new InvalidDataException("Invalid GLB sparse index.");
     int target=previous=(int)value;
     for(int c=0;c<components;c++)result[target*components+c]=Number(sparseBytes,valueOffset+item*valueStride+c*size,componentType,normalized);
    }
   }
   values.Add(index,result);
   return result;
  }
  byte[] View(int index,int relativeOffset,int count,int elementSize,out int start,out int stride)
  {
   var view=Element(document["bufferViews"],index,"buffer view");
   int offset=Integer(view,"byteOffset",0,int.MaxValue,0),length=Integer(view,"byteLength",0,int.MaxValue);
   // Stride defaults to tight packing and must be at least one element wide and at most 4096
   // bytes.
   stride=Integer(view,"byteStride",elementSize,4096,elementSize);
   var bytes=Buffer(Integer(view,"buffer",0,1023));
   // The last element needs only its own size, not a full stride: 4 elements, stride 16 and size
   // 12 need 3*16+12 = 60 bytes.
   long needed=count==0?0:(long)(count-1)*stride+elementSize;
   if(offset+(long)length>bytes.Length||relativeOffset+needed>length||relativeOffset<0)throw new InvalidDataException("GLB accessor exceeds its buffer view.");
   // Returns the whole buffer; callers read from start onward using the stride.
   start=checked(offset+relativeOffset);return bytes;
  }
  byte[] Buffer(int index)
  {
   byte[] cached;if(buffers.TryGetValue(index,out cached))return cached;
   var buffer=Element(document["buffers"],index,"buffer");int declared=Integer(buffer,"byteLength",0,256*1024*1024);
   // The declared length is charged first; lines below correct the total to the actual byte count.
   if((bufferBytes+=declared)>256L*1024*1024)throw new InvalidDataException("GLB companion buffers exceed 256 MB.");
   string uri=(string)buffer["uri"];byte[] bytes=null;
   if(uri==null)
   {
    if(index!=0)throw new InvalidDataException("Only the first GLB buffer can use the binary chunk.");
    using(var reader=new BinaryReader(File.OpenRead(source)))
    {
     // Skips the 12-byte GLB header of magic, version and total length.
     reader.ReadBytes(12);
     while(reader.BaseStream.Position+8<=reader.BaseStream.Length)
     {
      int length=reader.ReadInt32();uint type=reader.ReadUInt32();if(length<0||length>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Invalid GLB chunk length.");
      // 0x004E4942 is the GLB BIN chunk type; its length may exceed the declared length by up to 3
      // padding bytes.
      if(type==0x004E4942){if(length<declared||length>declared+3L||bufferBytes-declared+length>256L*1024*1024)throw new InvalidDataException("GLB binary length differs from its buffer declaration or exceeds the buffer budget.");bytes=reader.ReadBytes(length);break;}
      // Skips any chunk other than the binary one.
      reader.BaseStream.Seek(length,SeekOrigin.Current);
     }
    }
    if(bytes==null)throw new InvalidDataException("GLB deformation data has no binary chunk.");
   }
   else if(uri.StartsWith("data:",StringComparison.Ordinal))
   {
    int comma=uri.IndexOf(";base64,",StringComparison.Ordinal);if(comma<0||uri.Length-comma>357913957L)throw new InvalidDataException("Unsupported GLB data buffer.");
    // Estimates the decoded size as three quarters of the base64 characters after the 8-character
    // ";base64," marker, with 2 bytes of slack.
    if(bufferBytes-declared+(uri.Length-comma-8)*3L/4>256L*1024*1024+2)throw new InvalidDataException("GLB data buffers exceed the decoded byte budget.");
    try{bytes=Convert.FromBase64String(uri.Substring(comma+8));}catch(FormatException error){throw new InvalidDataException("Invalid GLB base64 buffer.",error);}
   }
   else
   {
    // Rejecting colons and rooted paths keeps URI schemes and drive paths out; the path is
    // resolved against the source file's folder.
    string path=Uri.UnescapeDataString(uri);if(path.Contains(":")||Path.IsPathRooted(path))throw new InvalidDataException("GLB animation buffers must be local package files.");
    string full=Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source),path));
    if(!LocalModelFiles.Within(full,package)||!File.Exists(full)||bufferBytes-declared+new FileInfo(full).Length>256L*1024*1024)throw new InvalidDataException("Missing, oversized or unsafe GLB animation buffer.");
    bytes=File.ReadAllBytes(full);
   }
   if(bytes.Length<declared)throw new InvalidDataException("Truncated GLB buffer.");
   // Replaces the declared length in the total with the real length, which can be larger because
   // of padding.
   bufferBytes+=bytes.Length-declared;
   if(bufferBytes>256L*1024*1024)throw new InvalidDataException("Actual GLB buffer bytes exceed 256 MB.");
   buffers.Add(index,bytes);return bytes;
  }
  internal static JToken Element(JToken array,int index,string kind)
  {
   var items=array as JArray;if(items==null||index<0||index>=items.Count)throw new InvalidDataException("Invalid GLB "+kind+" index.");return items[index];
  }
  internal static int Integer(JToken value,string name,int minimum,int maximum,int? fallback=null)
  {
   // A missing token without a fallback, or any non-integer token such as 3.0 or "3", becomes
   // long.MinValue and fails the range check.
   var token=value==null?null:value[name];long result=token==null&&fallback.HasValue?fallback.Value:token!=null&&token.Type==Newtonsoft.Json.Linq.JTokenType.Integer?(long)token:long.MinValue;
   if(result<minimum||result>maximum)throw new InvalidDataException("Invalid GLB "+name+".");return (int)result;
  }
  static int ComponentSize(int type)
  {
   // glTF component codes: 5120 and 5121 are signed and unsigned bytes, 5122 and 5123 are shorts,
   // 5125 is uint and 5126 is float.
   switch(type){case 5120:case 5121:return 1;case 5122:case 5123:return 2;case 5125:case 5126:return 4;default:throw new InvalidDataException("Unsupported GLB accessor component type.");}
  }
  static float Number(byte[] bytes,int offset,int type,bool normalized)
  {
   float value;
   switch(type)
   {
    // Signed normalization divides by 127 and clamps -128 to -1.
    case 5120:value=unchecked((sbyte)bytes[offset]);if(normalized)value=Math.Max(-1f,value/127);break;
    case 5121:value=bytes[offset];if(normalized)value/=255;break;
    case 5122:value=BitConverter.ToInt16(bytes,offset);if(normalized)value=Math.Max(-1f,value/32767);break;
    case 5123:value=BitConverter.ToUInt16(bytes,offset);if(normalized)value/=65535;break;
    case 5125:value=BitConverter.ToUInt32(bytes,offset);if(normalized)throw new InvalidDataException("GLB uint accessors cannot be normalized.");break;
    case 5126:value=BitConverter.ToSingle(bytes,offset);break;
    default:throw new InvalidDataException("Unsupported GLB component type.");
   }
   // Only the float type can produce NaN or infinity here, and those values are rejected.
   if(float.IsNaN(value)||float.IsInfinity(value))throw new InvalidDataException("A GLB accessor contains nonfinite values.");
   return value;
  }
 }
}
