// Stand-in for the Unity engine: conversions between GUI and screen points, and the GUI matrix.
namespace UnityEngine
{
    public class GUIUtility
    {
        /// <summary>From the current group/clip and GUI.matrix to the whole screen (top-left origin).</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => GuiState.LocalToScreen(guiPoint);

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint) => GuiState.ScreenToLocal(screenPoint);

        /// <summary>GUI.matrix becomes a rotation about the pivot (clip offsets applied) times the old matrix.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = GuiState.Unclip(pivotPoint);
            float r = angle * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            var m = Matrix4x4.identity;
            m.m00 = c; m.m01 = -s; m.m10 = s; m.m11 = c;
            m.m03 = p.x - (c * p.x - s * p.y);
            m.m13 = p.y - (s * p.x + c * p.y);
            GUI.matrix = m * GUI.matrix;
        }
    }
}
