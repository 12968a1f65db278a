// Stands in for the AssimpNet API (AssimpContext, IOSystem/IOStream, PostProcessSteps, Configs)
// over Debian's native libassimp (libassimp5, libassimp.so.5): the work is done by the C API
// (aiImportFileExWithProperties, aiExportSceneEx); this file marshals its aiScene structures
// (layouts as in libassimp-dev's headers on 64-bit) to and from the managed classes in Scene.cs and
// Material.cs, and routes libassimp's file callbacks (aiFileIO/aiFile) through an IOSystem.
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Assimp.Configs;

namespace Assimp
{
    /// <summary>
    /// Imitates AssimpNet's importer and exporter on top of the native libassimp C API. ImportFile
    /// first fills a native property store from the configs given to SetConfig. If an IOSystem is
    /// set, it also builds an aiFileIO table whose callbacks reach that system through a GCHandle.
    /// It then copies libassimp's aiScene into managed objects and releases the native scene.
    /// ExportFile builds the managed scene in NativeScene memory, calls the exporter and then
    /// rewrites FBX output. The property store, the callback table and the handles of a call are
    /// freed once the call returns.
    /// </summary>
    [Flags]
    public enum PostProcessSteps
    {
        /// <summary>
        /// Only seven of AssimpNet's post-process flags exist here, with libassimp's aiProcess bit
        /// values; AssimpNet's enum has many more members.
        /// </summary>
        None = 0,
        Triangulate = 0x8,
        GenerateSmoothNormals = 0x40,
        ValidateDataStructure = 0x400,
        SortByPrimitiveType = 0x8000,
        TransformUVCoords = 0x80000,
        GlobalScale = 0x8000000,
        ForceGenerateNormals = 0x20000000
    }

    public sealed class AssimpContext : IDisposable
    {
        private readonly Dictionary<string, PropertyConfig> configs = new Dictionary<string, PropertyConfig>(StringComparer.Ordinal);
        private IOSystem ioSystem;

        /// <summary>Every file libassimp opens while importing goes through this IOSystem.</summary>
        public void SetIOSystem(IOSystem system) { ioSystem = system; }
        public void SetConfig(PropertyConfig config) { configs[config.Name] = config; }

        public Scene ImportFile(string file) => ImportFile(file, PostProcessSteps.None);

        /// <summary>Reads a model through libassimp and copies it into managed objects; a file libassimp cannot read throws InvalidDataException with its reason.</summary>
        public unsafe Scene ImportFile(string file, PostProcessSteps steps)
        {
            IntPtr store = Native.aiCreatePropertyStore();
            Native.AiFileIO* io = null;
            GCHandle handle = default;
            try
            {
                foreach (PropertyConfig config in configs.Values) config.Apply(store);
                if (ioSystem != null)
                {
                    handle = GCHandle.Alloc(ioSystem);
                    io = (Native.AiFileIO*)NativeMemory.AllocZeroed((nuint)sizeof(Native.AiFileIO));
                    io->OpenProc = &NativeFiles.Open;
                    io->CloseProc = &NativeFiles.Close;
                    io->UserData = GCHandle.ToIntPtr(handle);
                }
                Native.AiScene* scene = Native.aiImportFileExWithProperties(file, (uint)steps, io, store);
                // AssimpNet throws AssimpException on a failed import; this stub throws
                // InvalidDataException instead, with libassimp's error string in the message.
                if (scene == null) throw new InvalidDataException("Error importing file: " + Marshal.PtrToStringUTF8(Native.aiGetErrorString()));
                try { return Native.ToManaged(scene); }
                finally { Native.aiReleaseImport(scene); }
            }
            finally
            {
                Native.aiReleasePropertyStore(store);
                if (io != null) { ioSystem.CloseAllFiles(); NativeMemory.Free(io); }
                if (handle.IsAllocated) handle.Free();
            }
        }

        /// <summary>
        /// Writes a managed scene with one of libassimp's exporters ("fbx", "fbxa", ...): the scene
        /// is laid out as native aiScene memory for the call and freed afterwards.
        /// </summary>
        public bool ExportFile(Scene scene, string fileName, string exportFormatId)
        {
            if (scene == null || string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(exportFormatId)) return false;
            // The FBX exporter of libassimp 5.2.5 writes a key's time as if it were in seconds
            // (the clip's length it does divide by TicksPerSecond), so key times go to it in seconds.
            using (NativeScene native = new NativeScene(exportFormatId.StartsWith("fbx", StringComparison.Ordinal)))
            {
                unsafe { if (Native.aiExportSceneEx(native.Build(scene), exportFormatId, fileName, null, 0) != 0) return false; }
            }
            // AssimpNet returns the file as libassimp wrote it; this stub patches binary and ASCII
            // FBX output afterwards, so files written here can differ from AssimpNet's byte for
            // byte.
            if (exportFormatId == "fbx") AddNullRecords(fileName);
            if (exportFormatId == "fbxa") TrimContentPadding(fileName);
            return true;
        }

