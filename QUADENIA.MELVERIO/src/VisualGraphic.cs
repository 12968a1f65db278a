/*
 * Collects colored quads each frame and turns them into one UI mesh. Begin empties the list, the
 * drawing calls append quads, and End marks the vertices dirty so Unity calls OnPopulateMesh,
 * which emits four vertices and two triangles per quad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace QUADENIA.MELVERIO
{
    internal sealed class VisualGraphic : MaskableGraphic
    {
        private readonly List<Quad> _quads = new List<Quad>(2048);
        internal int QuadCount { get { return _quads.Count; } }
        internal void Begin(){_quads.Clear();}
        internal void End(){SetVerticesDirty();}
        internal void Line(Vector2 a,Vector2 b,Color c,float width)
        {
            // A dark, wider backing stroke goes first so the colored stroke sits on a one-unit
            // border each side.
            Stroke(a,b,new Color(.015f,.018f,.022f,c.a*.8f),width+2f);
            Stroke(a,b,c,width);
        }
        private void Stroke(Vector2 a,Vector2 b,Color c,float width)
        {
            // Zero-length segments are skipped because their normal can't be found.
            Vector2 d=b-a; if(d.sqrMagnitude<.001f)return;
            // Half-width offset along the normal; width 2 moves each edge 1 unit from the line.
            Vector2 n=new Vector2(-d.y,d.x).normalized*width*.5f;
            _quads.Add(new Quad{A=a-n,B=a+n,C=b+n,D=b-n,Color=c});
        }
        internal void Rect(Rect r,Color c){_quads.Add(new Quad{A=new Vector2(r.xMin,r.yMin),B=new Vector2(r.xMin,r.yMax),C=new Vector2(r.xMax,r.yMax),D=new Vector2(r.xMax,r.yMin),Color=c});}
        internal void Circle(Vector2 p,float radius,Color c,float width)
        {
            Vector2 prev=p+Vector2.right*radius;
            // 24 segments of 15 degrees each close the circle back at its start point.
            for(int i=1;i<=24;i++){float a=i*Mathf.PI/12f;Vector2 next=p+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius;Line(prev,next,c,width);prev=next;}
        }
        internal void Box(Rect r,Color c,float width,bool corners)
        {
            Vector2 tl=new Vector2(r.xMin,r.yMin),tr=new Vector2(r.xMax,r.yMin),bl=new Vector2(r.xMin,r.yMax),br=new Vector2(r.xMax,r.yMax);
            if(!corners){Line(tl,tr,c,width);Line(tr,br,c,width);Line(br,bl,c,width);Line(bl,tl,c,width);return;}
            // Corner brackets run a quarter of the width and a fifth of the height from each
            // corner.
            float w=r.width*.25f,h=r.height*.2f;
            Line(tl,tl+new Vector2(w,0),c,width);Line(tl,tl+new Vector2(0,h),c,width);
            Line(tr,tr+new Vector2(-w,0),c,width);Line(tr,tr+new Vector2(0,h),c,width);
            Line(bl,bl+new Vector2(w,0),c,width);Line(bl,bl+new Vector2(0,-h),c,width);
            Line(br,br+new Vector2(-w,0),c,width);Line(br,br+new Vector2(0,-h),c,width);
        }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach(Quad quad in _quads)
            {
                // Stops adding quads once 64000 vertices are used; the rest are dropped.
                int i=vh.currentVertCount; if(i>=64000)return;
                vh.AddVert(quad.A,quad.Color,Vector2.zero);vh.AddVert(quad.B,quad.Color,Vector2.zero);vh.AddVert(quad.C,quad.Color,Vector2.zero);vh.AddVert(quad.D,quad.Color,Vector2.zero);
                vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);
            }
        }
        private struct Quad{internal Vector2 A,B,C,D;internal Color Color;}
    }
}
