// Stands in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUILayoutOption, GUIUtility): the state the plug-in sets
// (matrix, colour, clipboard) is kept; controls draw nothing and a text field returns the text it was given.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly float m_Width;
        internal GUILayoutOption(float width) { m_Width = width; }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static string TextField(string text, params GUILayoutOption[] options) => text;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;

        // Rotates later GUI drawing around a pivot in GUI space, as the engine composes it into GUI.matrix.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 around = Matrix4x4.Translate(pivotPoint) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-(Vector3)pivotPoint);
            GUI.matrix = around * GUI.matrix;
        }
    }
}