        /// <summary>
        /// libassimp 5.2.5's ASCII FBX writer ends the base64 text of embedded content whose length
        /// is a multiple of three with "====" where no padding belongs; its reader then decodes
        /// into too small a buffer and the process dies (heap corruption). The stray padding is
        /// removed here. Latin-1 reads and writes the file byte for byte.
        /// </summary>
        private static void TrimContentPadding(string fileName)
        {
            string text = File.ReadAllText(fileName, Encoding.Latin1);
            string fixedText = Regex.Replace(text, "(\\bContent: \"[A-Za-z0-9+/]*)====(\")", "$1$2");
            if (!ReferenceEquals(text, fixedText)) File.WriteAllText(fileName, fixedText, Encoding.Latin1);
        }

        /// <summary>
        /// Debian's libassimp 5.2.5 writes binary FBX (version 7500, 64-bit offsets) without the
        /// 25-byte null record that must close every nested node list, so its own reader rejects
        /// the file ("block offset is out of range"). The records are put back here, and each
        /// node's end offset moved to match; a file that has them is rewritten unchanged. The
        /// writer gives AnimationLayer and References an empty child list even without children
        /// (its ASCII output shows "{ }"), and the reader needs it to take the animation.
        /// </summary>
        private static void AddNullRecords(string fileName)
        {
            byte[] data = File.ReadAllBytes(fileName);
            if (data.Length < 27 || !data.AsSpan(0, 18).SequenceEqual("Kaydara FBX Binary"u8) || BitConverter.ToUInt32(data, 23) < 7500) return;
            using (MemoryStream output = new MemoryStream(data.Length + 65536))
            {
                output.Write(data, 0, 27);
                int at = 27;
                while (at + 25 <= data.Length && BitConverter.ToUInt64(data, at) != 0) at = CopyNode(data, at, output);
                output.Write(data, at, data.Length - at);
                File.WriteAllBytes(fileName, output.ToArray());
            }
        }

        /// <summary>Copies the node at 'at' and its children, closing a child list with a null record; returns where the source node ends.</summary>
        private static int CopyNode(byte[] data, int at, MemoryStream output)
        {
            int end = checked((int)BitConverter.ToUInt64(data, at)), header = checked(25 + data[at + 24] + (int)BitConverter.ToUInt64(data, at + 16));
            if (end < at + header || end > data.Length) throw new InvalidDataException("The exported FBX file is malformed.");
            long start = output.Position;
            output.Write(data, at, header);
            int child = at + header;
            string name = Encoding.ASCII.GetString(data, at + 25, data[at + 24]);
            bool nested = child < end || name == "AnimationLayer" || name == "References";
            while (child < end && !(child + 25 == end && data.AsSpan(child, 25).IndexOfAnyExcept((byte)0) < 0)) child = CopyNode(data, child, output);
            if (nested) output.Write(new byte[25], 0, 25);
            long finish = output.Position;
            output.Position = start;
            output.Write(BitConverter.GetBytes((ulong)finish), 0, 8);
            output.Position = finish;
            return end;
        }

        public void Dispose() { configs.Clear(); ioSystem = null; }
    }

    public enum FileIOMode { Read, Write, ReadBinary, WriteBinary, ReadText, WriteText }
    public enum Origin { Set = 0, Current = 1, End = 2 }
    public enum ReturnCode { Success = 0, Failure = -1, OutOfMemory = -3 }

    /// <summary>The file access libassimp uses while importing; OpenFile returns null to refuse a file.</summary>
    public abstract class IOSystem : IDisposable
    {
        /// <summary>Streams opened by libassimp's callbacks and not yet closed, by their native aiFile.</summary>
        internal readonly Dictionary<IntPtr, IOStream> nativeFiles = new Dictionary<IntPtr, IOStream>();

        public abstract IOStream OpenFile(string pathToFile, FileIOMode fileMode);
        public virtual void CloseFile(IOStream stream) { stream?.Dispose(); }

        /// <summary>Closes every stream libassimp opened through this system and left open.</summary>
        public virtual void CloseAllFiles()
        {
            foreach (IntPtr file in new List<IntPtr>(nativeFiles.Keys)) NativeFiles.Release(this, file);
        }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { if (disposing) CloseAllFiles(); }
    }

    public abstract class IOStream : IDisposable
    {
        protected IOStream(string pathToFile, FileIOMode fileMode) { PathToFile = pathToFile; FileMode = fileMode; }
        public string PathToFile { get; }
        public FileIOMode FileMode { get; }
        public abstract bool IsValid { get; }
        public abstract long Write(byte[] dataToWrite, long count);
        public abstract long Read(byte[] dataRead, long count);
        public abstract ReturnCode Seek(long offset, Origin seekOrigin);
        public abstract long GetPosition();
        public abstract long GetFileSize();
        public abstract void Flush();
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>An IOStream over a file on disk; IsValid is false when it could not be opened.</summary>
    public class FileIOStream : IOStream
    {
        private readonly FileStream stream;

