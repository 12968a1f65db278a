/*
 * Runs end-to-end checks of the model importer against a temporary library and throws on the first
 * failed expectation. Run builds glTF fixtures with WriteGlb and imports them through
 * ModelImportService.ImportAsync, blocking on each task. It then reads the written model.sptmesh,
 * texture and manifest files back to compare geometry, materials, names and warnings with fixed
 * expected values. It continues with FBX re-exports, malformed, cancelled and path-escape cases,
 * then the helper check groups, and finally deletes the workspace. RunAnimations is a shorter
 * entry point that runs only the animation groups. Both share the static pass counter.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Assimp;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AssimpScene = Assimp.Scene;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using DrawingImage = System.Drawing.Image;

namespace QUADENIA.MELVERIO.Importing
{
    internal static partial class ImportChecks
    {
        /// <summary>
        /// Counts passed checks across Run and RunAnimations. It is only ever incremented, so a
        /// second run in the same process prints a running total.
        /// </summary>
        private static int checks;
        /// <summary>
        /// The Win32 BOOLEAN result is one byte, so the return value is marshalled as I1 rather
        /// than as a four-byte BOOL.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="CreateSymbolicLinkW", CharSet=CharSet.Unicode, SetLastError=true)][return: MarshalAs(UnmanagedType.I1)] private static extern bool CreateSymbolicLink(string link,string target,int flags);
        /// <summary>
        /// Sets the process error mode and returns the previous one.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="SetErrorMode")] private static extern uint SetErrorMode(uint mode);
        /// <summary>
        /// Increments the counter only after the condition holds. A failure throws
        /// InvalidDataException, which aborts the whole run, so the printed total counts only
        /// passes made before any failure.
        /// </summary>
        private static void Check(bool condition,string message){if(!condition)throw new InvalidDataException("Importer check failed: "+message);checks++;Console.WriteLine("PASS "+message);}
        internal static int Run() {
            // The GUID in "N" format gives every run its own folder under the temp path, so
            // parallel or leftover runs never share fixtures or libraries.
            string workspace=Path.Combine(Path.GetTempPath(),"SPTVFX-import-checks-"+Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workspace);
            try {
                var source=Path.Combine(workspace,"Nested test model.glb");
                var library=Path.Combine(workspace,"library");
                // A null external texture name produces the embedded-texture fixture that the
                // material checks below read back.
                WriteGlb(source,null,"MASK",255,false,false,false);
                var originalBytes=File.ReadAllBytes(source);
                var options=new ModelImportOptions {SourcePath=source,Name="Nested test model"};
                // Each import blocks on its task with GetAwaiter().GetResult(), so any import
                // exception surfaces unwrapped and check order matches call order.
                var first=ModelImportService.ImportAsync(options,library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                Check(first.Parts==2 && first.Vertices==6 && first.Triangles==2,"GLB instances retain both mesh nodes");
                // The mesh is read from the installed asset folder, library/<Id>/model.sptmesh,
                // not from the import result, so these checks cover what was actually written.
                SPTVFXImportedModelData imported;using(var meshFile=File.OpenRead(Path.Combine(library,first.Id,"model.sptmesh")))imported=SPTVFXImportedModelData.Read(meshFile);
                // The expected bounds are X from -3 to -1 and Y from 2 to 4 after conversion, with
                // a tolerance of 0.0001 for float rounding.
                Check(Math.Abs(imported.Minimum[0]+3)<0.0001 && Math.Abs(imported.Maximum[0]+1)<0.0001 && Math.Abs(imported.Minimum[1]-2)<0.0001 && Math.Abs(imported.Maximum[1]-4)<0.0001,"nested translation and nonuniform scale survive basis conversion");
                Check(imported.Parts.All(p=>p.Name.Contains("Paint")) && imported.Parts.Select(p=>p.Name).Distinct().Count()==2,"source object and material names remain distinct");
                var part=imported.Parts[0];
                // The message embeds the actual texture names, flags and warnings, so a failure
                // shows what the importer produced.
                Check(part.AlbedoTexture!=null && part.NormalTexture!=null && part.MetallicGlossTexture!=null && part.SurfaceFlags==6,"embedded GLB base, normal, metallic-roughness and masked two-sided material survive ("+part.AlbedoTexture+", "+part.NormalTexture+", "+part.MetallicGlossTexture+", "+part.SurfaceFlags+"; "+string.Join("; ",first.Warnings)+")");
                Check(Math.Abs(part.Color[0]-.5f)<0.0001 && Math.Abs(part.Color[3]-.7f)<0.0001,"material color and alpha factors remain independent of texture pixels");
                // The ±1 tolerance on the metallic/smoothness pixel allows one step of rounding in
                // the channel conversion. The normal pixel must match exactly.
                using(var converted=new DrawingBitmap(Path.Combine(library,first.Id,"textures",part.NormalTexture)))using(var packed=new DrawingBitmap(Path.Combine(library,first.Id,"textures",part.MetallicGlossTexture))){var normal=converted.GetPixel(0,0);var metallicGloss=packed.GetPixel(0,0);Check(normal.R==255&&normal.G==96&&normal.A==64,"normal map packs source X into alpha and Y into green");Check(Math.Abs(metallicGloss.R-96)<=1&&Math.Abs(metallicGloss.A-223)<=1,"roughness and metalness convert to Unity metallic/smoothness channels");}
                Check(File.ReadAllBytes(source).SequenceEqual(originalBytes),"source model remains untouched");
                // UVs is a flat u,v array: index 1 is the first vertex's V and index 5 the
                // third's. glTF measures V from the top and Unity from the bottom, so each V
                // becomes 1 - V.
                Check(Math.Abs(part.UVs[1]-1)<0.0001 && Math.Abs(part.UVs[5])<0.0001,"glTF texture origin converts to Unity UV coordinates");
                // Staging folders are named with a ".import-" prefix. After success none may
                // remain beside the installed assets.
                Check(!Directory.GetDirectories(library).Any(p=>Path.GetFileName(p).StartsWith(".import-")),"successful import leaves no staging directory");
                var reimport=ModelImportService.ImportAsync(options,library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                // Importing the same options again must not overwrite the first asset. The first
                // Id's folder has to survive, and a new Id is issued.
                Check(reimport.Id!=first.Id && Directory.Exists(Path.Combine(library,first.Id)),"reimport creates another asset without replacing scene references");
                Check(reimport.Name==first.Name+" (1)","reimport allocates a distinct display name as well as a distinct asset ID");
                // There is no Name here, so the default name is used. The same fixture's minimum X
                // of -3 is expected as -0.03, a factor of 0.01, with no size normalization.
                var corrected=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Units=2,UpAxis=2},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                Check(Math.Abs(corrected.Minimum[0]+.03f)<0.0001 && Math.Abs(corrected.Maximum[2]+.02f)<0.0001,"unit and up-axis corrections apply once without normalizing object size");
                var external=Path.Combine(workspace,"external.glb");
                // This fixture refers to an external texture file that does not exist beside the
                // source, so the import must still succeed and only warn.
                WriteGlb(external,"missing.tga","MASK",255,false,false,false);
                var unresolved=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=external},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                Check(unresolved.Warnings.Any(w=>w.Contains("missing.tga")),"missing external texture produces an actionable filename warning");
                var chosen=Path.Combine(workspace,"chosen-maps");
                Directory.CreateDirectory(chosen);
                // Writes a small TGA fixture under exactly the file name the GLB references, in a
                // separate folder that is supplied below as TextureDirectory.
                using(var writer=new BinaryWriter(File.Create(Path.Combine(chosen,"missing.tga")))){byte[] header=new byte[18];header[2]=10;header[12]=2;header[14]=2;header[16]=32;header[17]=40;writer.Write(header);writer.Write((byte)131);writer.Write(new byte[]{192,96,64,255});}
                var resolvedByFolder=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=external,TextureDirectory=chosen},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                // With the folder supplied, the same external reference must resolve with no
                // warnings at all.
                Check(resolvedByFolder.Warnings.Length==0,"selected texture folder resolves external TGA maps including RLE encoding");
                // Covers the three explicit glTF alpha modes plus null, which omits the mode and
                // is labelled DEFAULT in messages.
                foreach(var mode in new[]{"OPAQUE",null,"BLEND","MASK"}){
                    var modeName=mode??"DEFAULT";
                    // Every mode uses a texture alpha of 96, so the render mode must come from the
                    // material's mode alone and not from texture translucency.
                    var alphaPath=Path.Combine(workspace,"alpha-"+modeName+".glb");WriteGlb(alphaPath,null,mode,96,false,false,false);
                    var alpha=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=alphaPath},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                    // Expected flags are 4 for OPAQUE or missing, 5 for BLEND and 6 for MASK. The
                    // colour alpha is expected to be 1 for opaque and 0.7 otherwise. For example,
                    // null gives opaque, so flag 4 and alpha 1.
                    SPTVFXImportedModelData alphaData;using(var stream=File.OpenRead(Path.Combine(library,alpha.Id,"model.sptmesh")))alphaData=SPTVFXImportedModelData.Read(stream);var alphaPart=alphaData.Parts[0];var opaque=mode==null||mode=="OPAQUE";var expectedFlag=opaque?4:mode=="BLEND"?5:6;var expectedAlpha=opaque?1:.7f;Check(alphaPart.SurfaceFlags==expectedFlag && Math.Abs(alphaPart.Color[3]-expectedAlpha)<0.001f,"glTF "+modeName+" chooses the correct render mode independently of translucent base and texture alpha");
                    // In every mode the converted albedo keeps the source alpha of 96, even when
                    // the material renders opaque.
                    using(var converted=new DrawingBitmap(Path.Combine(library,alpha.Id,"textures",alphaPart.AlbedoTexture)))Check(converted.GetPixel(0,0).A==96,"glTF "+modeName+" retains original texture alpha without forcing a blend mode");
                }
                // The first true flag produces a material that has only a surface map on UV1. The
                // check below confirms this by the missing albedo and normal textures.
                var surfaceOnly=Path.Combine(workspace,"surface-uv1.glb");WriteGlb(surfaceOnly,null,"MASK",255,true,false,false);
                var surfaceImport=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=surfaceOnly},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
                using(var stream=File.OpenRead(Path.Combine(library,surfaceImport.Id,"model.sptmesh"))){var data=SPTVFXImportedModelData.Read(stream);var p=data.Parts[0];
                    // The expected UVs are the UV1 coordinates after the V flip. Reading UV0
                    // instead would give different values.
                    Check(p.AlbedoTexture==null && p.NormalTexture==null && p.MetallicGlossTexture!=null && p.UVs.SequenceEqual(new[]{0f,1f,1f,1f,0f,0f}),"surface-only GLB material selects its authored UV1 instead of unused UV0");
                    Check(surfaceImport.Warnings.Length==0,"a single surface-map UV set requires no unsupported UV fallback warning");}
                // Assimp loads the GLB fixture and re-exports it, so the FBX cases reuse the same
                // two-mesh geometry.
                using(var authoring=new AssimpContext()) {AssimpScene scene=authoring.ImportFile(source,PostProcessSteps.Triangulate);
                    // "fbxa" and "fbx" are Assimp's ASCII and binary FBX export formats. Both are
                    // written with a .fbx extension and imported with Units=1. The bounds are only
                    // required to be finite, not to match exact values.
                    foreach(string extension in new[]{"fbxa","fbx"}){string path=Path.Combine(workspace,extension+".fbx");Check(authoring.ExportFile(scene,path,extension),extension+" fixture writes successfully");var result=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=path,Units=1},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();Check(result.Parts==2 && result.Triangles==2,extension+" geometry imports through bundled native parser");Check(result.Minimum.All(ModelConverter.Finite) && result.Maximum.All(ModelConverter.Finite),extension+" has finite transformed bounds");}
                }
                CheckUnboundUdim(workspace,library);
                CheckUnboundOrdinary(workspace,library);
                // Each helper runs its own group against the shared workspace. Some of them create
                // separate libraries, such as name-library.
                CheckPackageInspection(workspace,library);CheckUniqueModelNames(workspace,source);CheckImportedModelRemoval(workspace,source);CheckAnimatedModels(workspace);CheckDeformedModels(workspace);
                // The asset-folder count is taken here so the failure cases below can prove they
                // add nothing to the library.
                int modelCount=Directory.GetDirectories(library).Length;
                string malformed=Path.Combine(workspace,"bad.glb");File.WriteAllText(malformed,"Not a valid binary model.");
                // Only InvalidDataException counts as a rejection. Any other exception escapes and
                // fails the run.
                bool malformedRejected=false;try{ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=malformed},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();}catch(InvalidDataException){malformedRejected=true;}
                Check(malformedRejected && Directory.GetDirectories(library).Length==modelCount,"malformed input fails atomically without touching installed assets");
                // The token is cancelled before the call, so the import must throw
                // OperationCanceledException and leave the folder count unchanged.
                using(var cancellation=new CancellationTokenSource()){cancellation.Cancel();bool cancelled=false;try{ModelImportService.ImportAsync(options,library,AppDomain.CurrentDomain.BaseDirectory,null,cancellation.Token).GetAwaiter().GetResult();}catch(OperationCanceledException){cancelled=true;}Check(cancelled && Directory.GetDirectories(library).Length==modelCount,"cancelled import installs no partial library asset");}
                // Both a parent-relative path and a UNC share path must be refused with null. This
                // keeps native companion-file requests inside the source model's folder.
                using(var safeFiles=new LocalModelFiles(source,null))Check(safeFiles.OpenFile(Path.Combine(workspace,"..","outside.bin"),FileIOMode.WriteBinary)==null && safeFiles.OpenFile(@"\\server\share\texture.png",FileIOMode.WriteBinary)==null,"native companion file requests cannot escape the selected local source folder");
                // Returns 0 only when every check passed, because any failure throws before this
                // line.
                Console.WriteLine(checks+" model importer checks passed.");return 0;
            } finally {
                // Trimming the separator lets the temp root compare equal to Path.GetDirectoryName
                // of the workspace.
                string tempRoot=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                // Deletes recursively only when the workspace sits directly in the temp root and
                // has this run's prefix. Any other path is left alone.
                if(Path.GetDirectoryName(workspace).Equals(tempRoot,StringComparison.OrdinalIgnoreCase) && Path.GetFileName(workspace).StartsWith("SPTVFX-import-checks-",StringComparison.Ordinal))Directory.Delete(workspace,true);
            }
        }
        /// <summary>
        /// Mirrors Run with its own prefix and deletion guard, but runs only the animation and
        /// motion checks.
        /// </summary>
        internal static int RunAnimations(){string workspace=Path.Combine(Path.GetTempPath(),"SPTVFX-animation-checks-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(workspace);try{CheckAnimatedModels(workspace);CheckMotionImport(workspace);Console.WriteLine(checks+" model animation checks passed.");return 0;}finally{string tempRoot=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);if(Path.GetDirectoryName(workspace).Equals(tempRoot,StringComparison.OrdinalIgnoreCase) && Path.GetFileName(workspace).StartsWith("SPTVFX-animation-checks-",StringComparison.Ordinal))Directory.Delete(workspace,true);}}
        /// <summary>
        /// Uses a fresh name-library, so names allocated by Run's shared library cannot collide
        /// with these expectations.
        /// </summary>
        private static void CheckUniqueModelNames(string root,string source) {
            string library=Path.Combine(root,"name-library");
            ModelImportResult unnamed=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name=null},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            // The library is empty here, so the stem "Nested test model" is expected unchanged.
            Check(unnamed.Name==Path.GetFileNameWithoutExtension(source),"new model display names default to the selected filename stem");
            ModelImportResult first=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="  Custom Model  "},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            // The first manifest's bytes are saved so later collisions can be shown not to rewrite
            // it.
            byte[] firstManifest=File.ReadAllBytes(Path.Combine(library,first.Id,"model.json"));
            ModelImportResult second=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="custom model"},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            ModelImportResult third=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="Custom Model (1)"},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            ModelImportResult distinctBase=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="Special (7)"},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            // Trace: "  Custom Model  " is trimmed to "Custom Model". "custom model" matches it
            // case-insensitively and becomes "custom model (1)". "Custom Model (1)" then matches
            // that name, so its suffix advances to (2) instead of becoming "(1) (1)". "Special
            // (7)" is unused and stays as it is.
            Check(first.Name=="Custom Model" && second.Name=="custom model (1)" && third.Name=="Custom Model (2)" && distinctBase.Name=="Special (7)","custom names trim whitespace, compare case-insensitively and advance existing numeric suffixes without nesting");
            Check(File.ReadAllBytes(Path.Combine(library,first.Id,"model.json")).SequenceEqual(firstManifest) && first.Id!=second.Id && second.Id!=third.Id,"allocating repeated names never changes existing library manifests or asset identities");
            JObject secondModel=JObject.Parse(File.ReadAllText(Path.Combine(library,second.Id,"model.json")));
            JObject secondMetadata=JObject.Parse(File.ReadAllText(Path.Combine(library,second.Id,"import.json")));
            // The allocated name must appear identically in the result, model.json's Name and both
            // the Options and Result sections of import.json.
            Check((string)secondModel["Name"]==second.Name && (string)secondMetadata["Options"]["Name"]==second.Name && (string)secondMetadata["Result"]["Name"]==second.Name,"final allocated display names agree across result, model manifest and import metadata");
            // Writes a bare manifest straight into a folder, with no import. Suggestions must find
            // it by reading manifests, comparing the trimmed name.
            AssetCatalog.WriteModelMetadata(Path.Combine(library,"legacy-spaced"),"  Legacy Model  ");
            Check(ModelImportService.SuggestAvailableName(library,"legacy model")=="legacy model (1)" && ModelImportService.SuggestAvailableName(library,"  Free custom  ")=="Free custom","available-name suggestions inspect existing manifests and preserve unused custom names");
            AssetCatalog.WriteModelMetadata(Path.Combine(library,"legacy-numbered"),"Counter (9)");
            AssetCatalog.WriteModelMetadata(Path.Combine(library,"legacy-next"),"Counter (10)");
            // Both (9) and (10) exist, so allocation passes 10 and returns (11).
            Check(ModelImportService.SuggestAvailableName(library,"Counter (9)")=="Counter (11)","numeric suffix allocation advances through collisions across a digit boundary");
            string exactMaximum=new string('X',120);
            ModelImportResult firstMaximum=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name=exactMaximum},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            ModelImportResult maximumCollision=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name=exactMaximum},library,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            // At the 120-character limit, " (1)" needs four characters, so the base is cut to 116
            // X's, giving exactly 120.
            Check(firstMaximum.Name==exactMaximum && maximumCollision.Name==new string('X',116)+" (1)" && maximumCollision.Name.Length==120,"120-character names reserve suffix space instead of exceeding the display-name bound");
            // 115 'u's, an astral character stored as two UTF-16 units, and "end" make 120 units.
            // Cutting to 116 would split the pair, so the whole character is dropped and 115 'u's
            // plus " (1)" remain.
            string unicodeBase=new string('u',115)+char.ConvertFromUtf32(0x1F319)+"end";
            AssetCatalog.WriteModelMetadata(Path.Combine(library,"unicode-name"),unicodeBase);
            Check(ModelImportService.SuggestAvailableName(library,unicodeBase)==new string('u',115)+" (1)","suffix truncation never splits a Unicode surrogate pair");

            // The Models folder is never created. Name checks must read the bank file beside it.
            string packageBank=Path.Combine(root,"name-bank");
            string packagedModels=Path.Combine(packageBank,"Models");
            Directory.CreateDirectory(packageBank);
            using(BinaryWriter writer=new BinaryWriter(File.Create(Path.Combine(packageBank,"vehicles.bin")))){
                byte[] manifestRelative=System.Text.Encoding.UTF8.GetBytes("packed-car/model.json");byte[] manifest=System.Text.Encoding.UTF8.GetBytes("{\"Name\":\"Packaged model\"}");
                // Writes a bank with one entry at packed-car/model.json whose payload is the
                // manifest, preceded by its SHA-256 hash.
                writer.Write(System.Text.Encoding.ASCII.GetBytes("SPTCAR1\0"));writer.Write(1);writer.Write(1);writer.Write(manifestRelative.Length);writer.Write(manifestRelative);writer.Write(0);writer.Write(0L);writer.Write(manifest.Length);writer.Write(manifest.Length);writer.Write((byte)0);using(SHA256 hash=SHA256.Create())writer.Write(hash.ComputeHash(manifest));writer.Write(manifest);
            }
            // The suggestion must see the packaged name and must not create the Models folder
            // while doing so.
            Check(ModelImportService.SuggestAvailableName(packagedModels,"packaged model")=="packaged model (1)" && !Directory.Exists(packagedModels),"packaged vehicle display names are reserved through the bank index without extracting model folders");
            // This import creates the Models folder, and its commit must still avoid the packaged
            // name.
            ModelImportResult packagedName=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="Packaged model"},packagedModels,AppDomain.CurrentDomain.BaseDirectory,null,CancellationToken.None).GetAwaiter().GetResult();
            Check(packagedName.Name=="Packaged model (1)","final import commits avoid packaged model names as well as loose library names");

            string looseOverride=Path.Combine(packagedModels,"packed-car");
            Directory.CreateDirectory(looseOverride);
            File.WriteAllText(Path.Combine(looseOverride,"model.json"),"{\"Name\":\"Loose override\"}");
            // A loose packed-car folder with its own manifest replaces the bank entry. "Packaged
            // model" becomes free again and the loose name is the one reserved.
            Check(ModelImportService.SuggestAvailableName(packagedModels,"Packaged model")=="Packaged model" && ModelImportService.SuggestAvailableName(packagedModels,"Loose override")=="Loose override (1)","name allocation follows complete loose-model overrides instead of reserving hidden bank names");

            // The Barrier holds each import at the 0.96 progress report until both arrive. This
            // forces both to choose a name before either commits. LongRunning gives each import
            // its own thread so the waits cannot starve the pool.
            using(Barrier ready=new Barrier(2)){
                var progress=new InlineProgress(p=>{if(p.Fraction==0.96f)ready.SignalAndWait();});
                var concurrentResults=Task.WhenAll(Enumerable.Range(0,2).Select(_=>Task.Factory.StartNew(()=>{
                    return ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="Parallel Model"},library,AppDomain.CurrentDomain.BaseDirectory,progress,CancellationToken.None).GetAwaiter().GetResult();
                },TaskCreationOptions.LongRunning)).ToArray()).GetAwaiter().GetResult();
                // Exactly one import may keep "Parallel Model" and the other must get "(1)". Names
                // compare case-insensitively and both asset folders must exist.
                Check(concurrentResults.Select(r=>r.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()==2 && concurrentResults.Any(r=>r.Name=="Parallel Model") && concurrentResults.Any(r=>r.Name=="Parallel Model (1)") && concurrentResults.All(r=>Directory.Exists(Path.Combine(library,r.Id))),"simultaneous imports recheck display-name uniqueness inside the final library commit lock");
            }

            int beforeCancelledCommit=Directory.GetDirectories(library).Length;
            // FileMode.Open needs the lock file to exist already. Holding it with FileShare.None
            // stops the pending import from taking the commit lock.
            using(FileStream heldLock=new FileStream(Path.Combine(library,".import-name.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)){
                using(ManualResetEventSlim checkedModel=new ManualResetEventSlim()){
                    using(var cancellation=new CancellationTokenSource()){
                // Here the 0.96 report signals the test that the import has reached the commit
                // point, instead of acting as a barrier.
                var progress=new InlineProgress(p=>{if(p.Fraction==0.96f)checkedModel.Set();});
                var pending=ModelImportService.ImportAsync(new ModelImportOptions {SourcePath=source,Name="Cancelled reservation"},library,AppDomain.CurrentDomain.BaseDirectory,progress,cancellation.Token);
                // The 30-second bound turns a hang into a TimeoutException.
                if(!checkedModel.Wait(TimeSpan.FromSeconds(30)))throw new TimeoutException("Import did not reach the commit lock.");
                // Cancelling while the lock is still held tests cancellation during the wait for
                // the commit.
                cancellation.Cancel();
                bool cancelled=false;try{pending.GetAwaiter().GetResult();}catch(OperationCanceledException){cancelled=true;}
                // The folder count from before the import must be unchanged, so neither an asset
                // nor a staging folder may remain.
                Check(cancelled && Directory.GetDirectories(library).Length==beforeCancelledCommit,"cancellation while the library commit is locked leaves no asset or partial staging directory");
                    }
                }
            }
        }
    }
}
