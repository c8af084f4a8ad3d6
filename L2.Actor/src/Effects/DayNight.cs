/*
 * Drives a day-night cycle from the map's game clock. Each frame Update maps the hour to a night
 * weight and a dusk weight. Apply blends the sun color, sun intensity and ambient light away from
 * the baseline captured in Init. OnGUI lays full-screen tints over the view, and OnDestroy
 * restores the baseline lighting.
 */
using L2.State;
using UnityEngine;

namespace L2.Actor.Effects
{
    // 白天黑夜 —— 按游戏时间调太阳光颜色/强度、环境光，
    // 再在屏幕上罩一层黄昏暖色和夜晚冷色。
    public sealed class DayNight : MonoBehaviour
    {
        public static bool On = true;
        public static float NightAlpha = 0.38f;     // 晚上/凌晨罩多深
        public static float DuskAlpha = 0.14f;      // 黄昏染一层暖色
        private GameSession _s;
        private Light _sun;
        private Color _sunCol0;
        private Color _amb0;
        private float _sunI0;
        private float _night;        // 0 白天 -> 1 深夜
        private float _dusk;         // 0..1

        public void Init(GameSession s, Light sun)
        {
            _s = s; _sun = sun;
            // These baseline values are the targets everything blends back to, so Init must run
            // before anything else changes the light.
            if (_sun != null) { _sunCol0 = _sun.color; _sunI0 = _sun.intensity; }
            _amb0 = RenderSettings.ambientLight;
        }

        private void Update()
        {
            if (_s == null) return;
            // Setting both weights to 0 makes Apply return the lighting to its baseline.
            if (!On || !_s.Map.HasTime) { _night = _dusk = 0f; Apply(); return; }
            // For example, game minute 1110 gives hour 18.5.
            float h = _s.Map.GameMinute / 60f;
            _night = Night(h);
            _dusk = Dusk(h);
            Apply();
        }

        // 0-5 全夜, 5-7 天亮, 7-17 白天, 17-19.5 日落渐暗, 19.5-24 入夜
        private static float Night(float h)
        {
            if (h < 5f) return 1f;
            if (h < 7f) return 1f - (h - 5f) / 2f;
            if (h < 17f) return 0f;
            if (h < 19.5f) return (h - 17f) / 2.5f * 0.35f;
            return 0.35f + (h - 19.5f) / 4.5f * 0.65f;
        }

        // 黄昏 16.5-20.5, 清晨 5-7.5 淡一些
        private static float Dusk(float h)
        {
            float d = 0f;
            if (h >= 16.5f && h < 20.5f) d = 1f - Mathf.Abs(h - 18.5f) / 2f;
            if (h >= 5f && h < 7.5f) d = Mathf.Max(d, (1f - Mathf.Abs(h - 6.2f) / 1.3f) * 0.6f);
            return Mathf.Clamp01(d);
        }

        /// <summary>
        /// The color is warmed by dusk first, then pulled toward night blue. At full night the sun
        /// keeps 35% of its baseline intensity.
        /// </summary>
        private void Apply()
        {
            if (_sun != null)
            {
                Color warm = _sunCol0, evening = new Color(1f, 0.62f, 0.38f), night = new Color(0.45f, 0.55f, 0.85f);
                Color c = Color.Lerp(warm, evening, _dusk);
                c = Color.Lerp(c, night, _night);
                _sun.color = c;
                _sun.intensity = _sunI0 * Mathf.Lerp(1f, 0.35f, _night);
            }
            RenderSettings.ambientLight = Color.Lerp(_amb0, new Color(0.16f, 0.19f, 0.30f), _night);
        }

        private static Texture2D _px;
        private void OnGUI()
        {
            // Drawing only on Repaint avoids drawing once for every input event.
            if (Event.current.type != EventType.Repaint) return;
            if (_night <= 0.01f && _dusk <= 0.01f) return;
            // A single white pixel is shared by every instance and tinted through GUI.color.
            if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.white); _px.Apply(); }
            // A higher depth draws this behind GUI with a lower depth.
            GUI.depth = 100;
            Color save = GUI.color;
            if (_dusk > 0.01f)
            { GUI.color = new Color(1f, 0.5f, 0.22f, DuskAlpha * _dusk * (1f - _night * 0.7f)); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px); }
            if (_night > 0.01f)
            { GUI.color = new Color(0.03f, 0.06f, 0.20f, NightAlpha * _night); GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px); }
            GUI.color = save;
        }

        private void OnDestroy()
        {
            if (_sun != null) { _sun.color = _sunCol0; _sun.intensity = _sunI0; }
            RenderSettings.ambientLight = _amb0;
        }
    }
}