        public FileIOStream(string pathToFile, FileIOMode fileMode) : base(pathToFile, fileMode)
        {
            bool write = fileMode == FileIOMode.Write || fileMode == FileIOMode.WriteBinary || fileMode == FileIOMode.WriteText;
            try { stream = write ? new FileStream(pathToFile, System.IO.FileMode.Create, FileAccess.Write) : new FileStream(pathToFile, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is NotSupportedException) { stream = null; }
        }

        public override bool IsValid => stream != null;
        public override long Write(byte[] dataToWrite, long count) { if (stream == null || !stream.CanWrite) return 0; stream.Write(dataToWrite, 0, (int)count); return count; }
        public override long Read(byte[] dataRead, long count)
        {
            if (stream == null || !stream.CanRead) return 0;
            long total = 0;
            for (int read; total < count && (read = stream.Read(dataRead, (int)total, (int)(count - total))) > 0;) total += read;
            return total;
        }
        public override ReturnCode Seek(long offset, Origin seekOrigin)
        {
            if (stream == null) return ReturnCode.Failure;
            long target = (seekOrigin == Origin.Set ? 0 : seekOrigin == Origin.Current ? stream.Position : stream.Length) + offset;
            if (target < 0 || (!stream.CanWrite && target > stream.Length)) return ReturnCode.Failure;
            stream.Position = target;
            return ReturnCode.Success;
        }
        public override long GetPosition() => stream?.Position ?? -1;
        public override long GetFileSize() => stream?.Length ?? 0;
        public override void Flush() { stream?.Flush(); }
        protected override void Dispose(bool disposing) { if (disposing) stream?.Dispose(); }
    }

    /// <summary>libassimp's aiFileIO/aiFile callbacks, forwarding to the IOSystem and its IOStreams.</summary>
    internal static unsafe class NativeFiles
    {
        private static IOSystem SystemOf(Native.AiFileIO* io) => (IOSystem)GCHandle.FromIntPtr(io->UserData).Target;
        private static IOStream Stream(Native.AiFile* file) => (IOStream)GCHandle.FromIntPtr(file->UserData).Target;

        [UnmanagedCallersOnly]
        internal static Native.AiFile* Open(Native.AiFileIO* io, byte* path, byte* mode)
        {
            try
            {
                IOSystem system = SystemOf(io);
                string text = Marshal.PtrToStringUTF8((IntPtr)mode) ?? "rb";
                bool binary = text.Contains('b'), plain = !binary && !text.Contains('t');
                FileIOMode fileMode = text.Contains('w') || text.Contains('a')
                    ? (binary ? FileIOMode.WriteBinary : plain ? FileIOMode.Write : FileIOMode.WriteText)
                    : (binary ? FileIOMode.ReadBinary : plain ? FileIOMode.Read : FileIOMode.ReadText);
                IOStream stream = system.OpenFile(Marshal.PtrToStringUTF8((IntPtr)path), fileMode);
                if (stream == null) return null;
                if (!stream.IsValid) { system.CloseFile(stream); return null; }
                Native.AiFile* file = (Native.AiFile*)NativeMemory.AllocZeroed((nuint)sizeof(Native.AiFile));
                file->ReadProc = &Read; file->WriteProc = &Write; file->TellProc = &Tell; file->FileSizeProc = &Size;
                file->SeekProc = &Seek; file->FlushProc = &Flush;
                file->UserData = GCHandle.ToIntPtr(GCHandle.Alloc(stream));
                system.nativeFiles.Add((IntPtr)file, stream);
                return file;
            }
            catch (Exception) { return null; }
        }

        [UnmanagedCallersOnly]
        internal static void Close(Native.AiFileIO* io, Native.AiFile* file)
        {
            try { Release(SystemOf(io), (IntPtr)file); } catch (Exception) { }
        }

        internal static void Release(IOSystem system, IntPtr handle)
        {
            if (!system.nativeFiles.Remove(handle, out IOStream stream)) return;
            Native.AiFile* file = (Native.AiFile*)handle;
            GCHandle.FromIntPtr(file->UserData).Free();
            NativeMemory.Free(file);
            system.CloseFile(stream);
        }

        [UnmanagedCallersOnly]
        private static nuint Read(Native.AiFile* file, byte* buffer, nuint size, nuint count)
        {
            try
            {
                if (size == 0 || count == 0) return 0;
                byte[] data = new byte[checked((long)(size * count))];
                long read = Stream(file).Read(data, data.Length);
                Marshal.Copy(data, 0, (IntPtr)buffer, (int)read);
                return (nuint)read / size;
            }
            catch (Exception) { return 0; }
        }

        [UnmanagedCallersOnly]
        private static nuint Write(Native.AiFile* file, byte* buffer, nuint size, nuint count)
        {
            try
            {
                if (size == 0 || count == 0) return 0;
                byte[] data = new byte[checked((long)(size * count))];
                Marshal.Copy((IntPtr)buffer, data, 0, data.Length);
                return (nuint)Stream(file).Write(data, data.Length) / size;
            }
            catch (Exception) { return 0; }
        }

        [UnmanagedCallersOnly]
        private static nuint Tell(Native.AiFile* file) { try { return (nuint)Stream(file).GetPosition(); } catch (Exception) { return 0; } }

        [UnmanagedCallersOnly]
        private static nuint Size(Native.AiFile* file) { try { return (nuint)Stream(file).GetFileSize(); } catch (Exception) { return 0; } }

