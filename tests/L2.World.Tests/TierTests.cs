using System.Collections.Generic;
using L2.World.Render;
using UnityEngine;
using Xunit;

namespace L2.World.Tests
{
    [Collection("engine")]
    public class TierTests
    {
        public TierTests() { Engine.Start(); }

        [Fact]
        public void Tiers_run_low_to_high_and_each_keeps_the_distance_order_the_lod_code_rests_on()
        {
            Assert.True(DisplayTiers.All.Length >= 2);
            for (int i = 0; i < DisplayTiers.All.Length; i++)
            {
                TierSet t = DisplayTiers.All[i];
                Assert.False(string.IsNullOrEmpty(t.Name));
                if (i > 0) Assert.True(t.FogEnd > DisplayTiers.All[i - 1].FogEnd, t.Name);
                Assert.True(t.FogStart < t.FogEnd, t.Name);
                // fine → original → silhouette/card, all inside the fog
                Assert.True(0 < t.CharFine && t.CharFine < t.CharOrig && t.CharOrig < t.CharSil && t.CharSil < t.FogEnd, t.Name);
                Assert.True(t.Band > 0 && t.Band < 1 && t.Max3D > 0, t.Name);
                // StaticLod: small items end at Static3DEnd(R), big ones (R >= SmallR) at FogEnd × 1.05 — no jump at SmallR
                Assert.Equal(t.FogEnd * 1.05f, t.Static3DEnd(t.SmallR), 2);
                Assert.True(t.Static3DEnd(1f) < t.Static3DEnd(t.SmallR * 0.5f), t.Name);
            }
        }

        [Fact]
        public void Set_Cycle_and_StepDown_move_between_the_fixed_tiers_and_raise_Changed_on_a_real_change()
        {
            int before = DisplayTiers.Index;
            int changed = 0;
            System.Action h = () => changed++;
            DisplayTiers.Changed += h;
            try
            {
                int last = DisplayTiers.All.Length - 1;
                DisplayTiers.Set(last);
                TierSet top = DisplayTiers.Current;
                Assert.Same(DisplayTiers.All[last], top);
                changed = 0;
                DisplayTiers.Set(last);                 // same tier: nothing to re-apply
                Assert.Equal(0, changed);
                DisplayTiers.Cycle();                   // past the top wraps to the lowest
                Assert.Equal(0, DisplayTiers.Index);
                Assert.Equal(1, changed);
                Assert.False(DisplayTiers.StepDown());  // already lowest
                Assert.Equal(1, changed);
                DisplayTiers.Set(last);
                Assert.True(DisplayTiers.StepDown());
                Assert.Equal(last - 1, DisplayTiers.Index);
                Assert.Equal(3, changed);
                DisplayTiers.Set(99);                   // out of range: clamped
                Assert.Same(top, DisplayTiers.Current);
            }
            finally { DisplayTiers.Changed -= h; DisplayTiers.Set(before); }
        }

        [Fact]
        public void Fade_envelopes_hand_over_from_the_fine_model_to_the_original_across_one_band()
        {
            Vector4 fine = DisplayTiers.FadeOut(800f, 200f);
            Vector4 orig = DisplayTiers.FadeInOut(800f, 200f, 2000f, 400f);
            // always in, out between 700 and 900
            Assert.Equal(new Vector4(-2f, -1f, 700f, 900f), fine);
            // the original fades in exactly where the fine one fades out, then out around 2000
            Assert.Equal(fine.z, orig.x); Assert.Equal(fine.w, orig.y);
            Assert.Equal(1800f, orig.z); Assert.Equal(2200f, orig.w);
        }

        [Fact]
        public void ApplyFog_lays_the_current_tier_fog_and_pulls_the_far_plane_to_it()
        {
            var cam = new GameObject("cam").AddComponent<Camera>();
            var c = new Color(0.2f, 0.3f, 0.4f);
            DisplayTiers.ApplyFog(cam, c);
            TierSet t = DisplayTiers.Current;
            Assert.True(RenderSettings.fog);
            Assert.Equal(FogMode.Linear, RenderSettings.fogMode);
            Assert.Equal(c, RenderSettings.fogColor);
            Assert.Equal(t.FogStart, RenderSettings.fogStartDistance);
            Assert.Equal(t.FogEnd, RenderSettings.fogEndDistance);
            Assert.Equal(t.FogEnd + 500f, cam.farClipPlane);
            Object.Destroy(cam.gameObject);
        }

        [Fact]
        public void Scene_transition_ramps_Scene3DProgress_over_its_seconds_and_completion_ends_it()
        {
            Assert.Equal(1f, DisplayTiers.Scene3DProgress);
            DisplayTiers.BeginSceneTransition(0.2f);
            Assert.InRange(DisplayTiers.Scene3DProgress, 0f, 0.05f);
            float start = Time.time;
            Assert.True(Engine.FramesUntil(() => Time.time - start >= 0.1f));
            Assert.InRange(DisplayTiers.Scene3DProgress, 0.4f, 0.99f);
            Assert.True(Engine.FramesUntil(() => Time.time - start >= 0.21f));
            Assert.Equal(1f, DisplayTiers.Scene3DProgress);
            DisplayTiers.BeginSceneTransition(100f);
            DisplayTiers.CompleteSceneTransition();
            Assert.Equal(1f, DisplayTiers.Scene3DProgress);
        }
    }
}
