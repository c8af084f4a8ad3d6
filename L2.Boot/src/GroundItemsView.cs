/*
 * Keeps one camera-facing textured quad per ground item in the session, with an optional name
 * plate. Init subscribes to the session's Added and Removed events and then adds the items already
 * present. LateUpdate turns each quad toward the camera and hides far ones while fading their
 * plates. Pick hit-tests a screen tap against the quads and plates. OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using L2.Actor;
using L2.State;
using L2.State.Items;
using L2.World.Coords;

namespace L2.Boot
{
    public sealed class GroundItemsView : MonoBehaviour
    {
        public Camera Cam;
        public UI.Hud.NamePlates Plates;
        public GameSession S;

        /// <summary>
        /// Shared by every quad and created on the first Add; each item's icon goes in a property
        /// block instead.
        /// </summary>
        static Material _mat;
        sealed class View
        {
            public GroundItem Item;
            public GameObject Go;
            public UI.Hud.NamePlates.Plate Plate;
        }

        public float ShowDist = 900;
        public float Size = 14;
        /// <summary>
        /// Keyed by the ground item's ObjectId.
        /// </summary>
        readonly Dictionary<int, View> _views = new Dictionary<int, View>();

        public void Init(GameSession s)
        {
            S = s;
            s.Ground.Added += Add;
            s.Ground.Removed += Remove;
            foreach (var g in s.Ground.All.Values) Add(g);
        }

        void OnDestroy()
        {
            if (S != null) { S.Ground.Added -= Add; S.Ground.Removed -= Remove; }
        }

        void Add(GroundItem g)
        {
            // Clears any earlier view for the same id, so a repeated Add replaces the quad instead
            // of leaving the old one behind.
            Remove(g.ObjectId);
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "地上物品 " + g.ItemId;
            var col = go.GetComponent<Collider>();
            // Pick works in screen space, so the quad's collider is dropped.
            if (col != null) Destroy(col);
            go.transform.SetParent(transform, false);
            // The centre is raised 0.6×Size, so with Size 14 it sits 8.4 up and the 14-high quad's
            // bottom edge is 1.4 above the item's point.
            go.transform.position = WorldCoords.ToUnity(g.X, g.Y, g.Z) + Vector3.up * (Size * 0.6f);
            go.transform.localScale = Vector3.one * Size;
            if (_mat == null) _mat = new Material(Shader.Find("Unlit/Transparent") ?? Shader.Find("Sprites/Default"));
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            var mpb = new MaterialPropertyBlock();
            var icon = UI.Common.UiTex.ItemIcon(g.ItemId);
            if (icon != null) mpb.SetTexture("_MainTex", icon);
            mr.SetPropertyBlock(mpb);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var view = new View { Item = g, Go = go };
            if (Plates != null)
            {
                string nm = Data.L2text.Names.Item(g.ItemId);
                if (nm == "") nm = "物品 " + g.ItemId;
                // A stack of 1500 shows " ×1,500", or the current culture's grouping.
                if (g.Stackable && g.Count > 1) nm += " ×" + g.Count.ToString("N0");
                view.Plate = Plates.Add(go.transform, nm, Size * 0.6f);
                view.Plate.Color = new Color(1f, 0.93f, 0.6f);
                view.Plate.Scale = 0.8f;
            }
            _views[g.ObjectId] = view;
        }

        void Remove(int id)
        {
            if (!_views.TryGetValue(id, out var v)) return;
            if (v.Plate != null && Plates != null) Plates.Remove(v.Plate);
            if (v.Go != null) Destroy(v.Go);
            _views.Remove(id);
        }

        void LateUpdate()
        {
            if (Cam == null) return;
            var cam = Cam.transform.position;
            var q = Cam.transform.rotation;
            foreach (var v in _views.Values)
            {
                if (v.Go == null) continue;
                float dist = Vector3.Distance(cam, v.Go.transform.position);
                // With ShowDist 900 the quad stays active up to 1080, past the range where its
                // plate has already faded out.
                bool show = dist < ShowDist * 1.2f;
                if (v.Go.activeSelf != show) v.Go.SetActive(show);
                if (!show) { if (v.Plate != null) v.Plate.Alpha = 0; continue; }
                // Copying the camera's rotation keeps the quad parallel to the view plane.
                v.Go.transform.rotation = q;
                // Plate alpha is 1 up to 630 (0.7×900) and eases to 0 at 900.
                if (v.Plate != null) v.Plate.Alpha = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(ShowDist * 0.7f, ShowDist, dist));
            }
        }

        /// <summary>Nearest drop under a tap (billboard-aware, extended grab pad). Returns ObjectId or 0.</summary>
        public int Pick(Vector2 screen, float pad)
        {
            if (Cam == null) return 0;
            int best = 0; float bestZ = float.MaxValue;
            // The tap's y is flipped to a top-left origin for the plate's rectangle; the quad test
            // uses the unflipped point.
            var m = new Vector2(screen.x, Screen.height - screen.y);
            foreach (var kv in _views)
            {
                var v = kv.Value;
                if (v.Go == null || !v.Go.activeSelf) continue;
                var p = v.Go.transform.position;
                var sp = Cam.WorldToScreenPoint(p);
                // Items behind the camera are skipped.
                if (sp.z <= 0) continue;
                // Half the quad's on-screen width, found by projecting a point half a Size to the
                // camera's right, but never less than pad.
                float half = Mathf.Max(Mathf.Abs(Cam.WorldToScreenPoint(p + Cam.transform.right * (Size * 0.5f)).x - sp.x), pad);
                bool hit = Mathf.Abs(screen.x - sp.x) <= half && Mathf.Abs(screen.y - sp.y) <= half;
                if (!hit && v.Plate != null && v.Plate.ScreenRect.HasValue) hit = v.Plate.ScreenRect.Value.Contains(m);
                // Among hits the one nearest the camera wins, and 0 means no hit.
                if (hit && sp.z < bestZ) { bestZ = sp.z; best = kv.Key; }
            }
            return best;
        }
    }
}