        // The offset is a size_t: a negative move from the current position arrives wrapped, and
        // reads back as negative.
        [UnmanagedCallersOnly]
        private static int Seek(Native.AiFile* file, nuint offset, int origin) { try { return (int)Stream(file).Seek((long)offset, (Origin)origin); } catch (Exception) { return -1; } }

        [UnmanagedCallersOnly]
        private static void Flush(Native.AiFile* file) { try { Stream(file).Flush(); } catch (Exception) { } }
    }

    /// <summary>libassimp's C API and the structures it hands over (64-bit layouts of libassimp-dev 5.2).</summary>
    internal static unsafe class Native
    {
        private const string Library = "libassimp.so.5";

        [DllImport(Library)] internal static extern AiScene* aiImportFileExWithProperties([MarshalAs(UnmanagedType.LPUTF8Str)] string file, uint flags, AiFileIO* io, IntPtr properties);
        [DllImport(Library)] internal static extern void aiReleaseImport(AiScene* scene);
        [DllImport(Library)] internal static extern IntPtr aiGetErrorString();
        [DllImport(Library)] internal static extern IntPtr aiCreatePropertyStore();
        [DllImport(Library)] internal static extern void aiReleasePropertyStore(IntPtr store);
        [DllImport(Library)] internal static extern void aiSetImportPropertyInteger(IntPtr store, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, int value);
        [DllImport(Library)] internal static extern int aiExportSceneEx(AiScene* scene, [MarshalAs(UnmanagedType.LPUTF8Str)] string formatId, [MarshalAs(UnmanagedType.LPUTF8Str)] string file, AiFileIO* io, uint preprocessing);

        internal const int MaxLength = 1024;

        internal struct AiString { public uint Length; public fixed byte Data[MaxLength]; }
        internal struct AiQuaternion { public float W, X, Y, Z; }
        internal struct AiFace { public uint NumIndices; public uint* Indices; }
        internal struct AiVertexWeight { public uint VertexId; public float Weight; }
        internal struct AiVectorKey { public double Time; public Vector3 Value; }
        internal struct AiQuatKey { public double Time; public AiQuaternion Value; }
        internal struct AiMeshMorphKey { public double Time; public uint* Values; public double* Weights; public uint NumValuesAndWeights; }

        internal struct AiNode
        {
            public AiString Name; public Matrix4x4 Transformation; public AiNode* Parent;
            public uint NumChildren; public AiNode** Children; public uint NumMeshes; public uint* Meshes; public void* MetaData;
        }

        internal struct AiScene
        {
            public uint Flags; public AiNode* RootNode;
            public uint NumMeshes; public AiMesh** Meshes;
            public uint NumMaterials; public AiMaterial** Materials;
            public uint NumAnimations; public AiAnimation** Animations;
            public uint NumTextures; public AiTexture** Textures;
            public uint NumLights; public void** Lights;
            public uint NumCameras; public void** Cameras;
            public void* MetaData; public AiString Name;
            public uint NumSkeletons; public void** Skeletons; public void* Private;
        }

        // Pointer arrays (mColors[8], mTextureCoords[8]) are fixed buffers of 64-bit addresses.
        internal struct AiMesh
        {
            public uint PrimitiveTypes, NumVertices, NumFaces;
            public Vector3* Vertices, Normals, Tangents, Bitangents;
            public fixed long Colors[Mesh.Channels];
            public fixed long TextureCoords[Mesh.Channels];
            public fixed uint NumUVComponents[Mesh.Channels];
            public AiFace* Faces; public uint NumBones; public AiBone** Bones; public uint MaterialIndex; public AiString Name;
            public uint NumAnimMeshes; public AiAnimMesh** AnimMeshes; public uint Method;
            public Vector3 AabbMin, AabbMax; public void* TextureCoordsNames;
        }

        internal struct AiBone { public AiString Name; public uint NumWeights; public AiNode* Armature; public AiNode* Node; public AiVertexWeight* Weights; public Matrix4x4 OffsetMatrix; }

        internal struct AiAnimMesh
        {
            public AiString Name; public Vector3* Vertices, Normals, Tangents, Bitangents;
            public fixed long Colors[Mesh.Channels];
            public fixed long TextureCoords[Mesh.Channels];
            public uint NumVertices; public float Weight;
        }

        internal struct AiTexture { public uint Width, Height; public fixed byte FormatHint[9]; public Texel* Data; public AiString Filename; }
        internal struct AiMaterialProperty { public AiString Key; public uint Semantic, Index, DataLength; public int Type; public byte* Data; }
        internal struct AiMaterial { public AiMaterialProperty** Properties; public uint NumProperties, NumAllocated; }

        internal struct AiNodeAnim
        {
            public AiString NodeName; public uint NumPositionKeys; public AiVectorKey* PositionKeys; public uint NumRotationKeys; public AiQuatKey* RotationKeys;
            public uint NumScalingKeys; public AiVectorKey* ScalingKeys; public int PreState, PostState;
        }

        internal struct AiMeshMorphAnim { public AiString Name; public uint NumKeys; public AiMeshMorphKey* Keys; }

