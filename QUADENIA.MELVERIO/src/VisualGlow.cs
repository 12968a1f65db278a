/*
 * Draws a colored outline and soft halo around chosen renderers on a UI canvas. Begin builds or
 * reuses a half-screen mask texture, one flat material per color category, and a stack of RawImage
 * layers that sample that mask, then starts a camera command buffer. Each Draw call queues a
 * renderer into the mask, and End points the buffer back at the camera target. The layers use the
 * stencil to mark the mask's interior, draw shifted copies only outside it, then clear the stencil
 * again. Call Begin before any Draw each frame, then End.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO
{
    internal sealed class VisualGlow : IDisposable
    {
        /// <summary>
        /// One flat material per color category; Draw uses the category as an index, so colors
        /// passed to Begin needs at least four entries.
        /// </summary>
        private readonly Material[] _materials = new Material[4];
        /// <summary>
        /// Indices 0–7 are soft halo copies and 8–15 are sharper outline copies, each pair of eight
        /// spaced 45 degrees apart.
        /// </summary>
        private readonly RawImage[] _edges = new RawImage[16];
        /// <summary>
        /// Keeps a renderer from being queued twice in one frame; cleared in Begin.
        /// </summary>
        private readonly HashSet<Renderer> _submitted = new HashSet<Renderer>();
        private Camera _camera;
        private CommandBuffer _commands;
        private RenderTexture _mask;
        private GameObject _root;
        private Material _write, _outside, _clear;
        private int _draws;
        /// <summary>
        /// Stays false if Begin returned false because a shader was not found.
        /// </summary>
        internal bool Active { get { return _commands != null; } }
        internal RenderTexture Mask { get { return _mask; } }
        internal bool Begin(Camera camera, Transform parent, Color[] colors, float opacity, float spread)
        {
            // The mask is half the screen size, e.g. 1920x1080 gives 960x540, and at least 1x1.
            int width = Mathf.Max(1, Screen.width/2), height = Mathf.Max(1, Screen.height/2);
            // A new camera or a screen resize tears everything down so the block below rebuilds at
            // the new size.
            if (_camera != camera || _mask == null || _mask.width != width || _mask.height != height) Dispose();
            if (_commands == null)
            {
                Shader colored = Shader.Find("Hidden/Internal-Colored"), ui = Shader.Find("UI/Default");
                if (colored == null || ui == null) return false;
                _camera = camera;
                _mask = new RenderTexture(width,height,16,RenderTextureFormat.ARGB32){name="SPTVFX outline mask",filterMode=FilterMode.Bilinear};
                _mask.Create();
                for (int i=0;i<4;i++)
                {
                    Material material = new Material(colored){hideFlags=HideFlags.HideAndDontSave};
                    // ZTest 8 is CompareFunction.Always, so masked objects show through geometry
                    // in front of them; blend One Zero overwrites the mask with the flat color.
                    material.SetInt("_ZTest",8); material.SetInt("_ZWrite",0); material.SetInt("_Cull",0);
                    material.SetInt("_SrcBlend",1); material.SetInt("_DstBlend",0);
                    _materials[i]=material;
                }
                _root=new GameObject("SPTVFX outline layers",typeof(RectTransform));
                // First sibling, so the glow layers render beneath the parent's other children.
                _root.transform.SetParent(parent,false); _root.transform.SetAsFirstSibling();
                Stretch((RectTransform)_root.transform);
                _write=StencilMaterial(ui,1,CompareFunction.Always,StencilOp.Replace,0,true);
                _outside=StencilMaterial(ui,1,CompareFunction.NotEqual,StencilOp.Keep,15,false);
                _clear=StencilMaterial(ui,0,CompareFunction.Always,StencilOp.Replace,0,true);
                // Sibling order sets draw order: interior stencil first, then the sixteen copies,
                // then the stencil reset.
                Layer("Interior stencil",_write);
                for (int i=0;i<_edges.Length;i++) _edges[i]=Layer(i<8?"Soft halo":"Outline edge",_outside);
                Layer("Restore stencil",_clear);
                _commands=new CommandBuffer{name="SPTVFX outline mask"};
                _camera.AddCommandBuffer(CameraEvent.AfterEverything,_commands);
            }
            for (int i=0;i<4;i++) _materials[i].SetColor("_Color",colors[i]);
            for (int i=0;i<_edges.Length;i++)
            {
                bool soft = i<8;
                // With spread 4, halo copies sit 6 units out and outline copies max(1.5, 2) = 2
                // units out.
                float angle = i%8*Mathf.PI/4f, distance = soft?spread+2f:Mathf.Max(1.5f,spread*.5f);
                // Opacity 1 gives halo alpha .13 and outline alpha .65.
                _edges[i].color=new Color(1,1,1,opacity*(soft?.13f:.65f));
                _edges[i].rectTransform.anchoredPosition=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*distance;
            }
            _draws=0; _submitted.Clear(); _commands.Clear();
            _commands.SetRenderTarget(_mask);
            _commands.ClearRenderTarget(true,true,Color.clear);
            _commands.SetViewport(new Rect(0,0,width,height));
            // True because this pass renders into a texture, which may need a flipped projection
            // on some graphics APIs.
            _commands.SetViewProjectionMatrices(camera.worldToCameraMatrix,GL.GetGPUProjectionMatrix(camera.projectionMatrix,true));
            return true;
        }
        private static Material StencilMaterial(Shader shader,int reference,CompareFunction compare,StencilOp op,int colorMask,bool clip)
        {
            Material m=new Material(shader){hideFlags=HideFlags.HideAndDontSave};
            m.SetInt("_Stencil",reference); m.SetInt("_StencilComp",(int)compare);
            m.SetInt("_StencilOp",(int)op); m.SetInt("_StencilReadMask",1);
            // Keep-only layers get write mask 0 so they can't change the stencil; colorMask 0
            // makes the stencil-only layers invisible.
            m.SetInt("_StencilWriteMask",op==StencilOp.Keep?0:1); m.SetInt("_ColorMask",colorMask);
            // Alpha clip discards fully transparent mask pixels, so only drawn objects set or
            // clear stencil bit 1.
            m.SetInt("_UseUIAlphaClip",clip?1:0); if(clip) m.EnableKeyword("UNITY_UI_ALPHACLIP");
            return m;
        }
        private RawImage Layer(string name,Material material)
        {
            GameObject go=new GameObject(name,typeof(RectTransform),typeof(RawImage));
            go.transform.SetParent(_root.transform,false);
            RawImage image=go.GetComponent<RawImage>();
            image.raycastTarget=false; image.maskable=false; image.texture=_mask; image.material=material;
            Stretch(image.rectTransform); return image;
        }
        private static void Stretch(RectTransform rect){rect.anchorMin=Vector2.zero;rect.anchorMax=Vector2.one;rect.offsetMin=Vector2.zero;rect.offsetMax=Vector2.zero;}
        internal void Draw(Renderer renderer,int submeshes,int category)
        {
            // Skips renderers that are hidden, shadow-only, already queued this frame, or drawn
            // before Begin succeeded.
            if(_commands==null||!CanDraw(renderer)||!_submitted.Add(renderer)) return;
            // Caps the whole frame at 512 submesh draws; further submeshes and renderers are
            // dropped silently.
            for(int submesh=0;submesh<submeshes&&_draws<512;submesh++){_commands.DrawRenderer(renderer,_materials[category],submesh,0);_draws++;}
        }
        internal static bool CanDraw(Renderer renderer)
        {
            return renderer!=null&&renderer.enabled&&renderer.gameObject.activeInHierarchy&&!renderer.forceRenderingOff&&renderer.shadowCastingMode!=ShadowCastingMode.ShadowsOnly;
        }
        internal void End()
        {
            if(_commands==null) return;
            // Restores the camera target and matrices for anything else that runs after this
            // command buffer.
            _commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            _commands.SetViewport(_camera.pixelRect);
            _commands.SetViewProjectionMatrices(_camera.worldToCameraMatrix,GL.GetGPUProjectionMatrix(_camera.projectionMatrix,_camera.targetTexture!=null));
        }
        public void Dispose()
        {
            // The buffer is detached from the camera before being released.
            if(_commands!=null){if(_camera!=null)_camera.RemoveCommandBuffer(CameraEvent.AfterEverything,_commands);_commands.Release();_commands=null;}
            if(_root!=null){_root.SetActive(false);UnityEngine.Object.Destroy(_root);_root=null;}
            if(_mask!=null){_mask.Release();UnityEngine.Object.Destroy(_mask);_mask=null;}
            for(int i=0;i<4;i++){if(_materials[i]!=null)UnityEngine.Object.Destroy(_materials[i]);_materials[i]=null;}
            if(_write!=null)UnityEngine.Object.Destroy(_write);if(_outside!=null)UnityEngine.Object.Destroy(_outside);if(_clear!=null)UnityEngine.Object.Destroy(_clear);
            _write=_outside=_clear=null;Array.Clear(_edges,0,_edges.Length);_submitted.Clear();_camera=null;
        }
    }
}
