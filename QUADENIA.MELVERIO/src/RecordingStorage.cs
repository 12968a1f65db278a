/*
 * Stores recorded frames as a disk-backed, append-only list. Add buffers frames in memory, and
 * every 32 frames or about 1 MiB of estimated size it hands the batch to a chain of background
 * tasks. Each task waits for the one before it, then encodes its chunk and appends it to a
 * temporary file. Reads find the right chunk by binary search, decode written chunks from disk and
 * keep the two most recent decoded. In sparse mode each chunk is encoded against door and prop
 * state gathered from earlier chunks. A write failure is stored and reported on the next Add.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using Newtonsoft.Json;
namespace QUADENIA.MELVERIO{
/// <summary>
/// Thrown by Add once a background write has failed, with that write's exception as the inner
/// exception.
/// </summary>
sealed class RecordingStorageException:IOException{internal RecordingStorageException(Exception inner):base("Recording disk writer failed. Captured frames are retained; stop and save to a working disk.",inner){}}
sealed class RecordingWorldState{readonly Dictionary<string,DemoDoorState> _doors=new Dictionary<string,DemoDoorState>(StringComparer.Ordinal);
/// <summary>
/// Keeps the latest door and prop per id, with later observations replacing earlier ones and null
/// or empty ids ignored; Snapshot builds new lists from the current values.
/// </summary>
readonly Dictionary<string,DemoWorldPropState> _props=new Dictionary<string,DemoWorldPropState>(StringComparer.Ordinal);internal void Observe(DemoWorldFrame frame){if(frame?.Doors!=null)foreach(var door in frame.Doors)if(!string.IsNullOrEmpty(door?.Id))_doors[door.Id]=door;if(frame?.Props!=null)foreach(var prop in frame.Props)if(!string.IsNullOrEmpty(prop?.Id))_props[prop.Id]=prop;}internal DemoWorldFrame Snapshot(){return new DemoWorldFrame{Doors=_doors.Values.ToList(),Props=_props.Values.ToList()};}}
/// <summary>
/// Gives a rough size used only to decide when to close a chunk. For example, a pose frame whose
/// actor has 50 bones and nothing else gives 128+1024+160*50 = 9152, and a world frame with 10
/// doors, 5 props and no actors gives 256+1280+960 = 2496.
/// </summary>
static class RecordingFrameSize{internal static long Estimate<T>(T frame){if(frame is DemoPoseFrame p)return 128+Actor(p.Actor);if(!(frame is DemoWorldFrame w))throw new ArgumentException("Unsupported recording stream.");long bytes=256+(w.Doors?.Count??0)*128L+(w.Props?.Count??0)*192L;if(w.Actors!=null)foreach(var actor in w.Actors)bytes+=Actor(actor);return bytes;}static long Actor(DemoActorState a){if(a==null)return 0;long bytes=1024+160L*((a.Bones?.Count??0)+(a.HandsBones?.Count??0)+(a.WeaponTransforms?.Count??0)+(a.WeaponGripBones?.Count??0))+64L*((a.Animation?.Count??0)+(a.AnimatorParameters?.Count??0));if(a.Bot!=null){bytes+=1024+(a.Bot.Health?.Count??0)*32L;if(a.Bot.Animators!=null)foreach(var animator in a.Bot.Animators)bytes+=256+64L*((animator.Layers?.Count??0)+(animator.Parameters?.Count??0));}return bytes;}}
sealed class RecordingFrameList<T>:IList<T>,IRecordingFrameStorage,IRecordingFrameMetrics{
 internal const long TargetChunkBytes=1L<<20;

 /// <summary>
 /// Start is the list index of the chunk's first frame and Offset is where its envelope begins in
 /// the temp file. Frames holds the in-memory batch until Written is set, and is then cleared.
 /// </summary>
 sealed class Chunk{internal int Start;internal int Count;internal long Offset;internal List<T> Frames;internal bool Written;}

 readonly FileStream _file;readonly List<Chunk> _chunks=new List<Chunk>();readonly RecordingWorldState _worldState=new RecordingWorldState();
 /// <summary>
 /// _gate guards the list state, while _fileGate serializes use of the file position between the
 /// writer tasks and reads.
 /// </summary>
 readonly object _gate=new object();readonly object _fileGate=new object();List<T> _active=new List<T>(32);long _activeBytes;
 /// <summary>
 /// _pending counts queued chunks not yet finished; _tail is the newest write task, and
 /// _cached/_previousCached are the two decoded chunks kept for reads.
 /// </summary>
 int _count;int _pending;bool _sealed;int _references=1;Exception _failure;Task _tail=Task.CompletedTask;Chunk _cachedChunk;Chunk _previousCachedChunk;List<T> _cached;List<T> _previousCached;

 internal int MaxActors;internal int MaxDoors;internal int MaxBones;internal int MaxProps;internal int CameraFrames;int IRecordingFrameMetrics.MaxActors=>MaxActors;int IRecordingFrameMetrics.MaxDoors=>MaxDoors;int IRecordingFrameMetrics.MaxBones=>MaxBones;int IRecordingFrameMetrics.MaxProps=>MaxProps;int IRecordingFrameMetrics.CameraFrames=>CameraFrames;internal int PeakPendingChunks{get;private set;}internal string TemporaryPath{get;}
 public Exception Failure{get{lock(_gate)return _failure;}}
 readonly bool _sparse;readonly Action _beforeWrite;
 /// <summary>
 /// DeleteOnClose removes the temp file when the stream is finally disposed in Release.
 /// </summary>
 internal RecordingFrameList(string directory,bool sparse=false,Action beforeWrite=null){Directory.CreateDirectory(directory);TemporaryPath=Path.Combine(directory,Guid.NewGuid().ToString("N")+".frames");_file=new FileStream(TemporaryPath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,1<<16,FileOptions.RandomAccess|FileOptions.DeleteOnClose);_sparse=sparse;_beforeWrite=beforeWrite;}
 public int Count{get{lock(_gate)return _count;}}
 internal void SeedWorldState(DemoWorldFrame baseline){_worldState.Observe(baseline);}public bool IsReadOnly=>_sealed;

 public void Add(T frame){
  if(frame==null)throw new ArgumentNullException(nameof(frame));
  lock(_gate){if(_sealed)throw new InvalidOperationException("Recording stream is sealed.");if(_failure!=null)throw new RecordingStorageException(_failure);
  // Pose order is prepared before storing, so frames served straight from memory are already in
  // that form.
  if(frame is DemoWorldFrame world2&&world2.Actors!=null)foreach(var actor in world2.Actors)SPTVFXDemoController.PrepareActorPoseOrder(actor);else if(frame is DemoPoseFrame pose)SPTVFXDemoController.PrepareActorPoseOrder(pose.Actor);
  // CameraFrames counts only world frames with a positive, non-NaN field of view.
  _active.Add(frame);_count++;_activeBytes+=RecordingFrameSize.Estimate(frame);if(frame is DemoWorldFrame world){MaxActors=Math.Max(MaxActors,world.Actors?.Count??0);MaxDoors=Math.Max(MaxDoors,world.Doors?.Count??0);MaxProps=Math.Max(MaxProps,world.Props?.Count??0);if(world.CameraFov>0&&!float.IsNaN(world.CameraFov))CameraFrames++;if(world.Actors!=null)foreach(var actor in world.Actors)MaxBones=Math.Max(MaxBones,actor.Bones?.Count??0);}
  if(_active.Count>=32||_activeBytes>=TargetChunkBytes)QueueActive();
 }}

 /// <summary>
 /// Must be called with _gate held: Monitor.Wait releases it while at most two chunks are pending,
 /// which lets finishing tasks decrement _pending and pulse. Chaining on the previous _tail keeps
 /// chunks appended in order, so in sparse mode each chunk is encoded against state from every
 /// earlier chunk before its own frames are observed. If a write throws, _failure is set, later
 /// tasks skip their work, and the finally still wakes waiting callers.
 /// </summary>
 void QueueActive(){if(_active.Count==0||_failure!=null)return;while(_pending>=2&&_failure==null)Monitor.Wait(_gate);if(_failure!=null)return;var chunk=new Chunk{Start=_count-_active.Count,Count=_active.Count,Frames=_active};_chunks.Add(chunk);_active=new List<T>(32);_activeBytes=0;_pending++;PeakPendingChunks=Math.Max(PeakPendingChunks,_pending);var preceding=_tail;_tail=Task.Run(async()=>{await preceding.ConfigureAwait(false);try{lock(_gate)if(_failure!=null)return;_beforeWrite?.Invoke();byte[] result=SPTVFXDemoBinary.EncodeRecordingChunk(chunk.Frames,_sparse?_worldState.Snapshot():null);lock(_fileGate){_file.Position=_file.Length;chunk.Offset=_file.Position;using(var writer=new DemoBinaryWriter(_file,true))SPTVFXDemoBinary.WriteChunkEnvelope(writer,chunk.Count,result);_file.Flush();}if(_sparse)foreach(var frame in chunk.Frames)_worldState.Observe(frame as DemoWorldFrame);lock(_gate){chunk.Written=true;chunk.Frames=null;}}catch(Exception ex){lock(_gate)_failure=ex;}finally{lock(_gate){_pending--;Monitor.PulseAll(_gate);}}});}

 /// <summary>
 /// Sealing is idempotent and queues any remaining buffered frames; after a failure those frames
 /// stay in _active.
 /// </summary>
 public void Seal(){lock(_gate){if(_sealed)return;_sealed=true;QueueActive();}}
 /// <summary>
 /// Waiting on the last task is enough, because each task first awaits its predecessor.
 /// </summary>
 internal void WaitForWrites(){Task wait;lock(_gate){wait=_tail;}wait.GetAwaiter().GetResult();}
 /// <summary>
 /// When every write succeeded, nothing more is needed. After a failure, the frames still in memory
 /// (unwritten chunks plus _active) get the same runtime preparation that decoding would give, with
 /// sparse world chunks prepared against state accumulated in order.
 /// </summary>
 public void PrepareForPlayback(){Seal();WaitForWrites();if(_failure==null)return;var runtimeState=new RecordingWorldState();if(_sparse)runtimeState.Observe(_worldState.Snapshot());foreach(var chunk in _chunks.Where(c=>!c.Written).Select(c=>c.Frames).Concat(new[]{_active})){if(typeof(T)==typeof(DemoWorldFrame)){if(_sparse)SPTVFXDemoController.PrepareRecordingWorldChunk((IList<DemoWorldFrame>)chunk,runtimeState.Snapshot());else foreach(var frame in chunk)SPTVFXDemoController.BuildFrameRuntimeLookups((DemoWorldFrame)(object)frame);if(_sparse)foreach(var frame in chunk)runtimeState.Observe((DemoWorldFrame)(object)frame);}else foreach(var frame in chunk)SPTVFXDemoController.PrepareActorPoseOrder(((DemoPoseFrame)(object)frame).Actor);}}
 /// <summary>
 /// Frames in the unflushed tail are served from _active. Otherwise the binary search picks the
 /// last chunk whose Start is at or before index; with starts 0, 32 and 64, index 40 lands on chunk
 /// 1. Decoding runs under _gate, and keeping two cached chunks avoids re-decoding when reads
 /// alternate between neighbouring chunks.
 /// </summary>
 public T this[int index]{get{if(_sealed)WaitForWrites();lock(_gate){if(index<0||index>=_count)throw new ArgumentOutOfRangeException(nameof(index));int activeStart=_count-_active.Count;if(index>=activeStart)return _active[index-activeStart];int lo=0,hi=_chunks.Count-1;while(lo<hi){int mid=lo+(hi-lo+1)/2;if(_chunks[mid].Start<=index)lo=mid;else hi=mid-1;}var chunk=_chunks[lo];if(chunk.Frames!=null)return chunk.Frames[index-chunk.Start];if(chunk==_cachedChunk)return _cached[index-chunk.Start];if(chunk==_previousCachedChunk)return _previousCached[index-chunk.Start];var frames=SPTVFXDemoBinary.DecodeRecordingChunk<T>(ReadPayload(chunk),chunk.Count,true);_previousCachedChunk=_cachedChunk;_previousCached=_cached;_cachedChunk=chunk;_cached=frames;return frames[index-chunk.Start];}}set=>throw new NotSupportedException("Recorded snapshots are immutable.");}
 /// <summary>
 /// A frame count that disagrees with the in-memory index is treated as corrupt data.
 /// </summary>
 byte[] ReadPayload(Chunk chunk){lock(_fileGate){_file.Position=chunk.Offset;using(var reader=new BinaryReader(_file,Encoding.UTF8,true)){int count;var payload=SPTVFXDemoBinary.ReadChunkEnvelope(reader,out count);if(count!=chunk.Count)throw new InvalidDataException("Recording index mismatch.");return payload;}}}
 /// <summary>
 /// Copies written envelopes verbatim and re-encodes unwritten chunks and the active tail, so the
 /// output holds every frame in order even after a write failure.
 /// </summary>
 internal void CopyChunksTo(BinaryWriter writer){Seal();WaitForWrites();var runtimeState=new RecordingWorldState();if(_sparse)runtimeState.Observe(_worldState.Snapshot());foreach(var chunk in _chunks){var payload=chunk.Written?ReadPayload(chunk):SPTVFXDemoBinary.EncodeRecordingChunk(chunk.Frames,_sparse?runtimeState.Snapshot():null);SPTVFXDemoBinary.WriteChunkEnvelope(writer,chunk.Count,payload);if(!chunk.Written&&_sparse)foreach(var frame in chunk.Frames)runtimeState.Observe(frame as DemoWorldFrame);}if(_active.Count>0)SPTVFXDemoBinary.WriteChunkEnvelope(writer,_active.Count,SPTVFXDemoBinary.EncodeRecordingChunk(_active,_sparse?runtimeState.Snapshot():null));}
 public void Retain(){lock(_gate){if(_references==0)throw new ObjectDisposedException(nameof(RecordingFrameList<T>));_references++;}}
 /// <summary>
 /// Only the release that brings the count to zero seals the list and disposes the file, after the
 /// last write and under _fileGate so no read is mid-seek.
 /// </summary>
 public void Release(){lock(_gate){if(_references==0||--_references!=0)return;_sealed=true;_tail.ContinueWith(_=>{lock(_fileGate)_file.Dispose();},TaskScheduler.Default);}}
 /// <summary>
 /// Enumeration goes through the indexer, so chunks are decoded one at a time as they are reached;
 /// IndexOf and CopyTo are linear scans, and every mutation except Add throws.
 /// </summary>
 public IEnumerator<T> GetEnumerator(){for(int i=0;i<Count;i++)yield return this[i];}System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator(){return GetEnumerator();}public int IndexOf(T item){int i=0;foreach(var value in this){if(EqualityComparer<T>.Default.Equals(value,item))return i;i++;}return-1;}public bool Contains(T item){return IndexOf(item)>=0;}public void CopyTo(T[] array,int arrayIndex){foreach(var value in this)array[arrayIndex++]=value;}public void Clear(){throw new NotSupportedException("Create a new recording stream.");}public void Insert(int index,T item){throw new NotSupportedException();}public bool Remove(T item){throw new NotSupportedException();}public void RemoveAt(int index){throw new NotSupportedException();}
}
/// <summary>
/// Lock-free reference counting with compare-exchange loops. Retain throws once the count has
/// reached zero and overflows as OverflowException. Release returns true only to the caller that
/// takes the count from 1 to 0, and returns false when it is already zero.
/// </summary>
static class ReplayStorageReferences{internal static void Retain(ref int references,string name){int observed=Volatile.Read(ref references);while(true){if(observed<=0)throw new ObjectDisposedException(name);int current=Interlocked.CompareExchange(ref references,checked(observed+1),observed);if(current==observed)return;observed=current;}}internal static bool Release(ref int references){int observed=Volatile.Read(ref references);while(observed>0){int current=Interlocked.CompareExchange(ref references,observed-1,observed);if(current==observed)return observed==1;observed=current;}return false;}}
/// <summary>
/// Read-only list base: subclasses supply Count and Read, the indexer and enumeration go through
/// Read, and every mutator throws unless Add is overridden.
/// </summary>
abstract class ReplayFrameCollection<T>:IList<T>{public abstract int Count{get;}protected abstract T Read(int index);public virtual bool IsReadOnly=>true;public T this[int index]{get=>Read(index);set=>throw new NotSupportedException();}public virtual void Add(T item){throw new NotSupportedException();}public void Clear(){throw new NotSupportedException();}public void Insert(int index,T item){throw new NotSupportedException();}public bool Remove(T item){throw new NotSupportedException();}public void RemoveAt(int index){throw new NotSupportedException();}public bool Contains(T item){return IndexOf(item)>=0;}public int IndexOf(T item){int i=0;foreach(var value in this){if(EqualityComparer<T>.Default.Equals(item,value))return i;i++;}return-1;}public void CopyTo(T[] array,int index){foreach(var value in this)array[index++]=value;}public System.Collections.Generic.IEnumerator<T> GetEnumerator(){for(int i=0;i<Count;i++)yield return Read(i);}System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator(){return GetEnumerator();}}
}