        internal struct AiAnimation
        {
            public AiString Name; public double Duration, TicksPerSecond;
            public uint NumChannels; public AiNodeAnim** Channels; public uint NumMeshChannels; public void** MeshChannels;
            public uint NumMorphMeshChannels; public AiMeshMorphAnim** MorphMeshChannels;
        }

        internal struct AiFile
        {
            public delegate* unmanaged<AiFile*, byte*, nuint, nuint, nuint> ReadProc;
            public delegate* unmanaged<AiFile*, byte*, nuint, nuint, nuint> WriteProc;
            public delegate* unmanaged<AiFile*, nuint> TellProc;
            public delegate* unmanaged<AiFile*, nuint> FileSizeProc;
            public delegate* unmanaged<AiFile*, nuint, int, int> SeekProc;
            public delegate* unmanaged<AiFile*, void> FlushProc;
            public IntPtr UserData;
        }

        internal struct AiFileIO
        {
            public delegate* unmanaged<AiFileIO*, byte*, byte*, AiFile*> OpenProc;
            public delegate* unmanaged<AiFileIO*, AiFile*, void> CloseProc;
            public IntPtr UserData;
        }

        internal static string Text(AiString* value) => Encoding.UTF8.GetString(value->Data, (int)Math.Min(value->Length, MaxLength - 1));

        private static T[] Array<T>(T* items, uint count) where T : unmanaged => items == null ? System.Array.Empty<T>() : new ReadOnlySpan<T>(items, (int)count).ToArray();

        internal static Scene ToManaged(AiScene* source)
        {
            // Lights and cameras are only counted here, and scene metadata and skeletons are not
            // read; AssimpNet copies lights and cameras into the scene's Lights and Cameras lists
            // and reads scene metadata.
            Scene scene = new Scene { CameraCount = (int)source->NumCameras, LightCount = (int)source->NumLights };
            for (uint i = 0; i < source->NumMaterials; i++) scene.Materials.Add(ToManaged(source->Materials[i]));
            for (uint i = 0; i < source->NumMeshes; i++) scene.Meshes.Add(ToManaged(source->Meshes[i]));
            for (uint i = 0; i < source->NumTextures; i++) scene.Textures.Add(ToManaged(source->Textures[i]));
            for (uint i = 0; i < source->NumAnimations; i++) scene.Animations.Add(ToManaged(source->Animations[i]));
            if (source->RootNode != null) scene.RootNode = ToManaged(source->RootNode);
            return scene;
        }

        private static Node ToManaged(AiNode* source)
        {
            // Node metadata is not read, while AssimpNet fills a node's Metadata from it.
            Node node = new Node(Text(&source->Name)) { Transform = source->Transformation };
            node.MeshIndices.AddRange(System.Array.ConvertAll(Array(source->Meshes, source->NumMeshes), i => (int)i));
            for (uint i = 0; i < source->NumChildren; i++) node.Children.Add(ToManaged(source->Children[i]));
            return node;
        }

        private static Material ToManaged(AiMaterial* source)
        {
            Material material = new Material();
            for (uint i = 0; i < source->NumProperties; i++)
            {
                AiMaterialProperty* p = source->Properties[i];
                material.AddProperty(new MaterialProperty(Text(&p->Key), (PropertyType)p->Type, (TextureType)p->Semantic, (int)p->Index, Array(p->Data, p->DataLength)));
            }
            return material;
        }

        private static Mesh ToManaged(AiMesh* source)
        {
            Mesh mesh = new Mesh(Text(&source->Name), (PrimitiveType)source->PrimitiveTypes) { MaterialIndex = (int)source->MaterialIndex };
            uint count = source->NumVertices;
            mesh.Vertices.AddRange(Array(source->Vertices, count));
            mesh.Normals.AddRange(Array(source->Normals, count));
            mesh.Tangents.AddRange(Array(source->Tangents, count));
            mesh.BiTangents.AddRange(Array(source->Bitangents, count));
            for (int c = 0; c < Mesh.Channels; c++)
            {
                mesh.VertexColorChannels[c].AddRange(Array((Vector4*)source->Colors[c], count));
                mesh.TextureCoordinateChannels[c].AddRange(Array((Vector3*)source->TextureCoords[c], count));
                mesh.UVComponentCount[c] = (int)source->NumUVComponents[c];
            }
            for (uint f = 0; f < source->NumFaces; f++)
                mesh.Faces.Add(new Face(System.Array.ConvertAll(Array(source->Faces[f].Indices, source->Faces[f].NumIndices), i => (int)i)));
            for (uint b = 0; b < source->NumBones; b++)
            {
                AiBone* bone = source->Bones[b];
                Bone item = new Bone { Name = Text(&bone->Name), OffsetMatrix = bone->OffsetMatrix };
                foreach (AiVertexWeight weight in Array(bone->Weights, bone->NumWeights)) item.VertexWeights.Add(new VertexWeight((int)weight.VertexId, weight.Weight));
                mesh.Bones.Add(item);
            }
            for (uint a = 0; a < source->NumAnimMeshes; a++)
            {
                AiAnimMesh* shape = source->AnimMeshes[a];
                MeshAnimationAttachment item = new MeshAnimationAttachment { Name = Text(&shape->Name), Weight = shape->Weight };
                item.Vertices.AddRange(Array(shape->Vertices, shape->NumVertices));
                item.Normals.AddRange(Array(shape->Normals, shape->NumVertices));
                item.Tangents.AddRange(Array(shape->Tangents, shape->NumVertices));
                item.BiTangents.AddRange(Array(shape->Bitangents, shape->NumVertices));
                for (int c = 0; c < Mesh.Channels; c++)
                {
                    item.VertexColorChannels[c].AddRange(Array((Vector4*)shape->Colors[c], shape->NumVertices));
                    item.TextureCoordinateChannels[c].AddRange(Array((Vector3*)shape->TextureCoords[c], shape->NumVertices));
                }
                mesh.MeshAnimationAttachments.Add(item);
            }
            return mesh;
        }

