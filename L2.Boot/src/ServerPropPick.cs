/*
 * The server's static props (WorldExtraState.Statics, from 0x9F: thrones, boards and the like)
 * picked under a tap, as GroundItemsView.Pick does for drops. The server names a prop only by its
 * static id, so where it stands comes from the client data: Maps/门与船.json, the map actors
 * extracted with their ids, read the way DoorView reads its doors; an actor that carries a
 * "staticId" is a server prop.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using L2.Data.Common;
using L2.State;
using L2.World.Coords;

namespace L2.Boot
{
    public sealed class ServerPropPick
    {
        /// <summary>点选框：道具脚下起算的半宽和高度（世界单位）。</summary>
        public float Radius = 30f, Height = 80f;

        readonly GameSession _s;
        readonly Camera _cam;
        /// <summary>资料在背景读，读完之前什么都点不到。</summary>
        Task<Dictionary<int, (Vector3 L2, Vector3 Rot)>> _reading;
        Dictionary<int, (Vector3 L2, Vector3 Rot)> _at;

        public ServerPropPick(GameSession s, Camera cam, string clientData)
        {
            _s = s;
            _cam = cam;
            var json = Path.Combine(clientData ?? "", "Maps", "门与船.json");
            if (File.Exists(json)) _reading = Task.Run(() => Read(json));
            else Debug.Log("[道具] 没有 Maps/门与船.json，服务器的静态道具点不到");
        }

        /// <summary>
        /// Where the prop stands, in Unity space. id is the prop's object id or its static id;
        /// false while the data is unread or the prop is not in it.
        /// </summary>
        public bool Place(int id, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero; rot = Quaternion.identity;
            var at = Places();
            if (at == null) return false;
            int sid = _s.WorldExtra.Statics.TryGetValue(id, out var o) ? o.StaticId : id;
            if (!at.TryGetValue(sid, out var p)) return false;
            pos = WorldCoords.ToUnity(p.L2.x, p.L2.y, p.L2.z);
            // Unreal rotator, 65536 to a turn: yaw about up, pitch and roll reversed (as DoorView).
            rot = Quaternion.AngleAxis(p.Rot.y * (360f / 65536f), Vector3.up)
                * Quaternion.AngleAxis(-p.Rot.x * (360f / 65536f), Vector3.right)
                * Quaternion.AngleAxis(-p.Rot.z * (360f / 65536f), Vector3.forward);
            return true;
        }

        /// <summary>点中的道具（可选的那种）的 ObjectId；没点中为 0。离镜头近的优先。</summary>
        public int Pick(Vector2 screen, float pad)
        {
            if (_cam == null || _s == null) return 0;
            int best = 0; float bestZ = float.MaxValue;
            foreach (var o in _s.WorldExtra.Statics.Values)
            {
                if (!o.Targetable || !Place(o.ObjectId, out var at, out _)) continue;
                // The box spans the projected radius (at least pad) around the prop's middle and
                // runs from its foot to Height above it, like an actor's body in GameControls.
                var foot = _cam.WorldToScreenPoint(at);
                var top = _cam.WorldToScreenPoint(at + Vector3.up * Height);
                if (foot.z <= 0) continue;
                var mid = _cam.WorldToScreenPoint(at + Vector3.up * Height * 0.5f);
                var side = _cam.WorldToScreenPoint(at + Vector3.up * Height * 0.5f + _cam.transform.right * Radius);
                float half = Mathf.Max(Mathf.Abs(side.x - mid.x), pad);
                bool hit = Mathf.Abs(screen.x - mid.x) <= half
                        && screen.y >= Mathf.Min(foot.y, top.y) - pad * 0.5f && screen.y <= Mathf.Max(foot.y, top.y) + pad * 0.5f;
                if (hit && foot.z < bestZ) { bestZ = foot.z; best = o.ObjectId; }
            }
            return best;
        }

        Dictionary<int, (Vector3 L2, Vector3 Rot)> Places()
        {
            if (_at == null && _reading != null && _reading.IsCompleted)
            {
                if (_reading.IsFaulted) Debug.LogWarning("[道具] 读 门与船.json 失败：" + _reading.Exception?.GetBaseException().Message);
                _at = _reading.IsFaulted ? new Dictionary<int, (Vector3, Vector3)>() : _reading.Result;
                _reading = null;
            }
            return _at;
        }

        /// <summary>静态 id → L2 坐标和 rotator。没有 staticId 或坐标的不收。</summary>
        static Dictionary<int, (Vector3 L2, Vector3 Rot)> Read(string path)
        {
            var root = MiniJson.Parse(File.ReadAllText(path)
                .Replace("-Infinity", "0").Replace("Infinity", "0").Replace("NaN", "0")) as Dictionary<string, object>;
            var result = new Dictionary<int, (Vector3 L2, Vector3 Rot)>();
            var maps = MiniJson.O(root, "maps");
            if (maps == null) return result;
            foreach (var kv in maps)
            {
                if (!(kv.Value is List<object> objs)) continue;
                foreach (var ho in objs)
                {
                    int sid = MiniJson.I(ho, "staticId", 0);
                    var l2 = V3(MiniJson.A(ho, "l2"));
                    if (sid == 0 || l2 == null) continue;
                    result[sid] = (l2.Value, V3(MiniJson.A(ho, "rotator")) ?? Vector3.zero);
                }
            }
            return result;
        }

        static Vector3? V3(List<object> a)
        {
            if (a == null || a.Count < 3 || !(a[0] is double x) || !(a[1] is double y) || !(a[2] is double z)) return null;
            return new Vector3((float)x, (float)y, (float)z);
        }
    }
}
