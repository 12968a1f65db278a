/*
 * Saves and loads a sidecar file of edits to a recorded demo project, and applies those edits to a
 * loaded project. SaveTo writes a fixed header, a 32-byte hash placeholder and a gzip body into a
 * unique temp file. It then fills in the SHA-256 hash, reloads the temp through Read to prove it
 * decodes, and only then commits it over the destination. Read checks the header and hash before
 * decoding, and both save and load pass through Validate.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
namespace QUADENIA.MELVERIO{internal static class DemoProjectEdits{
static readonly byte[] Magic={83,86,70,69,1};
internal static string PathFor(string projectPath){return projectPath+".edits";}
/// <summary>
/// The temp name is unique per call, and FileMode.CreateNew fails rather than overwrite an existing
/// file.
/// </summary>
internal static long Save(string projectPath,SPTVFXDemoProject snapshot){return SaveTo(projectPath,snapshot,PathFor(projectPath));}internal static long SaveTo(string projectPath,SPTVFXDemoProject snapshot,string destination){var temp=destination+"."+Guid.NewGuid().ToString("N")+".saving";
// The gzip stream has to be disposed before hashing because its last compressed bytes are only
// emitted then; it leaves the file open, so everything after the 37-byte prefix (5 header plus 32
// hash) can be hashed and written back into the zero placeholder.
try{Validate(snapshot);using(var file=new FileStream(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,1<<16)){file.Write(Magic,0,Magic.Length);file.Write(new byte[32],0,32);using(var gzip=new GZipStream(file,CompressionLevel.Fastest,true))using(var w=new DemoBinaryWriter(gzip,false))SPTVFXDemoBinary.WriteProjectEdits(w,snapshot,new FileInfo(projectPath).Length);file.Flush();file.Position=Magic.Length+32;using(var sha=SHA256.Create()){byte[] hash=sha.ComputeHash(file);file.Position=Magic.Length;file.Write(hash,0,hash.Length);}file.Flush(true);}
// Reloading the temp before Commit keeps a snapshot that cannot be decoded or validated from ever
// replacing the destination; the finally removes any leftover temp.
Read(temp,projectPath,snapshot);long length=new FileInfo(temp).Length;DemoAtomicFile.Commit(temp,destination);return length;}finally{if(File.Exists(temp))File.Delete(temp);}}
/// <summary>
/// With no edits file the project comes back untouched; otherwise five fields are overwritten on
/// the same instance.
/// </summary>
internal static SPTVFXDemoProject Apply(string path,SPTVFXDemoProject project){if(!File.Exists(PathFor(path)))return project;var edits=Read(PathFor(path),path,project);project.ProjectName=edits.ProjectName;project.Duration=edits.Duration;project.Tracks=edits.Tracks;project.PoseActors=edits.PoseActors;project.Export=edits.Export;return project;}
static SPTVFXDemoProject Read(string editsPath,string projectPath,SPTVFXDemoProject recorded){try{using(var file=new FileStream(editsPath,FileMode.Open,FileAccess.Read,FileShare.Read,1<<16)){using(var expectedReader=new BinaryReader(file,System.Text.Encoding.UTF8,true)){if(!expectedReader.ReadBytes(Magic.Length).SequenceEqual(Magic))throw new InvalidDataException("Unsupported project edit format.");var expected=expectedReader.ReadBytes(32);using(var sha=SHA256.Create()){if(expected.Length!=32||!sha.ComputeHash(file).SequenceEqual(expected))throw new InvalidDataException("Project edit checksum failed.");}}
// InvalidDataException derives from IOException, so the header, checksum and trailing-data errors
// are also rewrapped here with the file name.
file.Position=Magic.Length+32;using(var gzip=new GZipStream(file,CompressionMode.Decompress))using(var r=new BinaryReader(gzip,System.Text.Encoding.UTF8)){var edits=SPTVFXDemoBinary.ReadProjectEdits(r,recorded,new FileInfo(projectPath).Length);if(gzip.ReadByte()!=-1)throw new InvalidDataException("Unexpected trailing project edit data.");Validate(edits);return edits;}}}catch(Exception ex)when(ex is IOException||ex is JsonException||ex is ArgumentException){throw new InvalidDataException("Cannot load project edits: "+Path.GetFileName(editsPath)+". The recorded raid is intact; the previous edit generation is in .edits.previous. "+ex.Message,ex);}}
/// <summary>
/// Duration and every key time must pass DriveData.Range against 0 and 86400; at most 10000 tracks,
/// each with at most 1000000 keys.
/// </summary>
internal static void Validate(SPTVFXDemoProject p){if(p==null||!DriveData.Range(p.Duration,0,86400)||p.Tracks==null||p.Tracks.Count>10000||p.PoseActors==null||p.Export==null)throw new InvalidDataException("Invalid project edits.");PoseActorData.Validate(p.PoseActors,p.Actors);PoseActorData.ValidateTracks(p.PoseActors,p.Tracks);foreach(var track in p.Tracks){if(track==null||track.Keys==null||track.Keys.Count>1000000)throw new InvalidDataException("Invalid project edit track.");RouteMotionData.Validate(track);DriveData.Validate(track);ActorAttachmentData.Validate(track);foreach(var key in track.Keys){if(key==null||!DriveData.Range(key.Time,0,86400))throw new InvalidDataException("Invalid project key time.");}}}}}