        private static EmbeddedTexture ToManaged(AiTexture* source)
        {
            EmbeddedTexture texture = new EmbeddedTexture
            {
                Filename = Text(&source->Filename), Width = (int)source->Width, Height = (int)source->Height,
                CompressedFormatHint = Encoding.ASCII.GetString(source->FormatHint, 9).TrimEnd('\0')
            };
            if (source->Height == 0) texture.CompressedData = Array((byte*)source->Data, source->Width);
            else texture.NonCompressedData = Array(source->Data, source->Width * source->Height);
            return texture;
        }

        private static Animation ToManaged(AiAnimation* source)
        {
            Animation animation = new Animation
            {
                Name = Text(&source->Name), DurationInTicks = source->Duration, TicksPerSecond = source->TicksPerSecond, meshChannels = (int)source->NumMeshChannels
            };
            for (uint i = 0; i < source->NumChannels; i++)
            {
                AiNodeAnim* channel = source->Channels[i];
                // PreState and PostState are not copied, unlike AssimpNet, whose
                // NodeAnimationChannel carries them; on export they stay zero.
                NodeAnimationChannel item = new NodeAnimationChannel { NodeName = Text(&channel->NodeName) };
                foreach (AiVectorKey key in Array(channel->PositionKeys, channel->NumPositionKeys)) item.PositionKeys.Add(new VectorKey(key.Time, key.Value, AnimationInterpolation.Linear));
                foreach (AiQuatKey key in Array(channel->RotationKeys, channel->NumRotationKeys))
                    item.RotationKeys.Add(new QuaternionKey(key.Time, new Quaternion(key.Value.X, key.Value.Y, key.Value.Z, key.Value.W), AnimationInterpolation.Linear));
                foreach (AiVectorKey key in Array(channel->ScalingKeys, channel->NumScalingKeys)) item.ScalingKeys.Add(new VectorKey(key.Time, key.Value, AnimationInterpolation.Linear));
                animation.NodeAnimationChannels.Add(item);
            }
            for (uint i = 0; i < source->NumMorphMeshChannels; i++)
            {
                AiMeshMorphAnim* channel = source->MorphMeshChannels[i];
                MeshMorphAnimationChannel item = new MeshMorphAnimationChannel { Name = Text(&channel->Name) };
                for (uint k = 0; k < channel->NumKeys; k++)
                {
                    AiMeshMorphKey* key = &channel->Keys[k];
                    MeshMorphKey morph = new MeshMorphKey { Time = key->Time };
                    foreach (uint value in Array(key->Values, key->NumValuesAndWeights)) morph.Values.Add((int)value);
                    morph.Weights.AddRange(Array(key->Weights, key->NumValuesAndWeights));
                    item.MeshMorphKeys.Add(morph);
                }
                animation.MeshMorphAnimationChannels.Add(item);
            }
            return animation;
        }
    }

    /// <summary>
    /// A managed Scene laid out as native aiScene memory for libassimp's exporters, which copy it;
    /// every block is freed on Dispose.
    /// </summary>
    internal sealed unsafe class NativeScene : IDisposable
    {
        private readonly List<IntPtr> blocks = new List<IntPtr>();
        private readonly bool keysInSeconds;

        internal NativeScene(bool keysInSeconds) { this.keysInSeconds = keysInSeconds; }

        private T* Alloc<T>(int count = 1) where T : unmanaged
        {
            T* block = (T*)NativeMemory.AllocZeroed((nuint)Math.Max(1, count), (nuint)sizeof(T));
            blocks.Add((IntPtr)block);
            return block;
        }

        private T* Copy<T>(IList<T> items) where T : unmanaged
        {
            if (items == null || items.Count == 0) return null;
            T* block = Alloc<T>(items.Count);
            for (int i = 0; i < items.Count; i++) block[i] = items[i];
            return block;
        }

        private static void SetText(Native.AiString* target, string value)
        {
            byte[] text = Encoding.UTF8.GetBytes(value ?? "");
            int length = Math.Min(text.Length, Native.MaxLength - 1);
            for (int i = 0; i < length; i++) target->Data[i] = text[i];
            target->Data[length] = 0;
            target->Length = (uint)length;
        }

