/*
 * Runtime menu widgets and one animation routine. Camera-shake preset actions read a named preset
 * and push its values into shake state and the matching sliders. Small MonoBehaviours handle typed
 * slider entry, normalized pointer dragging, panel dragging, gradients, alpha fades, checkbox
 * borders and a shared cursor tooltip. ActorAnimationAppend joins two clips into one timeline,
 * with a blend gap and root alignment between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace QUADENIA.MELVERIO;

public partial class SPTMVMUI : MonoBehaviour {
    private sealed partial class DirectorShakeControls {
        /// <summary>
        /// Roughness is written straight into the state, while position, rotation and frequency go
        /// through each row's first child Slider. Setting Slider.value raises onValueChanged, so
        /// any listeners on those rows also run.
        /// </summary>
        internal void ApplyShakePreset(string name) {
            DemoCameraRigState preset=CameraShakeNoise.Preset(name);
            continuous.ShakeRoughness=preset.ShakeRoughness;
            shakePosition.GetComponentInChildren<Slider>().value=preset.ShakePosition;
            shakeRotation.GetComponentInChildren<Slider>().value=preset.ShakeRotation;
            shakeFrequency.GetComponentInChildren<Slider>().value=preset.ShakeFrequency;
        }
        internal void ApplyNaturalHandPreset(){ApplyShakePreset("Natural hand");}
        internal void ApplyHandheldPreset(){ApplyShakePreset("Handheld");}
        internal void ApplyRunningPreset(){ApplyShakePreset("Running");}
        internal void ApplyEngineVibrationPreset(){ApplyShakePreset("Engine vibration");}
        /// <summary>
        /// Without a ready replay world, this only sets the status text, if one exists, and returns
        /// without opening the inspector.
        /// </summary>
        internal void OpenShakeInspector() {
            if(!SPTVFXDemoController.IsReplayWorldReady){
                if(owner._statusText!=null)owner._statusText.text="Open a replay to key camera shake.";
                return;
            }
            SPTVFXDemoController.OpenShakeInspector();
        }
        internal void ShowPostEffects(){owner.SelectEffectsSection(EffectsSection.Post);}
        internal void ShowEnvironmentTab(){owner.SelectTab(SPTVFXTab.Environment);}
        /// <summary>
        /// Switches to the Camera tab first and then picks its Keyframes section.
        /// </summary>
        internal void ShowCameraKeyframes(){owner.SelectTab(SPTVFXTab.Camera);owner.SelectCameraSection(CameraSection.Keyframes);}
    }
    /// <summary>
    /// The explicit values fix each member's integer, so reordering members does not change them.
    /// </summary>
    private enum CameraSection { Movement = 0, Lens = 1, Roll = 2, Keyframes = 3 }
    private enum DemoLibraryMode { Demos = 0, Projects = 1 }
    private enum EffectsSection { Post = 0, Director = 1 }
    private enum GameplaySection { Raid = 0, Actors = 1, Character = 2, Visuals = 3 }
    private enum SPTVFXTab { Camera = 0, Environment = 1, Gameplay = 2, PostProcessing = 3, Debug = 4, Demos = 5, Capture = 6 }
    private enum WorldSection { Time = 0, Weather = 1, Atmosphere = 2 }
}

// Local UI interaction helpers shared by the runtime menu.
internal sealed class NumericSliderInput : MonoBehaviour, ISelectHandler, IDeselectHandler {
    private TMP_InputField _input;
    private Slider _slider;
    private Action<float> _setValue;
    private float _min;
    private float _max;
    private bool _integerValue;
    /// <summary>
    /// Marks an edit session started by selection or focus. Commit runs on deselect only while this
    /// is set.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Set by Escape so the deselect that follows skips its commit.
    /// </summary>
    private bool _cancelled;
    /// <summary>
    /// The slider value when the session began; Cancel restores the text to it.
    /// </summary>
    private float _startValue;
    public void Configure(TMP_InputField input, Slider slider, float min, float max, bool integerValue, Action<float> setValue) {
        _input=input;_slider=slider;_min=min;_max=max;_integerValue=integerValue;_setValue=setValue;
        // The text starts from the slider value, or from min when there is no slider.
        if(_input!=null)_input.text=Format(_slider!=null?_slider.value:min);
    }
    public void OnSelect(BaseEventData eventData){BeginEdit();}
    public void OnDeselect(BaseEventData eventData){
        if(_editing&&!_cancelled)Commit();
        // Both flags are reset so the next selection starts a fresh session.
        _editing=false;_cancelled=false;
    }
    private void Update(){
        if(_input==null||!_input.isFocused)return;
        // Polling focus starts a session even when focus arrives without an OnSelect call.
        if(!_editing)BeginEdit();
        if(Input.GetKeyDown(KeyCode.Escape)){Cancel();return;}
        if(Input.GetKeyDown(KeyCode.Return)||Input.GetKeyDown(KeyCode.KeypadEnter)){
            Commit();
            // Clearing _editing before clearing the selection stops OnDeselect from committing a
            // second time.
            _editing=false;
            _input.DeactivateInputField(false);
            if(EventSystem.current!=null)EventSystem.current.SetSelectedGameObject(null);
        }
    }
    private void BeginEdit(){
        if(_slider==null||_input==null)return;
        _startValue=_slider.value;_cancelled=false;_editing=true;
    }
    private void Cancel(){
        if(_input==null)return;
        // Set before the selection is cleared, so the resulting OnDeselect sees it and does not
        // commit.
        _cancelled=true;
        _input.text=Format(_startValue);
        _editing=false;
        _input.DeactivateInputField(false);
        if(EventSystem.current!=null)EventSystem.current.SetSelectedGameObject(null);
    }
    private void Commit(){
        if(_input==null||_slider==null)return;
        // Input is trimmed and commas become dots before an invariant parse, so "1,5" reads as
        // 1.5. On a failed parse the text reverts to the slider value, and neither the slider nor
        // the callback changes.
        if(!float.TryParse((_input.text??string.Empty).Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out float value)){
            _input.text=Format(_slider.value);
            return;
        }
        // Rounding happens before clamping. In a 0..10 integer field, "10.6" rounds to 11 and then
        // clamps to 10. Mathf.Round sends halves to the even neighbour, so 2.5 gives 2.
        if(_integerValue)value=Mathf.Round(value);
        value=Mathf.Clamp(value,_min,_max);
        // The slider is set without notification, and the callback is then invoked exactly once
        // with the final value.
        _slider.SetValueWithoutNotify(value);
        _input.text=Format(value);
        _setValue?.Invoke(value);
    }
    private string Format(float value){
        // Uses at most three decimals and drops trailing zeros, so 1.23456 shows "1.235" and 0.5
        // shows "0.5".
        if(!_integerValue)return value.ToString("0.###",CultureInfo.InvariantCulture);
        return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Reports pointer positions as 0..1 fractions of its own rect during a left-button press and drag.
/// OnStarted fires once per press, and _active makes OnCompleted fire only once per gesture,
/// whether the gesture ends by release, drag end or disable.
/// </summary>
internal sealed class UiDragField : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IEndDragHandler {
    public Action<Vector2> OnNormalized;
    public Action OnStarted;
    public Action OnCompleted;
    private bool _active;
    public void OnPointerDown(PointerEventData eventData){
        if(eventData.button!=PointerEventData.InputButton.Left)return;
        _active=true;
        OnStarted?.Invoke();
        Report(eventData);
    }
    public void OnDrag(PointerEventData eventData){if(_active)Report(eventData);}
    public void OnPointerUp(PointerEventData eventData){if(eventData.button==PointerEventData.InputButton.Left)Complete();}
    public void OnEndDrag(PointerEventData eventData){Complete();}
    /// <summary>
    /// Disabling mid-drag still delivers the matching completion.
    /// </summary>
    private void OnDisable(){Complete();}
    private void Complete(){
        if(!_active)return;
        _active=false;
        OnCompleted?.Invoke();
    }
    private void Report(PointerEventData eventData){
        RectTransform rectTransform=transform as RectTransform;
        if(rectTransform==null)return;
        // Skips the report when the screen point cannot be mapped onto the rect's plane.
        if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,eventData.position,eventData.pressEventCamera,out Vector2 local))return;
        Rect rect=rectTransform.rect;
        // For a rect with xMin -100 and width 200, local x 0 gives 0.5. Points outside the rect
        // clamp to 0 or 1, and the Max call keeps a zero-size rect from dividing by zero.
        float x=Mathf.Clamp01((local.x-rect.xMin)/Mathf.Max(.0001f,rect.width));
        float y=Mathf.Clamp01((local.y-rect.yMin)/Mathf.Max(.0001f,rect.height));
        OnNormalized?.Invoke(new Vector2(x,y));
    }
}

/// <summary>
/// Drags Target by the pointer's screen delta converted to canvas units. At scale factor 2, a
/// 20-pixel move shifts it 10 units. Starting a drag makes Target the last sibling, so it draws
/// above its siblings.
/// </summary>
internal sealed class PanelDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler {
    public RectTransform Target { get; set; }
    public Canvas Canvas { get; set; }
    public void OnBeginDrag(PointerEventData eventData){if(Target!=null)Target.SetAsLastSibling();}
    public void OnDrag(PointerEventData eventData){
        if(Target==null||Canvas==null)return;
        Target.anchoredPosition+=eventData.delta/Canvas.scaleFactor;
        RectTransform parent=Target.parent as RectTransform;
        if(parent==null)return;
        // Clamps anchoredPosition to plus or minus half the size difference. A 400-wide panel in a
        // 1000-wide parent can move ±300. A panel larger than its parent gets a limit of 0 and is
        // pinned at 0.
        float limitX=Mathf.Max(0f,(parent.rect.width-Target.rect.width)*.5f);
        float limitY=Mathf.Max(0f,(parent.rect.height-Target.rect.height)*.5f);
        Vector2 position=Target.anchoredPosition;
        position.x=Mathf.Clamp(position.x,-limitX,limitX);
        position.y=Mathf.Clamp(position.y,-limitY,limitY);
        Target.anchoredPosition=position;
    }
}

/// <summary>
/// Makes two passes over the vertices. The first finds the vertical extent; the second replaces
/// each vertex colour with a blend from BottomColor at the lowest point to TopColor at the highest.
/// </summary>
internal sealed class VerticalGradientEffect : BaseMeshEffect {
    public Color TopColor = Color.white;
    public Color BottomColor = Color.white;
    public override void ModifyMesh(VertexHelper helper) {
        if (!IsActive() || helper.currentVertCount == 0) return;
        UIVertex vertex=new(); float minY=float.MaxValue,maxY=float.MinValue;
        for(int i=0;i<helper.currentVertCount;i++){helper.PopulateUIVertex(ref vertex,i);minY=Mathf.Min(minY,vertex.position.y);maxY=Mathf.Max(maxY,vertex.position.y);}
        // For a flat mesh the floor avoids dividing by zero, and every vertex gets f 0, so
        // BottomColor.
        float range=Mathf.Max(.0001f,maxY-minY);
        // With minY -50 and maxY 50, a vertex at y 0 gets f 0.5, the midpoint colour.
        for(int i=0;i<helper.currentVertCount;i++){helper.PopulateUIVertex(ref vertex,i);float f=Mathf.Clamp01((vertex.position.y-minY)/range);vertex.color=Color.Lerp(BottomColor,TopColor,f);helper.SetUIVertex(vertex,i);}
    }
}

internal sealed class SPTVFXCanvasGroupAnimator : MonoBehaviour {
    /// <summary>
    /// Alpha moves at 10 units per unscaled second, so a full 0-to-1 fade takes 0.1 s and ignores
    /// Time.timeScale.
    /// </summary>
    private const float Speed = 10f;
    private float _target = 1f;
    private CanvasGroup _group;
    public void SetTarget(float alpha){Ensure();_target=Mathf.Clamp01(alpha);}
    private void Awake(){Ensure();}
    private void Update(){Ensure();float step=Speed*Time.unscaledDeltaTime;_group.alpha=Mathf.MoveTowards(_group.alpha,_target,step);}
    /// <summary>
    /// The CanvasGroup is found or added lazily, and the target starts at the current alpha so
    /// nothing animates at first. Because SetTarget calls this first, a target set before Awake is
    /// kept.
    /// </summary>
    private void Ensure(){if(_group==null){_group=GetComponent<CanvasGroup>();if(_group==null)_group=gameObject.AddComponent<CanvasGroup>();_target=_group.alpha;}}
}

/// <summary>
/// Colours a checkbox border by precedence: hover beats on, and on beats off. A left click toggles
/// the Toggle only when it is active and interactable and the click is eligible.
/// </summary>
internal sealed class SPTVFXCheckboxHoverTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler {
    private Toggle _toggle;
    private Graphic _border;
    private Color _offColor;
    private Color _onColor;
    private Color _hoverColor;
    private Color _targetColor;
    private bool _on;
    private bool _hovering;
    public void Configure(Toggle toggle, Graphic border, Color offColor, Color onColor, Color hoverColor) {
        _toggle=toggle;_border=border;_offColor=offColor;_onColor=onColor;_hoverColor=hoverColor;
        _targetColor=_offColor;
        // Starts at the off colour; the on colour only appears after SetState.
        if(_border!=null) _border.color=_targetColor;
    }
    public void SetState(bool on){_on=on;Apply();}
    internal void RemapTheme(Func<Color,Color> map) {
        _offColor=map(_offColor); _onColor=map(_onColor); _hoverColor=map(_hoverColor);
        Apply();
        // After remapping, the border snaps to the new target instead of easing towards it.
        if(_border)_border.color=_targetColor;
    }
    public void OnPointerEnter(PointerEventData eventData){_hovering=true;Apply();}
    public void OnPointerExit(PointerEventData eventData){_hovering=false;Apply();}
    public void OnPointerClick(PointerEventData eventData) {
        if(_toggle==null||!_toggle.IsActive()||!_toggle.IsInteractable()||!eventData.eligibleForClick||eventData.button!=PointerEventData.InputButton.Left) return;
        _toggle.isOn=!_toggle.isOn;
    }
    private void Update(){
        if(_border==null)return;
        // Frame-rate-independent easing. At 60 fps, speed is about 0.3, so each frame covers about
        // 26% of the remaining colour gap.
        float speed=18f*Time.unscaledDeltaTime;float blend=1f-Mathf.Exp(-speed);
        _border.color=Color.Lerp(_border.color,_targetColor,blend);
    }
    private void Apply(){
        // Without a border the target colour is left as it was.
        if(_border==null)return;
        _targetColor=_hovering?_hoverColor:_on?_onColor:_offColor;
    }
}

/// <summary>
/// Shows a cursor-following tooltip. The static _activeTarget lets several targets share one
/// tooltip object. While one target is active, only that target's Update drives the fade and
/// position.
/// </summary>
internal sealed class SPTVFXTooltipTarget : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    private RectTransform _tooltip;
    private TextMeshProUGUI _text;
    private CanvasGroup _group;
    private Canvas _canvas;
    private string _message;
    private bool _hovering;
    private float _targetAlpha;
    private static SPTVFXTooltipTarget _activeTarget;

    public void Configure(RectTransform tooltip, TextMeshProUGUI text, CanvasGroup group, Canvas canvas, string message) {
        _tooltip=tooltip;_text=text;_group=group;_canvas=canvas;_message=message;
    }
    public void OnPointerEnter(PointerEventData eventData){
        if(_tooltip==null||_text==null)return;
        _hovering=true;
        // The newest hovered target takes over from any previous one.
        _activeTarget=this;
        // The text is set before resizing because ResizeTooltip measures its preferred width.
        _text.text=_message;
        ResizeTooltip();
        _tooltip.gameObject.SetActive(true);
        // The tooltip appears fully transparent and fades in at 12 per unscaled second, about 0.08
        // s.
        if(_group!=null)_group.alpha=0f;
        _targetAlpha=1f;
        _tooltip.SetAsLastSibling();
        UpdatePosition();
    }
    public void OnPointerExit(PointerEventData eventData){
        _hovering=false;
        // The active target is cleared only by its own exit, so leaving an older target cannot
        // hide a newer target's tooltip.
        if(_activeTarget==this){
            _activeTarget=null;
            _targetAlpha=0f;
        }
    }
    private void Update(){
        if(_tooltip==null||_group==null)return;
        if(_activeTarget!=null&&_activeTarget!=this)return;
        _group.alpha=Mathf.MoveTowards(_group.alpha,_targetAlpha,Time.unscaledDeltaTime*12f);
        if(_hovering)UpdatePosition();
        // The object is deactivated only once it has faded out and the pointer is away.
        if(!_hovering&&_group.alpha<=0.01f)_tooltip.gameObject.SetActive(false);
    }
    private void ResizeTooltip(){
        if(_tooltip==null||_text==null)return;
        float scale=_canvas!=null&&_canvas.scaleFactor>0f?_canvas.scaleFactor:1f;
        float logicalScreenWidth=Screen.width/scale;
        // Widths are in canvas units. At scale 2 on a 1920-pixel screen, the cap is 960 - 32 =
        // 928. A 300-unit text gives width 318.
        float maxWidth=Mathf.Max(120f,logicalScreenWidth-32f);
        float width=Mathf.Clamp(_text.preferredWidth+18f,120f,maxWidth);
        _tooltip.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,width);
        // Height is fixed at 17, and the text fills it with 8 units of padding on each side.
        _tooltip.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,17f);
        _text.alignment=TextAlignmentOptions.MidlineLeft;
        _text.rectTransform.anchorMin=new Vector2(0,0);
        _text.rectTransform.anchorMax=new Vector2(1,1);
        _text.rectTransform.pivot=new Vector2(0,.5f);
        _text.rectTransform.offsetMin=new Vector2(8,0);
        _text.rectTransform.offsetMax=new Vector2(-8,0);
    }
    private void UpdatePosition(){
        if(_tooltip==null)return;
        float scale=_canvas!=null&&_canvas.scaleFactor>0f?_canvas.scaleFactor:1f;
        // The mouse pixel position is converted to canvas units and offset 12 up and right, and
        // the result becomes anchoredPosition.
        Vector2 position=(Vector2)Input.mousePosition/scale+new Vector2(12,12);
        float screenWidth=Screen.width/scale;
        float screenHeight=Screen.height/scale;
        float tooltipWidth=_tooltip.rect.width;
        float tooltipHeight=_tooltip.rect.height;
        // Keeps an 8-unit margin. At scale 1 with width 200, a mouse x of 1900 gives 1912, clamped
        // to 1712.
        position.x=Mathf.Clamp(position.x,8f,Mathf.Max(8f,screenWidth-tooltipWidth-8f));
        position.y=Mathf.Clamp(position.y,8f,Mathf.Max(8f,screenHeight-tooltipHeight-8f));
        _tooltip.anchoredPosition=position;
    }
}

internal static class ActorAnimationAppend {
    /// <summary>
    /// Builds a new clip from a copy of first. The second clip's channels follow after a blend gap
    /// and are resampled at the first clip's fps. They are also re-rooted to continue from where
    /// first ends and retargeted by rest pose. Any check failure throws InvalidDataException.
    /// </summary>
    internal static ActorAnimationClip Join(ActorAnimationClip first, ActorAnimationClip second, float transition) {
        ActorAnimationData.Validate(first);
        ActorAnimationData.Validate(second);
        // Rigs are compared only when both are set.
        if(!string.IsNullOrEmpty(first.Rig)&&!string.IsNullOrEmpty(second.Rig)&&first.Rig!=second.Rig)
            throw new InvalidDataException("Append clips for the same skeleton.");
        // Equipment is compared by its JSON text, so structurally equal values pass.
        if(first.EquipmentMode!=second.EquipmentMode||
            Newtonsoft.Json.JsonConvert.SerializeObject(first.Equipment)!=Newtonsoft.Json.JsonConvert.SerializeObject(second.Equipment))
            throw new InvalidDataException("These clips use different equipment. Stitch them on the scene timeline instead.");
        // The transition must be finite and between 0 and 10 seconds.
        if(!ActorAnimationData.Finite(transition)||transition<0||transition>10)
            throw new InvalidDataException("Invalid transition length.");
        ActorAnimationClip output=first.Copy();
        output.Id=Guid.NewGuid().ToString("N");
        output.Version=Math.Max(2,Math.Max(first.Version,second.Version));
        output.Loop=false;
        // A 0.5 s transition at 30 fps gives 15 frames, and even 0 gives 1. If first has 90
        // frames, the second part starts at frame 105.
        int blend=Math.Max(1,(int)Math.Round(transition*first.Fps));
        int offset=first.Frames+blend;
        // The second clip's Duration is converted to the first clip's fps, so 2 s at 30 fps gives
        // 60 frames.
        int frames=Math.Max(1,(int)Math.Round(second.Duration*first.Fps));
        output.Frames=offset+frames;
        // The limit is ten minutes, 600 seconds times Fps frames.
        if(output.Frames>output.Fps*600)
            throw new InvalidDataException("Joined clips exceed the ten-minute animation limit.");
        // Allows at most 1024 distinct channel ids. The key estimate is first's existing keys,
        // plus frames+1 keys for each second channel, plus two for each first channel. It must
        // stay at or below 200000, and the long cast keeps the product from overflowing int.
        if(first.Channels.Select(c=>c.Id).Union(second.Channels.Select(c=>c.Id)).Count()>1024||
            first.Channels.Sum(c=>c.Keys.Count)+(long)second.Channels.Count*(frames+1)+first.Channels.Count*2>200000)
            throw new InvalidDataException("This combined clip would exceed the key limit. Stitch the clips on the scene timeline instead.");
        var endPose=new ActorAnimationKey();
        var startPose=new ActorAnimationKey();
        var firstRoot=first.Channels.FirstOrDefault(c=>c.Id=="@root");
        var secondRoot=second.Channels.FirstOrDefault(c=>c.Id=="@root");
        if(firstRoot!=null)ActorAnimationData.Sample(firstRoot,first.Frames,endPose);
        if(secondRoot!=null)ActorAnimationData.Sample(secondRoot,0,startPose);
        // The rotation turns the second clip's start orientation onto first's end orientation. The
        // position is chosen so that rootPosition + rootRotation * start equals the end position.
        // Scale uses the X ratio only.
        Quaternion rootRotation=(Quaternion)endPose.Rotation*LightAttachmentMath.Inverse((Quaternion)startPose.Rotation);
        Vector3 rootPosition=(Vector3)endPose.Position-rootRotation*(Vector3)startPose.Position;
        float rootScale=endPose.Scale.X/startPose.Scale.X;
        foreach(string id in first.Channels.Select(c=>c.Id).Union(second.Channels.Select(c=>c.Id))){
            var target=output.Channels.FirstOrDefault(c=>c.Id==id);
            var source=second.Channels.FirstOrDefault(c=>c.Id==id);
            // A channel found only in second is cloned through JSON and reduced to one rest-pose
            // key, so it holds its rest pose through the first part.
            if(target==null){
                target=Newtonsoft.Json.JsonConvert.DeserializeObject<ActorAnimationChannel>(
                    Newtonsoft.Json.JsonConvert.SerializeObject(source));
                target.Keys.Clear();
                target.Keys.Add(new ActorAnimationKey{Position=target.Rest.Position,Rotation=target.Rest.Rotation,Scale=target.Rest.Scale});
                output.Channels.Add(target);
            }
            // Captures the channel's value at the first clip's last frame; this overwrites the
            // root sample taken above.
            ActorAnimationData.Sample(target,first.Frames,endPose);
            // A last key that falls before the end frame gets ease mode 2 and loses its curves
            // before the hold key is added.
            if(target.Keys.Count>0&&target.Keys[target.Keys.Count-1].Frame<first.Frames){
                target.Keys[target.Keys.Count-1].Ease=2;
                target.Keys[target.Keys.Count-1].Curves=null;
            }
            endPose.Frame=first.Frames;
            endPose.Ease=1;
            endPose.Curves=null;
            ActorAnimationData.Key(target,endPose);
            // A channel missing from second holds its end pose until the end of the joined clip.
            if(source==null){
                endPose.Frame=output.Frames;
                ActorAnimationData.Key(target,endPose);
                continue;
            }
            // Writes frames+1 keys, one for each output frame. Source time is i / first.Fps *
            // second.Fps, capped at second.Frames: with 30 and 60 fps, i 15 samples second's frame
            // 30.
            for(int i=0;i<=frames;i++){
                ActorAnimationData.Sample(source,Math.Min(second.Frames,i/(float)first.Fps*second.Fps),startPose);
                // Root samples are mapped into the space where first ends.
                if(id=="@root"){
                    startPose.Position=(DemoVector3)(rootPosition+rootRotation*(Vector3)startPose.Position);
                    startPose.Rotation=(DemoQuaternion)(rootRotation*(Quaternion)startPose.Rotation);
                    startPose.Scale=(DemoVector3)((Vector3)startPose.Scale*rootScale);
                }else if(!id.StartsWith("@",StringComparison.Ordinal)){
                    float sourceLength=PoseLimbMath.Length((Vector3)source.Rest.Position);
                    float targetLength=PoseLimbMath.Length((Vector3)target.Rest.Position);
                    startPose.Position=(DemoVector3)((Vector3)target.Rest.Position+((Vector3)startPose.Position-(Vector3)source.Rest.Position)*(sourceLength>.001f?targetLength/sourceLength:1));
                    startPose.Rotation=(DemoQuaternion)((Quaternion)target.Rest.Rotation*LightAttachmentMath.Inverse((Quaternion)source.Rest.Rotation)*(Quaternion)startPose.Rotation);
                }
                startPose.Frame=offset+i;
                startPose.Ease=0;
                startPose.Curves=null;
                // Carries the easing of the source segment around the sample time. Mode 2 is kept
                // and anything else becomes 0, and each of the 7 curves falls back to the key's
                // ease when its entry is null.
                if(source.Keys.Count>0){
                    ActorAnimationData.Segment(source,Math.Min(second.Frames,i/(float)first.Fps*second.Fps),
                        out ActorAnimationKey previous,out _,out _);
                    startPose.Ease=previous.Ease==2?2:0;
                    if(previous.Curves!=null){
                        startPose.Curves=new ActorAnimationCurve[7];
                        for(int curve=0;curve<7;curve++)
                            startPose.Curves[curve]=new ActorAnimationCurve{
                                Mode=(previous.Curves[curve]?.Mode??previous.Ease)==2?2:0};
                    }
                }
                // A copy is stored because startPose is reused on every iteration.
                target.Keys.Add(startPose.Copy());
            }
        }
        // Contacts are copied from the second clip and offset to the join point.
        if(output.Contacts==null)output.Contacts=new List<ActorAnimationContact>();
        // Contacts come from a copy of second, so its own contacts stay unchanged, and each gets a
        // new id.
        foreach(ActorAnimationContact contact in second.Copy().Contacts??new List<ActorAnimationContact>()){
            contact.Id=Guid.NewGuid().ToString("N");
            float ratio=first.Fps/(float)second.Fps;
            // With second at 60 fps and first at 30, the ratio is 0.5, so a start of 40 becomes 20
            // + offset. Blend lengths are scaled but not offset.
            contact.Start=offset+(int)Math.Round(contact.Start*ratio);
            contact.End=offset+(int)Math.Round(contact.End*ratio);
            contact.BlendIn=(int)Math.Round(contact.BlendIn*ratio);
            contact.BlendOut=(int)Math.Round(contact.BlendOut*ratio);
            // Only contacts with Space 0 are moved by the root alignment; others keep their
            // values.
            if(contact.Space==0){
                contact.Position=(DemoVector3)(rootPosition+rootRotation*(Vector3)contact.Position);
                contact.Pole=(DemoVector3)(rootPosition+rootRotation*(Vector3)contact.Pole);
                contact.Rotation=(DemoQuaternion)(rootRotation*(Quaternion)contact.Rotation);
            }
            output.Contacts.Add(contact);
        }
        // The joined result is checked with the same validation applied to both inputs at the
        // start.
        ActorAnimationData.Validate(output);
        return output;
    }
}
