/*
 * Draws and edits the key-frame timeline for the open actor animation clip. It renders channel
 * rows, keys, contact bars, the play range, ruler ticks, the box-selection rectangle and the
 * playhead, and turns pointer and wheel input into selection, key moves, scrubbing, duplication
 * and deletion. Edits set _animatorTimelineDirty, and RenderAnimatorTimeline clears that flag and
 * rebuilds every mark. A press records the anchor frame and row, a drag start snapshots the
 * selected keys' frames, and each drag moves them by a clamped offset from that snapshot. Drag end
 * then commits the edit or applies the box selection, and _animatorEdgePointer lets per-frame
 * polling keep scrolling and dragging while the pointer rests near an edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
namespace QUADENIA.MELVERIO
{
    public sealed partial class SPTVFXDemoController : MonoBehaviour
    {
        /// <summary>
        /// Converts the pointer to rect coordinates with the origin at the top-left and y growing
        /// downward. For example, with xMin -100, yMax 50 and local point (-90, 30), the result is
        /// (10, 20); key hit points use this same space.
        /// </summary>
        Vector2 AnimatorLocal(RectTransform rect, PointerEventData e)
        {
            Vector2 p; RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, e.position, e.pressEventCamera, out p);
            return new Vector2(p.x - rect.rect.xMin, rect.rect.yMax - p.y);
        }
        void RenderAnimatorTimeline()
        {
            _animatorTimelineDirty = false;
            if (_animatorClip == null) return;
            // Imported source frames are rebuilt only when the clip's fps or frame count no longer
            // matches the cached values.
            if (ImportedAnimatorOpen && (_importedSourceFps != _animatorClip.Fps || _importedSourceLength != _animatorClip.Frames)) RebuildImportedSourceFrames();
            // The visible window spans at least one frame and at most the whole clip, and its
            // start keeps it inside the clip: with 60 frames and 20 in view, the start is clamped
            // to 0..40.
            _animatorViewFrames = Mathf.Clamp(_animatorViewFrames, 1f, _animatorClip.Frames);
            _animatorViewStart = Mathf.Clamp(_animatorViewStart, 0f, _animatorClip.Frames - _animatorViewFrames);
            ActorAnimationClip clip = _animatorClip; _animatorTimelineChannels.Clear();
            // A channel is listed if all channels are shown, or it has more than one key, is
            // animated in the import, is selected, is the root, is the weapon outside import mode,
            // or carries a contact. OrderBy is stable, so the root comes first, the weapon second,
            // and the rest keep clip order.
            _animatorTimelineChannels.AddRange(clip.Channels.Where(c=>_animatorShowAll|| c.Keys.Count>1 || ImportedChannelAnimated(c.Id) || c.Id==_animatorSelected || c.Id=="@root" || (!ImportedAnimatorOpen&&c.Id=="@weapon") || (AnimatorContacts(clip)!=null&&AnimatorContacts(clip).Any(contact=>contact.Joint==c.Id))).OrderBy(c=>c.Id=="@root"?0:(!ImportedAnimatorOpen&&c.Id=="@weapon")?1:2));
            Rect ard=_animatorTimeBody.rect; int maximumRows = Mathf.FloorToInt(ard.height / AnimatorRowHeight);
            // This is a one-shot request: if the selected channel is scrolled out of view, it
            // becomes the top row. It is skipped during box selection, which scrolls rows itself.
            if (_animatorRevealChannel && !_animatorBoxSelecting) { int selectedRow=_animatorTimelineChannels.FindIndex(c=>c.Id==_animatorSelected); if (selectedRow>=0 && (selectedRow<_animatorTimelineOffset || selectedRow>=_animatorTimelineOffset+maximumRows)) _animatorTimelineOffset=selectedRow; _animatorRevealChannel=false; }
            // The offset is clamped so the last page stays full; with 30 channels and 12 rows it
            // ranges over 0..18.
            _animatorTimelineOffset = Mathf.Clamp(_animatorTimelineOffset, 0, Mathf.Max(0, _animatorTimelineChannels.Count - maximumRows));
            // The label pool only grows. Each button captures its own rowIndex and adds the offset
            // at click time, so a label keeps working after scrolling.
            while (_animatorTimeNames.Count < maximumRows) {
                int rowIndex = _animatorTimeNames.Count;
                TextMeshProUGUI row = Text("Channel name", _animatorTimelinePanel, "", 12, FontStyle.Normal, TextColor, 10, AnimatorBodyTop, 200, 24);
                row.raycastTarget = true;
                Button button = row.gameObject.AddComponent<Button>(); button.targetGraphic = row; button.transition = Selectable.Transition.None;
                button.onClick.AddListener(()=>{ int actual=_animatorTimelineOffset+rowIndex; if (actual<_animatorTimelineChannels.Count) SelectAnimatorChannel(_animatorTimelineChannels[actual].Id); });
                _animatorTimeNames.Add(row);
            }
            _animatorTimeGraphic.Marks.Clear(); _animatorVisibleKeys.Clear();
            Rect r = _animatorTimeBody.rect;
            for(int i=0;i<_animatorTimeNames.Count;i++){
                int index = i + _animatorTimelineOffset;
                // In curve mode every channel label is hidden, and no row, key or contact mark is
                // drawn.
                bool visible = !_animatorCurves && i < maximumRows && index < _animatorTimelineChannels.Count;
                TextMeshProUGUI label = _animatorTimeNames[i];
                label.gameObject.SetActive(visible);
                if (!visible) continue;
                ActorAnimationChannel channel = _animatorTimelineChannels[index];
                label.text = AnimatorChannelLabel(channel);
                label.color = channel.Id == _animatorSelected ? Accent : TextColor;
                SetPanelRect(label.rectTransform, 10, AnimatorBodyTop + i * AnimatorRowHeight, 200, 24);
                // Mark rectangles use y-up body coordinates, so row i sits (i+1) row heights below
                // the top. One pixel less than the row height leaves a gap between the stripes.
                _animatorTimeGraphic.Box(new Rect(r.xMin, r.yMax - (i + 1) * AnimatorRowHeight, r.width, AnimatorRowHeight - 1f), channel.Id == _animatorSelected ? SPTVFXUITheme.Selected : (i % 2 == 0 ? SPTVFXUITheme.Panel : SPTVFXUITheme.Header), false);
                if (AnimatorContacts(clip) != null) foreach (ActorAnimationContact contact in AnimatorContacts(clip).Where(c => c.Joint == channel.Id)) {
                    // The contact bar ends at End+1 so that the end frame is drawn as included;
                    // both ends are clipped to the visible body.
                    float first = Mathf.Clamp(AnimatorX(contact.Start), 0f, r.width), last = Mathf.Clamp(AnimatorX(contact.End + 1), 0f, r.width);
                    _animatorTimeGraphic.Box(new Rect(r.xMin + first, r.yMax - (i + 1) * AnimatorRowHeight + 1f, last - first, 3f), new Color(Accent.r, Accent.g, Accent.b, 0.8f), false);
                }
                DrawImportedSourceKeys(channel, i, r);
                // Keys outside the view are neither drawn nor added to the hit list. Each stored
                // point is the key's center in top-left coordinates, which the press handler tests
                // directly.
                foreach (ActorAnimationKey key in channel.Keys) { float x = AnimatorX(key.Frame); if (x < 0 || x > r.width) continue;
                    Vector2 point = new Vector2(x, (i + 0.5f) * AnimatorRowHeight);
                    _animatorVisibleKeys.Add(new AnimatorVisibleKey { Channel = channel, Key = key, Point = point });
                    bool selected = _animatorSelectedKeys.Contains(key);
                    _animatorTimeGraphic.Box(new Rect(r.xMin + x - 5, r.yMax - point.y - 5, 10, 10), selected ? Accent : TextColor, true); }
            }
            // Shades the range between in and out faintly, then draws a 1-pixel line at each
            // boundary that falls inside the view.
            if (_animatorRangeEnabled) { float iX=Mathf.Clamp(AnimatorX(_animatorRangeIn),0,r.width), oX=Mathf.Clamp(AnimatorX(_animatorRangeOut),0,r.width); _animatorTimeGraphic.Box(new Rect(r.xMin+iX,r.yMin,oX-iX,r.height),new Color(Accent.r,Accent.g,Accent.b,.07f),false); foreach(int f in new[]{_animatorRangeIn,_animatorRangeOut}){float x=AnimatorX(f); if(x>=0&&x<=r.width)_animatorTimeGraphic.Box(new Rect(r.xMin+x,r.yMin,1,r.height),new Color(Accent.r,Accent.g,Accent.b,.7f),false);}}
            // The first tick is the smallest multiple of step at or after the view start: with
            // step 10 and start 23, ticks begin at 30.
            int step = AnimatorTickStep(_animatorViewFrames, r.width); float firstFrame = Mathf.Ceil(_animatorViewStart / step) * step;
            // Labels stop once the frame passes the view end, and each label's x is capped so its
            // 48-pixel width stays inside the body.
            for(int i=0;i<_animatorRulerLabels.Count;i++){ float frame=firstFrame+i*step,x=AnimatorX(frame); TextMeshProUGUI label=_animatorRulerLabels[i]; bool visible=frame<=_animatorViewStart + _animatorViewFrames; label.gameObject.SetActive(visible); if(!visible)continue; label.text=((int)frame).ToString();SetPanelRect(label.rectTransform, Mathf.Min(x + 4f, r.width - 48f), 0f, 48f, 22); _animatorTimeGraphic.Box(new Rect(r.xMin+x,r.yMin,1,r.height),SPTVFXUITheme.Line,false);}
            // The box is rebuilt from stored frames and absolute rows, so it follows the content
            // while edge scrolling moves the view. Row positions are made relative to the current
            // offset and clamped to the body.
            if (_animatorBoxSelecting) { _animatorBoxStart=new Vector2(Mathf.Clamp(AnimatorX(_animatorBoxFrameStart),0,r.width),Mathf.Clamp((_animatorBoxRowStart-_animatorTimelineOffset)*AnimatorRowHeight,0,r.height)); _animatorBoxEnd=new Vector2(Mathf.Clamp(AnimatorX(_animatorBoxFrameEnd),0,r.width),Mathf.Clamp((_animatorBoxRowEnd-_animatorTimelineOffset)*AnimatorRowHeight,0,r.height)); float lx=Mathf.Min(_animatorBoxStart.x,_animatorBoxEnd.x); _animatorTimeGraphic.Box(new Rect(r.xMin+lx,r.yMax-Mathf.Max(_animatorBoxStart.y,_animatorBoxEnd.y),Mathf.Abs(_animatorBoxEnd.x-_animatorBoxStart.x),Mathf.Abs(_animatorBoxEnd.y-_animatorBoxStart.y)),new Color(Accent.r,Accent.g,Accent.b,.25f),false); }
            if(_animatorCurves)RenderAnimatorCurves(); _animatorTimeGraphic.SetVerticesDirty();
            _animatorFilterLabel.text = _animatorShowAll ? "All channels" : "Animated + selected";
            UpdateAnimatorPlayhead();
            RefreshAnimatorEditControls();
        }
        /// <summary>
        /// Hides the playhead when its frame is outside the view. Seconds are frame/fps formatted
        /// with the invariant culture, and the frame field is left alone while it has focus.
        /// </summary>
        void UpdateAnimatorPlayhead(){ if(_animatorClip==null)return; float x=AnimatorX(_animatorFrame); _animatorPlayhead.gameObject.SetActive(x>=0&&x<=_animatorTimeBody.rect.width); SetPanelRect(_animatorPlayhead,x-1,0,2,_animatorTimeBody.rect.height); _animatorTimeLabel.text = "/ " + _animatorClip.Frames + "   ·   " + (_animatorFrame/_animatorClip.Fps).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s";if(!_animatorFrameInput.isFocused) _animatorFrameInput.SetTextWithoutNotify(Mathf.RoundToInt(_animatorFrame).ToString()); _animatorPlayLabel.text=_animatorPlaying?"Pause":"Play"; }
        void PressAnimatorTimeline(PointerEventData e)
        {
            if (_animatorCurves) { PressAnimatorCurve(e); return; }
            // Pending pose overrides block all timeline editing until they are keyed or reverted.
            if (_animatorOverrides.Count>0) { _animatorStatus.text = "Key or revert the pose first"; return; }
            _animatorPlaying = false; Vector2 point = AnimatorLocal(_animatorTimeBody, e);
            // Picks the nearest visible key within 10 pixels horizontally and 12 vertically,
            // ranked by squared distance.
            AnimatorVisibleKey hit = _animatorVisibleKeys.Where(k => Mathf.Abs(k.Point.x - point.x) <= 10 && Mathf.Abs(k.Point.y - point.y) <= 12).OrderBy(k => (k.Point - point).sqrMagnitude).FirstOrDefault();
            bool additive = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // An unmodified click on empty space may seek to an imported source key instead; if it
            // does, no selection or box starts.
            if (hit.Key == null && !additive && SeekImportedSourceKey(point)) { _animatorDragFrames.Clear(); return; }
            // The anchor row is stored as a fractional absolute row (offset plus y over row
            // height), so later scrolling does not shift it. A box selection starts only when no
            // key was hit.
            _animatorDragFrames.Clear(); _animatorBoxStart = _animatorBoxEnd = point; _animatorBoxSelecting = hit.Key == null; _animatorBoxFrameStart = _animatorBoxFrameEnd = AnimatorFrameAt(point.x); _animatorBoxRowStart = _animatorBoxRowEnd = _animatorTimelineOffset + point.y / AnimatorRowHeight; _animatorEdgeRows = 0f;
            if (hit.Key != null) {
                // A plain click on an already selected key keeps the whole selection so it can be
                // dragged as a group; a plain click on any other key replaces the selection.
                if (!additive && !_animatorSelectedKeys.Contains(hit.Key)) _animatorSelectedKeys.Clear();
                if (additive && _animatorSelectedKeys.Contains(hit.Key)) _animatorSelectedKeys.Remove(hit.Key); else _animatorSelectedKeys.Add(hit.Key);
                // Selects the key's channel, moves the playhead to the key's frame, and resamples
                // the pose there.
                EndPoseManipulation(); _animatorSelected = hit.Channel.Id; SyncAnimatorPoseSelection(); RevealAnimatorSelection(); _animatorFrame = hit.Key.Frame; SampleActorAnimator();
            } else if (!additive) _animatorSelectedKeys.Clear();
            _animatorDragStartFrame = AnimatorFrameAt(point.x); _animatorTimelineDirty = true;
        }
        void BeginAnimatorTimelineDrag(PointerEventData e)
        {
            // Remembering the pointer lets UpdateAnimatorEdgeScroll continue the drag each frame,
            // even when the pointer does not move.
            _animatorEdgePointer = e; _animatorEdgeScrub = false;
            if (_animatorCurves) { BeginAnimatorCurveDrag(); return; }
            if (_animatorOverrides.Count > 0) return;
            if (_animatorBoxSelecting) return;
            // Snapshots each selected key's starting frame. Drags apply an offset to these values,
            // not to the current frames, so offsets never accumulate.
            BeginAnimatorEdit(); foreach (ActorAnimationKey key in _animatorSelectedKeys) _animatorDragFrames[key] = key.Frame;
        }
        void DragAnimatorTimeline(PointerEventData e)
        {
            _animatorEdgePointer = e;
            if (_animatorCurves) { DragAnimatorCurve(e); return; }
            if (_animatorOverrides.Count > 0) return;
            Vector2 point=AnimatorLocal(_animatorTimeBody,e);
            if(_animatorBoxSelecting) { _animatorBoxFrameEnd=AnimatorFrameAt(Mathf.Clamp(point.x,0,_animatorTimeBody.rect.width)); _animatorBoxRowEnd=_animatorTimelineOffset+Mathf.Clamp(point.y,0,_animatorTimeBody.rect.height)/AnimatorRowHeight; _animatorTimelineDirty=true; return; }
            if (_animatorDragFrames.Count == 0)return;
            // The offset is clamped so that no key goes below 0 or past the clip length. With
            // selected frames 5 and 50 in a 60-frame clip, delta stays within -5..10.
            int delta=Mathf.RoundToInt(AnimatorFrameAt(point.x)-_animatorDragStartFrame); delta=Mathf.Clamp(delta,-_animatorDragFrames.Values.Min(),_animatorClip.Frames-_animatorDragFrames.Values.Max());
            // If any moved key would land on an unmoved key's frame in the same channel, the whole
            // step is dropped and the keys stay where the last accepted step left them.
            foreach(ActorAnimationChannel channel in _animatorClip.Channels) foreach(ActorAnimationKey key in channel.Keys.Where(k=>_animatorDragFrames.ContainsKey(k))) if(channel.Keys.Any(other=>!_animatorDragFrames.ContainsKey(other)&&other.Frame==_animatorDragFrames[key]+delta))return;
            foreach(KeyValuePair<ActorAnimationKey,int> p in _animatorDragFrames)p.Key.Frame=p.Value+delta;
            // Keys are re-sorted by frame because moves can change their order within a channel.
            foreach(ActorAnimationChannel channel in _animatorClip.Channels)channel.Keys.Sort((a,b)=>a.Frame.CompareTo(b.Frame));
            _animatorTimelineDirty=true;
        }
        void EndAnimatorTimelineDrag(PointerEventData e)
        {
            _animatorEdgePointer = null; _animatorEdgeScrub = false;
            if (_animatorCurves) { EndAnimatorCurveDrag(); return; }
            if (_animatorOverrides.Count > 0) return;
            // Rows count when their center (row+0.5) lies between the anchor and end rows, and
            // keys count when their frame is inside the frame span, both bounds included. Matches
            // are added to the selection the press left behind.
            if(_animatorBoxSelecting) {float left=Mathf.Min(_animatorBoxFrameStart,_animatorBoxFrameEnd),right=Mathf.Max(_animatorBoxFrameStart,_animatorBoxFrameEnd),top=Mathf.Min(_animatorBoxRowStart,_animatorBoxRowEnd),bottom=Mathf.Max(_animatorBoxRowStart,_animatorBoxRowEnd);for(int row=0;row<_animatorTimelineChannels.Count;row++)if(row+.5f>=top&&row+.5f<=bottom)foreach(ActorAnimationKey key in _animatorTimelineChannels[row].Keys)if(key.Frame>=left&&key.Frame<=right)_animatorSelectedKeys.Add(key);}
            _animatorBoxSelecting = false; _animatorDragFrames.Clear(); EndAnimatorEdit(); SampleActorAnimator(); _animatorTimelineDirty = true;
        }
        void ScrubAnimatorPointer(PointerEventData e)
        {
            _animatorEdgePointer=e; _animatorEdgeScrub=true;
            // Scrubbing reads x from the ruler but clamps it to the body width, so the frame
            // mapping matches the body.
            SeekActorAnimator(AnimatorFrameAt(Mathf.Clamp(AnimatorLocal(_animatorTimeRuler,e).x,0,_animatorTimeBody.rect.width)));
        }
        void StepAnimatorEdgeScroll(float seconds)
        {
            if(_animatorEdgePointer==null||_animatorOverrides.Count>0) return;
            // The step is capped at 0.05 seconds, so a long frame hitch cannot jump the view.
            Vector2 local=AnimatorLocal(_animatorTimeBody,_animatorEdgePointer); float oldStart=_animatorViewStart; int oldOffset=_animatorTimelineOffset; seconds=Mathf.Clamp(seconds,0,.05f);
            // Horizontal scrolling is proportional to the zoom: with 40 frames in view, direction
            // 1 and 0.05 seconds, the view start moves 2 frames.
            _animatorViewStart=Mathf.Clamp(oldStart+TimelineEdgeScroll.Direction(local.x,_animatorTimeBody.rect.width)*_animatorViewFrames*seconds,0,Mathf.Max(0,_animatorClip.Frames-_animatorViewFrames));
            // Rows scroll at 7 per second. Fractional rows accumulate and reset when the direction
            // changes or stops, and only whole rows are applied, with the remainder kept.
            if(_animatorBoxSelecting&&!_animatorEdgeScrub&&!_animatorCurves){float rowDirection=TimelineEdgeScroll.Direction(local.y,_animatorTimeBody.rect.height);if(rowDirection==0||Math.Sign(rowDirection)!=Math.Sign(_animatorEdgeRows))_animatorEdgeRows=0;_animatorEdgeRows+=rowDirection*seconds*7;int rows=(int)_animatorEdgeRows;_animatorEdgeRows-=rows;int visible=Math.Max(1,Mathf.FloorToInt(_animatorTimeBody.rect.height/AnimatorRowHeight));_animatorTimelineOffset=Mathf.Clamp(oldOffset+rows,0,Mathf.Max(0,_animatorTimelineChannels.Count-visible));}
            if(oldStart==_animatorViewStart&&oldOffset==_animatorTimelineOffset)return; _animatorTimelineDirty=true;
            // Replays the scrub or drag so that keys or the box follow the content now under a
            // stationary pointer.
            if(_animatorEdgeScrub)ScrubAnimatorPointer(_animatorEdgePointer);else DragAnimatorTimeline(_animatorEdgePointer);
        }
        void UpdateAnimatorEdgeScroll()
        {
            if(_animatorEdgePointer==null)return;
            // Releasing the button or losing focus ends the interaction here, because no pointer
            // event may arrive then. A scrub just stops, while a drag is finished normally.
            if(!Application.isFocused||!Input.GetMouseButton(0)){if(_animatorEdgeScrub){_animatorEdgePointer=null;_animatorEdgeScrub=false;return;}EndAnimatorTimelineDrag(_animatorEdgePointer);return;}
            _animatorEdgePointer.position=Input.mousePosition; StepAnimatorEdgeScroll(Time.unscaledDeltaTime);
        }
        void DeleteAnimatorKeys()
        {
            if(_animatorOverrides.Count>0||_animatorSelectedKeys.Count==0)return;
            BeginAnimatorEdit(); foreach(ActorAnimationChannel channel in _animatorClip.Channels)channel.Keys.RemoveAll(k=>_animatorSelectedKeys.Contains(k));
            _animatorSelectedKeys.Clear(); EndAnimatorEdit(); SampleActorAnimator(); _animatorTimelineDirty=true;
        }
        void DuplicateAnimatorKeys()
        {
            if(_animatorOverrides.Count>0||_animatorSelectedKeys.Count==0)return;
            // The copies go so the earliest lands on the playhead. If the playhead is on the
            // earliest key, they go right after the block: selected 10..14 with the playhead at 10
            // gives offset 5 and copies at 15..19.
            int minimum=_animatorSelectedKeys.Min(k=>k.Frame),maximum=_animatorSelectedKeys.Max(k=>k.Frame),offset=Mathf.RoundToInt(_animatorFrame)-minimum;
            if(offset==0)offset=maximum-minimum+1; if(minimum+offset<0||maximum+offset>_animatorClip.Frames){_animatorStatus.text="Copies would be outside the clip";return;}
            // The whole duplicate is refused if any copy would land on an existing key in the same
            // channel.
            foreach(ActorAnimationChannel channel in _animatorClip.Channels)foreach(ActorAnimationKey key in channel.Keys.Where(k=>_animatorSelectedKeys.Contains(k)))if(channel.Keys.Any(k=>k.Frame==key.Frame+offset)){_animatorStatus.text="Copy would replace an existing key";return;}
            BeginAnimatorEdit();
            List<ActorAnimationKey> copies=new List<ActorAnimationKey>();
            // ToArray snapshots the matches, because copies are added to the same list being
            // filtered. Afterwards the copies replace the selection.
            foreach(ActorAnimationChannel channel in _animatorClip.Channels){foreach(ActorAnimationKey key in channel.Keys.Where(k=>_animatorSelectedKeys.Contains(k)).ToArray()){ActorAnimationKey copy=key.Copy();copy.Frame+=offset;channel.Keys.Add(copy);copies.Add(copy);}channel.Keys.Sort((a,b)=>a.Frame.CompareTo(b.Frame));}
            _animatorSelectedKeys.Clear();foreach(ActorAnimationKey key in copies)_animatorSelectedKeys.Add(key);EndAnimatorEdit();SampleActorAnimator();_animatorTimelineDirty=true;
        }
        /// <summary>
        /// Zoom multiplies the view width by exp(-0.15 × wheel), so one notch up shrinks it to
        /// about 86% while the frame under the pointer stays fixed. A plain wheel moves rows by
        /// two, and the next render clamps that offset.
        /// </summary>
        void ScrollAnimatorTimeline(float wheel)
        {
            // Ctrl zooms around the pointer; shifting scrolls within the zoomed clip.
            if(Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl)){RectTransformUtility.ScreenPointToLocalPointInRectangle(_animatorTimeBody,Input.mousePosition,_canvas.worldCamera,out Vector2 p);float anchor=Mathf.Clamp01((p.x-_animatorTimeBody.rect.xMin)/_animatorTimeBody.rect.width),time=_animatorViewStart+anchor*_animatorViewFrames;_animatorViewFrames=Mathf.Clamp(_animatorViewFrames*Mathf.Exp(-wheel*.15f),1,_animatorClip.Frames);_animatorViewStart=Mathf.Clamp(time-anchor*_animatorViewFrames,0,_animatorClip.Frames-_animatorViewFrames);}
            else if(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift))_animatorViewStart=Mathf.Clamp(_animatorViewStart-wheel*_animatorViewFrames*.08f,0,_animatorClip.Frames-_animatorViewFrames);
            else _animatorTimelineOffset += wheel > 0 ? -2 : 2;
            _animatorTimelineDirty = true;
        }
    }
}