        private T** Pointers<T, TManaged>(List<TManaged> items, Func<TManaged, IntPtr> build) where T : unmanaged
        {
            if (items.Count == 0) return null;
            T** array = (T**)Alloc<IntPtr>(items.Count);
            for (int i = 0; i < items.Count; i++) array[i] = (T*)build(items[i]);
            return array;
        }

        internal Native.AiScene* Build(Scene scene)
        {
            // No lights, cameras or metadata are written to the native scene, unlike AssimpNet,
            // which marshals them for the exporter.
            Native.AiScene* target = Alloc<Native.AiScene>();
            target->RootNode = scene.RootNode == null ? null : Build(scene.RootNode, null);
            target->NumMeshes = (uint)scene.Meshes.Count;
            target->Meshes = Pointers<Native.AiMesh, Mesh>(scene.Meshes, m => (IntPtr)Build(m));
            target->NumMaterials = (uint)scene.Materials.Count;
            target->Materials = Pointers<Native.AiMaterial, Material>(scene.Materials, m => (IntPtr)Build(m));
            target->NumAnimations = (uint)scene.Animations.Count;
            target->Animations = Pointers<Native.AiAnimation, Animation>(scene.Animations, a => (IntPtr)Build(a));
            target->NumTextures = (uint)scene.Textures.Count;
            target->Textures = Pointers<Native.AiTexture, EmbeddedTexture>(scene.Textures, t => (IntPtr)Build(t));
            return target;
        }

        private Native.AiNode* Build(Node node, Native.AiNode* parent)
        {
            Native.AiNode* target = Alloc<Native.AiNode>();
            SetText(&target->Name, node.Name);
            target->Transformation = node.Transform;
            target->Parent = parent;
            target->NumMeshes = (uint)node.MeshIndices.Count;
            target->Meshes = Copy(node.MeshIndices.ConvertAll(i => (uint)i));
            target->NumChildren = (uint)node.Children.Count;
            target->Children = Pointers<Native.AiNode, Node>(new List<Node>(node.Children), c => (IntPtr)Build(c, target));
            return target;
        }

        private Native.AiMesh* Build(Mesh mesh)
        {
            Native.AiMesh* target = Alloc<Native.AiMesh>();
            SetText(&target->Name, mesh.Name);
            target->PrimitiveTypes = (uint)mesh.PrimitiveType;
            target->MaterialIndex = (uint)mesh.MaterialIndex;
            target->NumVertices = (uint)mesh.VertexCount;
            target->Vertices = Copy(mesh.Vertices);
            target->Normals = Copy(mesh.Normals);
            target->Tangents = Copy(mesh.Tangents);
            target->Bitangents = Copy(mesh.BiTangents);
            for (int c = 0; c < Mesh.Channels; c++)
            {
                target->Colors[c] = (long)Copy(mesh.VertexColorChannels[c]);
                target->TextureCoords[c] = (long)Copy(mesh.TextureCoordinateChannels[c]);
                target->NumUVComponents[c] = (uint)mesh.UVComponentCount[c];
            }
            target->NumFaces = (uint)mesh.FaceCount;
            target->Faces = mesh.FaceCount == 0 ? null : Alloc<Native.AiFace>(mesh.FaceCount);
            for (int f = 0; f < mesh.FaceCount; f++)
            {
                target->Faces[f].NumIndices = (uint)mesh.Faces[f].IndexCount;
                target->Faces[f].Indices = Copy(mesh.Faces[f].Indices.ConvertAll(i => (uint)i));
            }
            target->NumBones = (uint)mesh.BoneCount;
            target->Bones = Pointers<Native.AiBone, Bone>(mesh.Bones, bone =>
            {
                Native.AiBone* item = Alloc<Native.AiBone>();
                SetText(&item->Name, bone.Name);
                item->OffsetMatrix = bone.OffsetMatrix;
                item->NumWeights = (uint)bone.VertexWeightCount;
                item->Weights = Copy(bone.VertexWeights.ConvertAll(w => new Native.AiVertexWeight { VertexId = (uint)w.VertexID, Weight = w.Weight }));
                return (IntPtr)item;
            });
            target->NumAnimMeshes = (uint)mesh.MeshAnimationAttachmentCount;
            target->AnimMeshes = Pointers<Native.AiAnimMesh, MeshAnimationAttachment>(mesh.MeshAnimationAttachments, shape =>
            {
                Native.AiAnimMesh* item = Alloc<Native.AiAnimMesh>();
                SetText(&item->Name, shape.Name);
                item->Weight = shape.Weight;
                item->NumVertices = (uint)shape.VertexCount;
                item->Vertices = Copy(shape.Vertices);
                item->Normals = Copy(shape.Normals);
                item->Tangents = Copy(shape.Tangents);
                item->Bitangents = Copy(shape.BiTangents);
                for (int c = 0; c < Mesh.Channels; c++)
                {
                    item->Colors[c] = (long)Copy(shape.VertexColorChannels[c]);
                    item->TextureCoords[c] = (long)Copy(shape.TextureCoordinateChannels[c]);
                }
                return (IntPtr)item;
            });
            return target;
        }

