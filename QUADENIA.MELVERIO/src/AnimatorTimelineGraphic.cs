/*
 * Draws queued boxes, diamonds and lines as flat-colored quads and passes left-button press and
 * drag events to assignable callbacks. Callers add entries through Box and Line, and
 * OnPopulateMesh turns them into geometry when the mesh is rebuilt. Adding a mark does not itself
 * mark the graphic dirty.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QUADENIA.MELVERIO
{
    /// <summary>Direct-mode graphic for animation diamonds, playhead and segment drags.</summary>
    internal sealed class AnimatorTimelineGraphic : MaskableGraphic, IPointerDownHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerUpHandler
    {
        /// <summary>
        /// When IsLine is set, only A, B and Width shape the drawing; otherwise Rect is filled, or
        /// a diamond is drawn inside it when Diamond is set.
        /// </summary>
        internal struct Mark
        {
            internal Rect Rect;internal Color Color;internal bool Diamond;internal bool IsLine;
            internal Vector2 A,B;internal float Width;
        }
        internal readonly System.Collections.Generic.List<Mark> Marks=new System.Collections.Generic.List<Mark>();
        internal System.Action<PointerEventData> Press,Begin,Drag,End;
        /// <summary>
        /// Set on a left press and cleared by the first end-drag or pointer-up, so End fires only
        /// once per press even when both events arrive.
        /// </summary>
        bool _pressed;
        internal void Box(Rect rect,Color color,bool diamond=false){Marks.Add(new Mark{Rect=rect,Color=color,Diamond=diamond});}
        internal void Line(Vector2 a,Vector2 b,Color color,float width=2f)
        {Marks.Add(new Mark{IsLine=true,A=a,B=b,Color=color,Width=width});}
        public void OnPointerDown(PointerEventData e)
        {if(e.button==PointerEventData.InputButton.Left){_pressed=true;Press?.Invoke(e);}}
        public void OnBeginDrag(PointerEventData e)
        {if(e.button==PointerEventData.InputButton.Left)Begin?.Invoke(e);}
        public void OnDrag(PointerEventData e)
        {if(e.button==PointerEventData.InputButton.Left)Drag?.Invoke(e);}
        public void OnEndDrag(PointerEventData e)
        {
            if(e.button==PointerEventData.InputButton.Left&&_pressed)
            {_pressed=false;End?.Invoke(e);}
        }
        /// <summary>
        /// A click with no drag still ends the gesture, because pointer-up takes the same path as
        /// end-drag.
        /// </summary>
        public void OnPointerUp(PointerEventData e)=>OnEndDrag(e);

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            foreach(var m in Marks)
            {
                int o=mesh.currentVertCount;var r=m.Rect;var c=m.Color;
                if(m.IsLine)
                {
                    // The normal is perpendicular to the segment and sized to half the width; for
                    // A=(0,0), B=(10,0) and width 2 it is (0,1), which puts the corners at y=±1.
                    var dir=(m.B-m.A);var n=new Vector2(-dir.y,dir.x).normalized*m.Width*.5f;
                    mesh.AddVert(m.A-n,c,Vector2.zero);mesh.AddVert(m.A+n,c,Vector2.zero);
                    mesh.AddVert(m.B+n,c,Vector2.zero);mesh.AddVert(m.B-n,c,Vector2.zero);
                }
                else if(m.Diamond)
                {
                    // The corners are the midpoints of the bottom, left, top and right edges of
                    // the rect.
                    mesh.AddVert(new Vector3(r.center.x,r.yMin),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.xMin,r.center.y),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.center.x,r.yMax),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.xMax,r.center.y),c,Vector2.zero);
                }
                else
                {
                    mesh.AddVert(new Vector3(r.xMin,r.yMin),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.xMin,r.yMax),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.xMax,r.yMax),c,Vector2.zero);
                    mesh.AddVert(new Vector3(r.xMax,r.yMin),c,Vector2.zero);
                }
                // Each mark adds four vertices in winding order, and two triangles fanned from o
                // cover the quad; o offsets the indices past earlier marks.
                mesh.AddTriangle(o,o+1,o+2);mesh.AddTriangle(o,o+2,o+3);
            }
        }
    }
}
