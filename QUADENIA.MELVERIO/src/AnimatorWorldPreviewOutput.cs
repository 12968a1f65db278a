/*
 * Captures a camera's rendered image into a Target texture instead of passing it on. OnRenderImage
 * picks the source, which may be the SSAA propagator's upstream texture, and records in DisplayUv
 * whether readers must flip the image vertically. It then copies the image with opaque alpha and
 * sets Captured. Without a Target the frame passes straight through.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace QUADENIA.MELVERIO {
/// <summary>
/// After the blit, a full-screen quad (GL mode 7) is drawn with One/One blending, the depth test
/// set to always and culling off. Its black colour adds nothing to RGB, while its alpha of 1
/// saturates the target's alpha to 1. RenderTexture.active is restored in finally. The material is
/// created once and destroyed in OnDestroy.
/// </summary>
internal sealed class AnimatorWorldPreviewOutput : MonoBehaviour { internal RenderTexture Target; internal bool Captured; internal Rect DisplayUv { get; private set; } = new Rect(0f, 0f, 1f, 1f); private SSAAPropagator _propagator; private SSAAImpl _compositor; private PostProcessLayer _postProcessing; private Material _opaqueAlpha; internal void CopyToViewport(Texture source, RenderTexture target) { Graphics.Blit(source, target); if (_opaqueAlpha == null) { _opaqueAlpha = new Material(Shader.Find("Hidden/Internal-Colored")); _opaqueAlpha.SetInt("_SrcBlend", 1); _opaqueAlpha.SetInt("_DstBlend", 1); _opaqueAlpha.SetInt("_ZWrite", 0); _opaqueAlpha.SetInt("_ZTest", 8); _opaqueAlpha.SetInt("_Cull", 0); } var previous = RenderTexture.active; RenderTexture.active = target; GL.PushMatrix(); try { GL.LoadOrtho(); _opaqueAlpha.SetPass(0); GL.Begin(7); GL.Color(new Color(0f, 0f, 0f, 1f)); GL.Vertex3(0f, 0f, 0f); GL.Vertex3(1f, 0f, 0f); GL.Vertex3(1f, 1f, 0f); GL.Vertex3(0f, 1f, 0f); GL.End(); } finally { GL.PopMatrix(); RenderTexture.active = previous; } } private void OnDestroy() { if (_opaqueAlpha != null) Destroy(_opaqueAlpha); } private void Awake() { _propagator=GetComponent<SSAAPropagator>(); _compositor=GetComponent<SSAAImpl>(); _postProcessing=GetComponent<PostProcessLayer>(); } private void OnRenderImage(RenderTexture source,RenderTexture destination){ if(Target!=null){ if(_compositor==null) _compositor=GetComponent<SSAAImpl>(); bool propagated=_propagator!=null&&(_propagator.isActiveAndEnabled||_postProcessing!=null&&_postProcessing.isActiveAndEnabled), flip=SystemInfo.graphicsUVStartsAtTop&&propagated&&_compositor!=null&&_compositor.isActiveAndEnabled&&!_compositor.FlippedV; DisplayUv=flip?new Rect(0f,1f,1f,-1f):new Rect(0f,0f,1f,1f); if(propagated&&(_compositor==null||!_compositor.isActiveAndEnabled)){ RenderTexture upstream=null, downstream=null; if(_propagator.GetSourceDestination(ref upstream,ref downstream)&&upstream!=null) source=upstream; }
 // Returning after the capture skips the blit to destination, so while a Target is set this
 // component writes nothing to the camera's own output.
 CopyToViewport(source,Target); Captured=true; return; } Graphics.Blit(source,destination); } }
}