        private Native.AiMaterial* Build(Material material)
        {
            Native.AiMaterial* target = Alloc<Native.AiMaterial>();
            List<MaterialProperty> properties = new List<MaterialProperty>(material.Properties);
            target->NumProperties = target->NumAllocated = (uint)properties.Count;
            target->Properties = Pointers<Native.AiMaterialProperty, MaterialProperty>(properties, property =>
            {
                Native.AiMaterialProperty* item = Alloc<Native.AiMaterialProperty>();
                SetText(&item->Key, property.Name);
                item->Semantic = (uint)property.TextureType;
                item->Index = (uint)property.TextureIndex;
                item->Type = (int)property.PropertyType;
                item->DataLength = (uint)property.RawData.Length;
                item->Data = Copy(property.RawData);
                return (IntPtr)item;
            });
            return target;
        }

        private Native.AiTexture* Build(EmbeddedTexture texture)
        {
            Native.AiTexture* target = Alloc<Native.AiTexture>();
            SetText(&target->Filename, texture.Filename);
            byte[] hint = Encoding.ASCII.GetBytes(texture.CompressedFormatHint ?? "");
            for (int i = 0; i < Math.Min(hint.Length, 8); i++) target->FormatHint[i] = hint[i];
            if (texture.IsCompressed)
            {
                target->Width = (uint)texture.CompressedDataSize;
                target->Data = (Texel*)Copy(texture.CompressedData);
            }
            else
            {
                target->Width = (uint)texture.Width;
                target->Height = (uint)texture.Height;
                target->Data = Copy(texture.NonCompressedData);
            }
            return target;
        }

        private Native.AiAnimation* Build(Animation animation)
        {
            Native.AiAnimation* target = Alloc<Native.AiAnimation>();
            SetText(&target->Name, animation.Name);
            target->Duration = animation.DurationInTicks;
            target->TicksPerSecond = animation.TicksPerSecond;
            double scale = keysInSeconds && animation.TicksPerSecond > 0 ? 1 / animation.TicksPerSecond : 1;
            target->NumChannels = (uint)animation.NodeAnimationChannelCount;
            target->Channels = Pointers<Native.AiNodeAnim, NodeAnimationChannel>(animation.NodeAnimationChannels, channel =>
            {
                Native.AiNodeAnim* item = Alloc<Native.AiNodeAnim>();
                SetText(&item->NodeName, channel.NodeName);
                item->NumPositionKeys = (uint)channel.PositionKeys.Count;
                item->PositionKeys = Copy(channel.PositionKeys.ConvertAll(k => new Native.AiVectorKey { Time = k.Time * scale, Value = k.Value }));
                item->NumRotationKeys = (uint)channel.RotationKeys.Count;
                item->RotationKeys = Copy(channel.RotationKeys.ConvertAll(k => new Native.AiQuatKey { Time = k.Time * scale, Value = new Native.AiQuaternion { W = k.Value.W, X = k.Value.X, Y = k.Value.Y, Z = k.Value.Z } }));
                item->NumScalingKeys = (uint)channel.ScalingKeys.Count;
                item->ScalingKeys = Copy(channel.ScalingKeys.ConvertAll(k => new Native.AiVectorKey { Time = k.Time * scale, Value = k.Value }));
                return (IntPtr)item;
            });
            target->NumMorphMeshChannels = (uint)animation.MeshMorphAnimationChannelCount;
            target->MorphMeshChannels = Pointers<Native.AiMeshMorphAnim, MeshMorphAnimationChannel>(animation.MeshMorphAnimationChannels, channel =>
            {
                Native.AiMeshMorphAnim* item = Alloc<Native.AiMeshMorphAnim>();
                SetText(&item->Name, channel.Name);
                item->NumKeys = (uint)channel.MeshMorphKeyCount;
                item->Keys = channel.MeshMorphKeyCount == 0 ? null : Alloc<Native.AiMeshMorphKey>(channel.MeshMorphKeyCount);
                for (int k = 0; k < channel.MeshMorphKeyCount; k++)
                {
                    MeshMorphKey key = channel.MeshMorphKeys[k];
                    item->Keys[k].Time = key.Time * scale;
                    item->Keys[k].NumValuesAndWeights = (uint)Math.Min(key.Values.Count, key.Weights.Count);
                    item->Keys[k].Values = Copy(key.Values.ConvertAll(v => (uint)v));
                    item->Keys[k].Weights = Copy(key.Weights);
                }
                return (IntPtr)item;
            });
            return target;
        }

        public void Dispose()
        {
            foreach (IntPtr block in blocks) NativeMemory.Free((void*)block);
            blocks.Clear();
        }
    }
}

namespace Assimp.Configs
{
    /// <summary>An import setting handed to libassimp's property store by name.</summary>
    public abstract class PropertyConfig
    {
        protected PropertyConfig(string name) { Name = name; }
        public string Name { get; }
        internal abstract void Apply(IntPtr store);
    }

    public sealed class BooleanPropertyConfig : PropertyConfig
    {
        public BooleanPropertyConfig(string name, bool value) : base(name) { Value = value; }
        public bool Value { get; }
        internal override void Apply(IntPtr store) => Native.aiSetImportPropertyInteger(store, Name, Value ? 1 : 0);
    }
}
