/*
 * Plays layer-0 animation placements back to back on one actor. The constructor sorts placements
 * by start, snapshots their timing fields, and builds one evaluation per placement. A root-matched
 * placement is rebased onto the end pose of the placement it joins. Sample picks the placement
 * active at a time and evaluates it; during a blend-in it also exposes the preceding placement,
 * frozen at its end pose, with a smoothstep Weight. Matches and OriginMatches let a caller decide
 * whether this cached sequence still fits the current placements and origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QUADENIA.MELVERIO {
internal sealed class ActorAnimationSequence { private readonly ActorAnimationPlacement[] _placements; private readonly ActorAnimationClip[] _clips; private readonly float[] _starts; private readonly float[] _ends; private readonly float[] _speeds; private readonly float[] _blends; private readonly bool[] _matches; private readonly ActorAnimationEvaluation[] _evaluations; private readonly DemoVector3 _originPosition; private readonly DemoQuaternion _originRotation; private readonly float _originScale; internal ActorAnimationEvaluation Current, Previous; internal ActorAnimationPlacement Placement, PreviousPlacement; internal float Time, PreviousTime, Weight = 1f;
internal ActorAnimationSequence(List<ActorAnimationPlacement> placements, DemoActorPoseState origin, Dictionary<string,DemoActorPoseBone> rest){ _originPosition=origin.Position; _originRotation=origin.Rotation; _originScale=origin.Scale; _placements=placements.Where(p=>p.Layer==0).OrderBy(p=>p.Start).ThenBy(p=>p.Id,StringComparer.Ordinal).ToArray(); _clips=_placements.Select(p=>p.Clip).ToArray(); _starts=_placements.Select(p=>p.Start).ToArray(); _ends=_placements.Select(p=>p.End).ToArray(); _speeds=_placements.Select(p=>p.Speed).ToArray(); _blends=_placements.Select(p=>p.BlendIn).ToArray(); _matches=_placements.Select(p=>p.MatchRoot).ToArray(); _evaluations=new ActorAnimationEvaluation[_placements.Length]; for(int i=0;i<_placements.Length;i++){ var p=_placements[i]; var state=origin.Copy(); if(i>0&&p.MatchRoot&&Joined(_placements[i-1],p)){ var previous=_evaluations[i-1]; previous.Sample(_placements[i-1].SourceTime(_placements[i-1].End)); var previousRoot=new ActorAnimationKey(); var channel=p.Clip.Channels.FirstOrDefault(c=>c.Id=="@root"); if(channel!=null) ActorAnimationData.Sample(channel,0f,previousRoot); state.Rotation=(DemoQuaternion)((Quaternion)previous.Pose.Rotation*LightAttachmentMath.Inverse((Quaternion)previousRoot.Rotation)); state.Position=(DemoVector3)((Vector3)previous.Pose.Position-(Quaternion)state.Rotation*(Vector3)previousRoot.Position); state.Scale=previous.Pose.Scale/previousRoot.Scale.X; } _evaluations[i]=new ActorAnimationEvaluation(p.Clip,state,rest); } }
internal static bool Joined(ActorAnimationPlacement a, ActorAnimationPlacement b) => Math.Abs(a.End-b.Start)<0.0002f;
internal bool OriginMatches(DemoActorPoseState origin) => _originPosition.Equals(origin.Position) && _originRotation.Equals(origin.Rotation) && _originScale==origin.Scale;
/// <summary>
/// The snapshot arrays catch in-place edits to the same placement objects, and clips are compared
/// by reference.
/// </summary>
internal bool Matches(List<ActorAnimationPlacement> placements){ if(placements==null||placements.Count(p=>p.Layer==0)!=_placements.Length) return false; for(int i=0;i<_placements.Length;i++){ var p=_placements[i]; if(p.Layer!=0||!placements.Contains(p)||!ReferenceEquals(p.Clip,_clips[i])||p.Start!=_starts[i]||p.End!=_ends[i]||p.Speed!=_speeds[i]||p.BlendIn!=_blends[i]||p.MatchRoot!=_matches[i]) return false; } return true; }
/// <summary>
/// Every placement containing the time is checked and the last one wins, so at a shared boundary
/// the later placement is used. For example, Start 2, BlendIn 0.5 and time 2.25 give n = 0.5 and
/// Weight 0.5. Once Weight reaches 1, no previous placement is sampled.
/// </summary>
internal void Sample(float time){ Placement=null; int i; for(i=0;i<_placements.Length;i++){ var p=_placements[i]; if(time>=p.Start&&time<=p.End) Placement=p; } Current=Previous=null; PreviousPlacement=null; Weight=1f; if(Placement==null) return; i=Array.IndexOf(_placements,Placement); Current=_evaluations[i]; Time=Placement.SourceTime(time); Current.Sample(Time); if(i==0||Placement.BlendIn<=0f||!Joined(_placements[i-1],Placement)) return; float a=Math.Min(Placement.BlendIn,Placement.End-Placement.Start), n=Math.Max(0f,Math.Min(1f,(time-Placement.Start)/a)); Weight=n*n*(3f-2f*n); if(Weight>=1f) return; PreviousPlacement=_placements[i-1]; Previous=_evaluations[i-1]; PreviousTime=PreviousPlacement.SourceTime(PreviousPlacement.End); Previous.Sample(PreviousTime); } }
}
