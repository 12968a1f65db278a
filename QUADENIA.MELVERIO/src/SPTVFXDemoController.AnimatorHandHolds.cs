/*
 * Lets the user edit hand holds in the open animation clip, and adds save-as-new, append, delete
 * and menu actions for the animator window. AnimatorEditableHold decides whether the selected
 * joint may be edited and supplies its reference matrix. NewAnimatorHold, TryMoveAnimatorHold, the
 * inspector and the gizmo use that matrix to move a hold between world space and stored local
 * space. All of them read shared state: _animatorClip, _animatorFrame, _animatorSelected and
 * _animatorWeaponDraft. Releasing a hand writes a trimmed copy of the contacts to
 * _animatorPendingHoldContacts and clears the matching grip on the weapon draft.
 */
using System; using System.Collections.Generic; using System.Linq; using System.IO; using Newtonsoft.Json;
using UnityEngine; using UnityEngine.UI; using TMPro;
namespace QUADENIA.MELVERIO{public sealed partial class SPTVFXDemoController:MonoBehaviour{
    /// <summary>
    /// Succeeds only with the animator open, a joint that passes ActorAnimationPrecision.Joint, a
    /// visual actor, the "tarkov-humanoid" rig, a mapped bone and a limb that TryPoseLimb accepts.
    /// </summary>
    private bool AnimatorEditableHold(string joint,out ActorAnimationContact contact,out Transform bone,out Matrix4x4 reference){
        contact=null;bone=null;reference=Matrix4x4.identity;
        if(!_animatorOpen||!ActorAnimationPrecision.Joint(joint)||AnimatorVisual?.Actor==null||ActorAnimationData.RigFor(FindPoseActor(_poseActorId)?.Appearance)!="tarkov-humanoid")return false;
        // The bone is found by comparing ActorAnimationData.BoneId of each BoneMap key with the
        // joint name, so the first match wins.
        var actor=AnimatorVisual.Actor;bone=actor.BoneMap.FirstOrDefault(p=>ActorAnimationData.BoneId(p.Key)==joint).Value;
        if(bone==null||!TryPoseLimb(bone,out _,out _))return false;
        contact=AnimatorContactAt(_animatorClip,joint,_animatorFrame);
        // A Space 1 hold is measured against the weapon, so it is dropped when the weapon is
        // missing, inactive or carried by this hand.
        if(contact!=null&&contact.Space==1&&(actor.Weapon==null||!actor.Weapon.activeInHierarchy||AnimatorPropCarriedBy(_animatorWeaponDraft,joint)))contact=null;
        // With no hold left, the joint can still be edited if an automatic grip applies; a new
        // hold is then created on the first move.
        if(contact==null&&!AnimatorAutomaticGrip(joint))return false;
        // With no contact, the null-conditional compare is false, so the weapon's world matrix
        // becomes the reference.
        reference=contact?.Space==0?AnimatorContactFrame(actor,_animatorClip,_animatorFrame):actor.Weapon.transform.localToWorldMatrix;
        return true;
    }
    private ActorAnimationContact NewAnimatorHold(string joint,Transform bone,Matrix4x4 reference){
        // The hold starts at the rounded playhead (12.4 gives 12) and may run to the clip's last
        // frame.
        int start=Mathf.RoundToInt(_animatorFrame),end=_animatorClip.Frames;
        // Any later weapon key that hides the weapon, is carried by this hand or clears this
        // side's grip ends the hold one frame earlier. For example, a key at 40 with LeftGrip off
        // gives "lpalm" an end of 39.
        foreach(var key in _animatorClip.Channels.FirstOrDefault(c=>c.Id=="@weapon")?.Keys??new List<ActorAnimationKey>())
            if(key.Frame>_animatorFrame&&(!key.Visible||AnimatorPropCarriedBy(key,joint)||(joint=="lpalm"?!key.LeftGrip:!key.RightGrip)))end=Math.Min(end,key.Frame-1);
        // A later hold on the same joint also cuts this one off the frame before it starts.
        foreach(var other in AnimatorContacts(_animatorClip)??new List<ActorAnimationContact>())if(other.Joint==joint&&other.Start>_animatorFrame)end=Math.Min(end,other.Start-1);
        // Null means no room: the range is empty, or the clip already has 128 or more contacts.
        if(end<start||(AnimatorContacts(_animatorClip)?.Count??0)>=128)return null;
        TryPoseLimb(bone,out var upper,out var middle);
        // Position, rotation and pole are stored relative to the reference. The pole pushes the
        // middle joint 0.3 units away from the midpoint of the upper and end bones, which keeps
        // the current bend.
        return new ActorAnimationContact{Joint=joint,Space=1,Start=start,End=end,Position=(DemoVector3)reference.inverse.MultiplyPoint3x4(bone.position),Rotation=(DemoQuaternion)(Quaternion.Inverse(reference.rotation)*bone.rotation),Pole=(DemoVector3)reference.inverse.MultiplyPoint3x4(middle.position+(middle.position-(upper.position+bone.position)*.5f).normalized*.3f)};
    }
    private bool TryMoveAnimatorHold(Transform bone,Vector3? worldPosition,Quaternion? worldRotation){
        // The moved bone must be the bone of the selected joint, so a drag on any other bone is
        // refused.
        if(!_animatorOpen||bone==null||!AnimatorEditableHold(_animatorSelected,out var hold,out var holdBone,out var reference)||bone!=holdBone)return false;
        BeginAnimatorEdit();
        if(hold==null){
            hold=NewAnimatorHold(_animatorSelected,bone,reference);
            // Returns true even without a new hold, so the caller treats the move as handled and
            // only the status message changes.
            if(hold==null){_animatorStatus.text="No room for a hold before the next release; move to an earlier frame";return true;}
            // The list is created first because the new hold is added through AnimatorContacts.
            if(_animatorClip.Contacts==null)_animatorClip.Contacts=new List<ActorAnimationContact>();
            AnimatorContacts(_animatorClip).Add(hold);
        }
        if(worldPosition.HasValue)hold.Position=(DemoVector3)reference.inverse.MultiplyPoint3x4(worldPosition.Value);
        // Setting a rotation locks it, so the inspector and gizmo show the stored rotation instead
        // of following the bone.
        if(worldRotation.HasValue){hold.Rotation=(DemoQuaternion)(Quaternion.Inverse(reference.rotation)*worldRotation.Value);hold.LockRotation=true;}
        _animatorContactId=hold.Id;_animatorMotionDirty=true;_animatorTimelineDirty=true;InvalidatePosePreviewHistory();RefreshAnimatorUi();
        _animatorStatus.text="Hold adjusted · frames "+hold.Start+"–"+hold.End;
        return true;
    }
    /// <summary>
    /// Uses the hold's stored position when a hold exists, otherwise the bone's current position in
    /// reference space. Uses the stored rotation only when it is locked, and falls back to the
    /// ordinary selection value when the joint cannot be edited.
    /// </summary>
    private ActorAnimationKey AnimatorInspectorValue(){ if(!AnimatorEditableHold(_animatorSelected,out var existing,out var bone,out var reference))return SelectedAnimatorValue(); return new ActorAnimationKey{Position=existing!=null?existing.Position:(DemoVector3)reference.inverse.MultiplyPoint3x4(bone.position), Rotation=(DemoQuaternion)(existing!=null&&existing.LockRotation?(Quaternion)existing.Rotation:Quaternion.Inverse(reference.rotation)*bone.rotation)}; }
    private void AnimatorHoldGizmoPose(Transform target,ref Vector3 position,ref Quaternion rotation){
        // The gizmo is redrawn only for an existing hold on the target bone; it is left alone in
        // every other case.
        if(!AnimatorEditableHold(_animatorSelected,out var hold,out var bone,out var reference)||bone!=target||hold==null)return;
        position=reference.MultiplyPoint3x4((Vector3)hold.Position);if(hold.LockRotation)rotation=reference.rotation*(Quaternion)hold.Rotation;
    }
    /// <summary>
    /// Fields 0–2 are position axes and 3–5 are signed Euler angles, and field 6 or higher is
    /// refused. For example, field 4 with value 30 sets the Y angle to 30 and applies
    /// reference.rotation*Euler(e). Values are clamped to ±1000.
    /// </summary>
    private bool SetAnimatorHoldTransform(int field,float value){ if(!AnimatorEditableHold(_animatorSelected,out _,out var bone,out var reference))return false; if(field>=6){RefreshAnimatorUi();_animatorStatus.text="Move or rotate the hold to adjust this hand or foot";return true;} var v=AnimatorInspectorValue(); Vector3 e=field<3?(Vector3)v.Position:SignedPoseEuler((Quaternion)v.Rotation); e[field%3]=Mathf.Clamp(value,-1000f,1000f); BeginAnimatorEdit(); TryMoveAnimatorHold(bone,field<3?reference.MultiplyPoint3x4(e):(Vector3?)null,field<3?(Quaternion?)null:reference.rotation*Quaternion.Euler(e)); EndAnimatorEdit(); RenderActorAnimator(); RefreshAnimatorUi(); return true; }
    /// <summary>
    /// Checks in order: a hold or automatic grip offers Release, a carried prop shows Carries, and
    /// anything else offers Fit grip.
    /// </summary>
    private string AnimatorHandLabel(string joint){ string side=joint=="lpalm"?"Left":"Right"; return AnimatorContactOwnsHand(_animatorClip,joint,_animatorFrame,_animatorWeaponDraft)||AnimatorAutomaticGrip(joint)?"Release "+side.ToLowerInvariant()+" hand":AnimatorPropCarriedBy(_animatorWeaponDraft,joint)?side+" hand carries":"Fit "+side.ToLowerInvariant()+" grip"; }
    /// <summary>
    /// A hold that owns the hand is released, and a carrying hand opens its channel on tab 0.
    /// Otherwise the side's grip flag on the weapon setting is flipped.
    /// </summary>
    private void ToggleAnimatorHandHold(string joint){ if(_animatorBusy)return; if(AnimatorContactAt(_animatorClip,joint,_animatorFrame)!=null&&AnimatorContactOwnsHand(_animatorClip,joint,_animatorFrame,_animatorWeaponDraft)){ReleaseAnimatorHold(joint);return;} if(AnimatorPropCarriedBy(_animatorWeaponDraft,joint)){SelectAnimatorChannel(joint);SetAnimatorRightTab(0);return;} EditAnimatorWeaponSetting(k=>{if(joint=="lpalm")k.LeftGrip=!k.LeftGrip;else k.RightGrip=!k.RightGrip;},false); }
    /// <summary>
    /// The actor is rendered and the released grip captured before the contacts change, so the
    /// capture sees the pose still held.
    /// </summary>
    private void ReleaseAnimatorHold(string joint){ var contact=AnimatorContactAt(_animatorClip,joint,_animatorFrame); if(contact==null)return; BeginAnimatorEdit(); RenderActorAnimator(); CaptureReleasedAnimatorGrip(joint);
        // The JSON round trip builds new contact objects, so the trim below changes only the
        // pending list, not the clip's own contacts.
        _animatorPendingHoldContacts=JsonConvert.DeserializeObject<List<ActorAnimationContact>>(JsonConvert.SerializeObject(AnimatorContacts(_animatorClip)));
        // The hold ends on the frame before the playhead. At frame 20 with Start 12, End becomes
        // 19 and BlendIn is capped at 7. With Start 20, release is 19, which is before Start, so
        // the hold is removed.
        var draft=_animatorPendingHoldContacts.First(c=>c.Id==contact.Id);int release=Mathf.RoundToInt(_animatorFrame)-1;
        if(release<draft.Start)_animatorPendingHoldContacts.Remove(draft);else {draft.End=release;draft.BlendOut=0;draft.BlendIn=Math.Min(draft.BlendIn,release-draft.Start);}
        // The weapon draft is copied before its grip is cleared, and the copy is also stored as
        // the "@weapon" override.
        var next=_animatorWeaponDraft.Copy();if(joint=="lpalm")next.LeftGrip=false;else if(joint=="rpalm")next.RightGrip=false;_animatorWeaponDraft=next;_animatorOverrides["@weapon"]=next;
        AnimatorPoseChanged(); EndAnimatorEdit(); RefreshAnimatorUi(); }
    private void SaveNewActorAnimation(){
        if(_animatorBusy||ImportedAnimatorOpen||_animatorClip==null)return;
        try{
            // Manipulation, curve drags and overrides are settled first so the copy includes every
            // pending change.
            EndPoseManipulation();EndAnimatorCurveDrag();CommitAnimatorOverrides();EndAnimatorEdit();
            // Same editor; this copy becomes the new file and the original remains untouched on disk.
            var copy=_animatorClip.Copy();copy.Id=Guid.NewGuid().ToString("N");copy.Name=string.IsNullOrWhiteSpace(_animatorName.text)?"Animation":_animatorName.text.Trim();
            // The saved copy becomes the open clip with a fresh "N"-format GUID, and undo, redo
            // and the scene placement are reset.
            ActorAnimationLibrary.Save(AnimatorLibraryDirectory,copy,false);_animatorClip=copy;_animatorPlacement=null;_animatorUndo.Clear();_animatorRedo.Clear();_animatorDirty=false;
            _animatorLibrarySnapshot=JsonConvert.SerializeObject(copy);_animatorSceneSnapshot=null;SaveAnimatorClipPreview();RefreshAnimatorDestinations(false);RefreshAnimatorLibrary();RefreshAnimatorUi();_animatorStatus.text="Saved a new library clip; original preserved";
        }catch(Exception ex){_animatorStatus.text=ex.Message;}
    }
    private void ShowAppendActorAnimation(RectTransform anchor){
        if(_animatorBusy||ImportedAnimatorOpen)return; Directory.CreateDirectory(AnimatorLibraryDirectory);
        // Files are listed in path order. A file that fails to read yields a default pair whose
        // null Value filters it out.
        var options=Directory.GetFiles(AnimatorLibraryDirectory,"*.animation.json").OrderBy(p=>p).Select(path=>{try{string name=ActorAnimationLibrary.Read(path).Name;return Choice(name,()=>AppendActorAnimation(path));}catch{return default(KeyValuePair<string,Action>);}}).Where(c=>c.Value!=null).ToArray();
        if(options.Length==0){_animatorStatus.text="Save a clip to the library before appending";return;}
        SPTVFXChoiceMenu.Show(anchor,_font,options);
    }
    private void AppendActorAnimation(string path){
        if(_animatorBusy||ImportedAnimatorOpen)return;
        try{
            EndPoseManipulation();CommitAnimatorOverrides();EndAnimatorEdit();var next=ActorAnimationLibrary.Read(path);
            // Clips in "humanoid-motion-v1" are retargeted onto the current clip's rig from the
            // actor's rest pose before joining.
            if(next.Rig=="humanoid-motion-v1")next=HumanoidRetargeter.ToTarget(next,AnimatorVisual.AnimatorRest,_animatorClip.Rig);
            // continueAt keeps the old clip's length, so the playhead lands where the appended
            // motion begins.
            var joined=ActorAnimationAppend.Join(_animatorClip,next,0.2f);float continueAt=_animatorClip.Frames;
            BeginAnimatorEdit();_animatorClip=joined;EndAnimatorEdit();_animatorPlacement=null;_animatorFrame=continueAt;_animatorViewFrames=joined.Frames;_animatorViewStart=0;_animatorSelectedKeys.Clear();RefreshAnimatorDestinations(true);ResetAnimatorPreviewRange();RebuildAnimatorHierarchy();SampleActorAnimator();_animatorStatus.text="Appended with a 0.2 s transition; save as a new joined clip";
        }catch(Exception ex){_animatorStatus.text=ex.Message;}
    }
    /// <summary>
    /// The id is the file name before its first dot ("abc.animation.json" gives "abc"), and the
    /// name falls back to the file name. Deleting the open clip clears its library snapshot.
    /// </summary>
    private void RequestDeleteAnimatorLibraryClip(string path){ if(_animatorBusy)return; string id=Path.GetFileName(path).Split('.')[0], name; try{name=ActorAnimationLibrary.Read(path).Name;}catch{name=Path.GetFileName(path);} _animatorPlaying=false; EndPoseManipulation(); ConfirmWorkspaceAction("Delete animation","Delete “"+name+"” from the library?\nClips on the timeline stay.","Delete",()=>{try{ActorAnimationLibrary.Delete(AnimatorLibraryDirectory,id);if(_animatorClip?.Id==id){_animatorLibrarySnapshot=null;RefreshAnimatorDestinations(false);}RefreshAnimatorLibrary();_animatorStatus.text="Deleted from library";}catch(Exception ex){_animatorStatus.text="Could not delete: "+ex.Message;}});}
    /// <summary>
    /// Moves the secondary buttons into a hidden container so they still exist for
    /// FindAnimatorButton and their handlers, while menus offer their actions.
    /// </summary>
    private void BuildAnimatorMenus(){
        void Secondary(Transform item){ item.SetParent(_animatorSecondaryControls,false); }
        _animatorSecondaryControls=StretchChild("Secondary animator actions",_animatorWindow,0,0,0,0);
        // Secondary actions are reachable from the File, Help and viewport menus.
        foreach(string name in new[]{"New","Save new clip","Remove from timeline","Quick guide","Preferences"})Secondary(FindAnimatorButton(name).transform);
        var viewportTools=(RectTransform)_animatorViewport.Find("Viewport tools");
        Secondary(viewportTools.Find("Shift rotation snap"));
        // The tool group's children are lifted onto the viewport itself before the emptied group
        // is hidden.
        foreach(var child in viewportTools.Cast<Transform>().ToArray())child.SetParent(_animatorViewport,false);viewportTools.gameObject.SetActive(false);
        // All skeleton bones, finger detail, stretch, overlay opacity and rotation snapping share Rig options.
        foreach(var item in new[]{_animatorAllBonesLabel,_animatorDetailLabel,_animatorStretchLabel,_animatorGhostLabel,_animatorTrailLabel,_animatorGhostSpacingLabel})Secondary(item.transform.parent);
        Secondary(_animatorRigAlpha.transform);Secondary(_animatorViewport.Find("Rig opacity"));
        _animatorSecondaryControls.gameObject.SetActive(false);
        // The choices are built on each click, so the scene label and the "Remove from timeline"
        // entry follow the current placement.
        _animatorFileMenu=AnimatorButton(_animatorWindow,"Clip ▾",0,8,72,()=>SPTVFXChoiceMenu.Show(_animatorFileMenu.transform as RectTransform,_font,new[]{Choice("New animation",NewActorAnimation),Choice("Save clip",()=>SaveActorAnimation(false)),Choice("Save as new clip",SaveNewActorAnimation),Choice(_animatorPlacement==null?"Use in scene":"Update in scene",()=>SaveActorAnimation(true))}.Concat(_animatorPlacement!=null?new[]{Choice("Remove from timeline",RemoveAnimatorPlacement)}:Enumerable.Empty<KeyValuePair<string,Action>>()).ToArray()));
        _animatorHelpMenu=AnimatorButton(_animatorWindow,"Help ▾",0,8,72,()=>SPTVFXChoiceMenu.Show(_animatorHelpMenu.transform as RectTransform,_font,new[]{Choice("Quick guide",()=>{_animatorGuide.gameObject.SetActive(true);_animatorGuide.SetAsLastSibling();}),Choice("Preferences",SPTMVMUI.OpenAppearancePreferences)}));
        _animatorRigMenu=AnimatorButton(_animatorViewport,"Rig options ▾",0,0,108,ShowAnimatorRigMenu);
        _animatorMotionMenu=AnimatorButton(_animatorViewport,"Motion ▾",0,0,88,ShowAnimatorMotionMenu);
        _animatorPrimaryTools=new[]{_animatorToolLabel.transform.parent,_animatorRotateLabel.transform.parent,_animatorSpaceLabel.transform.parent,FindAnimatorButton("Frame actor").transform,_animatorFrameJointLabel.transform.parent,_animatorRigLabel.transform.parent,_animatorRigMenu.transform,_animatorMotionMenu.transform}.Cast<RectTransform>().ToArray();
        _animatorStatus.enableWordWrapping=_animatorPersistence.enableWordWrapping=false;
        _animatorHoverJoint.enableWordWrapping=_animatorMotionLegend.enableWordWrapping=false;_animatorSelectionLabel.enableWordWrapping=false;
        // The save button is tinted as selected and registered with the theme so later theme
        // changes keep that colour.
        var save=FindAnimatorButton("Save clip").GetComponent<Image>();save.color=SPTVFXUITheme.Selected;SPTVFXUITheme.Track(save,save.color);
        foreach(var field in _animatorTransformInputs){field.textComponent.fontStyle=FontStyles.Normal;field.textComponent.fontSize=12;}
        AnimatorHint(_animatorRigMenu.gameObject,"Skeleton detail, finger joints, bone stretch, overlay opacity and rotation snapping.");
        AnimatorHint(_animatorMotionMenu.gameObject,"Ghost poses, joint trails and ghost frame spacing.");
    }
    private void ShowAnimatorRigMenu()
    {
        // The bone and stretch entries invoke the hidden buttons so their existing handlers run.
        // Finger detail is toggled here and the pose helpers recached. Opacity updates the slider
        // without firing its event.
        SPTVFXChoiceMenu.Show(_animatorRigMenu.transform as RectTransform,_font,new[]{Choice(($"{(_poseShowAllBones?"✓ ":"")}All skeleton bones"),()=>{_animatorAllBonesLabel.GetComponentInParent<Button>(true).onClick.Invoke();}),Choice(($"{(_animatorHandDetail?"✓ ":"")}Finger detail for selected hand"),()=>{_animatorHandDetail=!_animatorHandDetail;CachePoseHelpers(AnimatorVisual.Actor);RefreshAnimatorViewportLabels();}),Choice(($"{(_poseAllowBoneStretch?"✓ ":"")}Allow bone stretching"),()=>{_animatorStretchLabel.GetComponentInParent<Button>(true).onClick.Invoke();}),Choice("Overlay opacity…",()=>SPTVFXChoiceMenu.Show(_animatorRigMenu.transform as RectTransform,_font,new[]{25,50,75,100}.Select(percent=>Choice(percent+"%",()=>{_animatorRigOpacity=percent/100f;_animatorRigAlpha.SetValueWithoutNotify(_animatorRigOpacity);})))),Choice("Rotation snap…",ShowAnimatorRotationSnapMenu)});
    }
    private void ShowAnimatorRotationSnapMenu()
    {
        var anchorTransform=(RectTransform)_animatorRigMenu.transform;
        // A custom angle accepts values from 0.1 to 180 degrees; the presets call RotationSnap.Set
        // directly.
        SPTVFXChoiceMenu.Show(anchorTransform,_font,new[]{Choice("Custom angle…",()=>SPTVFXChoiceMenu.ShowNumber(anchorTransform,_font,"Degrees",RotationSnap.Angle,.1f,180f,RotationSnap.Set))}.Concat(new[]{1f,5f,10f,15f,22.5f,30f,45f,60f,75f,90f,120f,180f}.Select(angle=>Choice(angle+"°",()=>RotationSnap.Set(angle)))));
    }
    /// <summary>
    /// Each choice marks the motion overlay dirty so ghosts and trails are rebuilt with the new
    /// setting.
    /// </summary>
    private void ShowAnimatorMotionMenu(){SPTVFXChoiceMenu.Show(_animatorMotionMenu.transform as RectTransform,_font,new[]{Choice(($"{(_animatorGhosts?"✓ ":"")}Ghost poses"),()=>{_animatorGhosts=!_animatorGhosts;_animatorMotionDirty=true;RefreshAnimatorMotionControls();}),Choice(($"{(_animatorTrail?"✓ ":"")}Selected joint trail"),()=>{_animatorTrail=!_animatorTrail;_animatorMotionDirty=true;RefreshAnimatorMotionControls();})}.Concat(new[]{1,5,10}.Select(spacing=>Choice("Ghost spacing: "+spacing+" frames",()=>{_animatorGhostSpacing=spacing;_animatorMotionDirty=true;RefreshAnimatorMotionControls();}))));}
}}
