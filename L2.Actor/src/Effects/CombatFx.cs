/*
 * Turns combat events into delayed visual effects and sounds. Init wires everything up: it
 * subscribes to attack and cast events, creates the SkillFx and SkillSounds helpers and loads the
 * weapon hit-sound table. Each non-miss hit goes into _pending, and each soulshot or spiritshot
 * cast goes into _shots. Update drains both queues once their time arrives. Splash then places the
 * hit effect and plays its sound on the target, and ShotGlow attaches the shot glow to the
 * caster's weapon bone. Every spawn is skipped when the actor's view is gone or too far from the
 * camera.
 */
using System.Collections.Generic;
using System.IO;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.State;
using L2.State.Combat;
using UnityEngine;

namespace L2.Actor.Effects
{
    // 战斗出的特效和声音 —— 命中时在目标身上亮 NAttackDemageEffect，
    // 用魂弹/灵弹时在武器上亮一圈光。
    // 声音：按攻击方武器查 武器打中声.tsv，暴击另有一声。
    public sealed class CombatFx : MonoBehaviour
    {
        /// <summary>
        /// Checked only when events arrive, so entries already queued still play after it is turned
        /// off.
        /// </summary>
        public static bool On = true;
        public Camera Cam;
        public float HitDelay = 0.4f;          // 刀砍到之后才显
        /// <summary>
        /// Compared squared in Near, so 1500 becomes 2,250,000 and no square root is needed.
        /// </summary>
        public float MaxDistance = 1500f;

        private GameSession _s;
        private ActorDirector _dir;
        private SkillFx _skill;
        public const string HitFx = "NAttackDemageEffect";
        public const string SoulShotFx = "it_soul_shot_d_ca";
        public const string SpiritShotFx = "it_spirit_shot_d_ca";

        /// <summary>
        /// Both lists are filled by event handlers and emptied only by Update once Time.time
        /// reaches an entry's At.
        /// </summary>
        private readonly List<PendingHit> _pending = new List<PendingHit>();
        private readonly List<PendingShot> _shots = new List<PendingShot>();
        /// <summary>
        /// Splash reads Flags as bit 16 plus a level in the low four bits.
        /// </summary>
        private struct PendingHit { public float At; public int Attacker, Target; public bool Crit; public int Flags; }
        private struct PendingShot { public float At; public int Caster, Kind; }

        /// <summary>
        /// Cam must be set before this call because it is copied into the child components.
        /// ClientDataDir is set before Preload, and SkillFx is created first because
        /// SkillSounds.Init takes it.
        /// </summary>
        public void Init(GameSession s, ActorDirector dir, string clientDataDir)
        {
            _s = s; _dir = dir;
            FxLibrary.ClientDataDir = clientDataDir;
            FxLibrary.Preload();
            _skill = gameObject.AddComponent<SkillFx>();
            _skill.Cam = Cam;
            _skill.Init(s, dir, clientDataDir);
            _sound = gameObject.AddComponent<SkillSounds>();
            _sound.Cam = Cam;
            _sound.Init(s, dir, clientDataDir, _skill);
            // These subscriptions are removed in OnDestroy, so the session does not keep calling a
            // destroyed component.
            s.Combat.Attacked += OnAttack;
            s.Skills.Cast += OnCast;
            LoadHitSounds(clientDataDir);
        }

        private static Dictionary<int, string[]> _hitSnd;
        /// <summary>
        /// Reads lines of the form id, tab, then sounds separated by '|'; for example "123\ta|b"
        /// maps 123 to ["a","b"].
        /// </summary>
        private static void LoadHitSounds(string cd)
        {
            // The table is static and built once for every instance; if the file is missing it
            // stays empty and is not read again.
            if (_hitSnd != null) return;
            _hitSnd = new Dictionary<int, string[]>();
            string p = Path.Combine(cd ?? "", "Sounds", "武器打中声.tsv");
            if (!File.Exists(p)) { Debug.LogWarning("[战斗特效] 找不到 " + p); return; }
            foreach (string line in File.ReadAllLines(p))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                int tab = line.IndexOf('\t');
                int id;
                if (tab <= 0 || !int.TryParse(line.Substring(0, tab), out id)) continue;
                // A later line with the same id replaces the earlier one.
                _hitSnd[id] = line.Substring(tab + 1).Split('|');
            }
            Debug.Log(string.Format("[战斗特效] 武器打中声 {0} 把", _hitSnd.Count));
        }

        private SkillSounds _sound;
        private static readonly string[] FistSnd = { "ItemSound.fist_1", "ItemSound.fist_2", "ItemSound.fist_3" };

        /// <summary>
        /// Picks a random sound from the attacker's weapon pool. Players read the weapon id from
        /// the paperdoll and NPCs from RHand.
        /// </summary>
        private static string HitSound(ActorView av)
        {
            if (av == null || av.Obj == null || _hitSnd == null) return null;
            int weapon;
            var pc = av.Obj as L2.State.Objects.PlayerObject;
            if (pc != null) weapon = pc.PaperdollDisplay[av.IsMe ? 7 : 2];
            else { var npc = av.Obj as L2.State.Objects.NpcObject; weapon = npc != null ? npc.RHand : 0; }
            string[] pool;
            if (weapon != 0 && _hitSnd.TryGetValue(weapon, out pool) && pool.Length > 0)
                return pool[UnityEngine.Random.Range(0, pool.Length)];
            // An unknown or zero weapon falls back to a fist sound for players and to silence for
            // NPCs.
            return av.Obj is L2.State.Objects.PlayerObject ? FistSnd[UnityEngine.Random.Range(0, FistSnd.Length)] : null;   // 徒手出拳声
        }

        private void OnDestroy()
        {
            // Init was never called, so there is nothing to unsubscribe.
            if (_s == null) return;
            _s.Combat.Attacked -= OnAttack;
            _s.Skills.Cast -= OnCast;
        }

        // 每一下命中排队，HitDelay 之后再亮特效、出声
        private void OnAttack(AttackInfo a)
        {
            if (!On) return;
            foreach (Hit h in a.Hits)
            {
                // Misses and hits with no target id queue nothing; every other hit gets its own
                // entry.
                if (h.Miss || h.TargetId == 0) continue;
                _pending.Add(new PendingHit { At = Time.time + HitDelay, Attacker = a.AttackerId,
                                               Target = h.TargetId, Crit = h.Critical, Flags = h.Flags });
            }
        }

        // 施法者用魂弹/灵弹 → 武器上亮一圈光
        private void OnCast(L2.State.Skills.CastInfo c)
        {
            if (!On) return;
            // Kind 0 means the skill is neither shot type, so ordinary casts are ignored.
            int kind = ShotSkills.Kind(c.SkillId);
            if (kind == 0) return;
            // 至少等 0.2 秒，且等施法者手上的技能动作做完再亮
            float readyAt = _skill != null ? _skill.BusyUntil(c.CasterId) : 0f;
            // Keeps at most one pending glow per caster; a new cast replaces the older one.
            _shots.RemoveAll(x => x.Caster == c.CasterId);
            _shots.Add(new PendingShot { At = Mathf.Max(Time.time + 0.2f, readyAt), Caster = c.CasterId, Kind = kind });
        }

        private void ShotGlow(int casterId, int kind)
        {
            ActorView av;
            if (_dir == null || !_dir.Views.TryGetValue(casterId, out av) || av == null || !Near(av.transform.position)) return;
            Transform bind = WeaponAnchor(av, out Vector3 off);
            var ps = FxLibrary.Spawn(kind == ShotSkills.Soul ? SoulShotFx : SpiritShotFx,
                                     bind.position + off, av.transform.rotation);
            if (ps != null) { var fw = ps.AddComponent<FxFollow>(); fw.Target = bind; fw.Offset = off; }
        }

        private void Update()
        {
            // Walks backwards so RemoveAt keeps the lower indices valid. Entries appended during
            // the loop sit above i and are not visited again this frame.
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                if (Time.time < _shots[i].At) continue;
                var w = _shots[i];
                _shots.RemoveAt(i);
                // If the caster's animation was extended after queuing, the glow is requeued at
                // the new end. The 0.01 margin stops a float near-tie from requeuing forever.
                if (_skill != null && _skill.BusyUntil(w.Caster) > Time.time + 0.01f)
                    _shots.Add(new PendingShot { At = _skill.BusyUntil(w.Caster), Caster = w.Caster, Kind = w.Kind });
                else ShotGlow(w.Caster, w.Kind);
            }
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < _pending[i].At) continue;
                var p = _pending[i]; _pending.RemoveAt(i);
                Splash(p);
            }
        }

        /// <summary>
        /// Skips targets with no view or object, or beyond MaxDistance. The effect is lifted by at
        /// least 10 units of height and turned toward the attacker.
        /// </summary>
        private void Splash(PendingHit p)
        {
            ActorView av;
            if (_dir == null || !_dir.Views.TryGetValue(p.Target, out av) || av == null || av.Obj == null) return;
            Vector3 pos = av.transform.position;
            if (!Near(pos)) return;
            // 特效放在目标身上，朝向攻击方(没有就朝镜头)，稍往外推一点
            Vector3 anchor = pos + Vector3.up * Mathf.Max(10f, av.Obj.CollisionHeight);

            ActorView atk;
            Vector3 toward = (_dir.Views.TryGetValue(p.Attacker, out atk) && atk != null ? atk.transform.position
                              : Cam != null ? Cam.transform.position : anchor) - pos;
            toward.y = 0f;
            Quaternion rot = toward.sqrMagnitude > 1f ? Quaternion.LookRotation(toward.normalized, Vector3.up) : av.transform.rotation;
            // Pushes the effect toward the attacker; a collision radius of 20 is capped at 15,
            // giving 9 units.
            anchor += rot * Vector3.forward * Mathf.Min(av.Obj.CollisionRadius, 15f) * 0.6f;

            FxLibrary.Spawn(HitFx, anchor, rot);
            // For example, Flags 19 sets bit 16 with level 3, which spawns "e_u508_c", or
            // "e_u508_e" on a crit. Levels above 5 are clamped to 5.
            if ((p.Flags & 16) != 0)
            {
                int level = Mathf.Clamp(p.Flags & 15, 0, 5);
                FxLibrary.Spawn("e_u5" + (5 + level).ToString("00") + (p.Crit ? "_e" : "_c"), anchor, rot);
            }
            if (_sound != null)
            {
                if (p.Crit) _sound.PlayAt("SkillSound.Critical_Hit_02", anchor, 255f, 80f);   // 暴击那声, 不是武器碰撞
                else { string snd = HitSound(atk); if (snd != null) _sound.PlayAt(snd, anchor, 255f, 80f); }
            }
        }

        private bool Near(Vector3 p)
        {
            // With no camera at all this returns true, so effects are never culled.
            Camera cam = Cam != null ? Cam : Camera.main;
            return cam == null || (cam.transform.position - p).sqrMagnitude <= MaxDistance * MaxDistance;
        }

        // 武器发射点的骨头, 找不到时用角色自身加上身高偏移
        private static Transform WeaponAnchor(ActorView v, out Vector3 offset)
        {
            offset = Vector3.zero;
            var lod = v.Lod;
            CharacterRig rig = null;
            if (lod != null) rig = lod.Fine != null && lod.Fine.gameObject.activeInHierarchy ? lod.Fine : lod.Orig;
            if (rig != null)
            {
                Transform b;
                if (rig.Bones.TryGetValue("Weapon_R_Bone", out b) && b != null) return b;
                foreach (var kv in rig.Bones)
                    if (kv.Value != null && string.Equals(kv.Key, "Weapon_R_Bone", System.StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            // The fallback height is the object's collision height, at least 10, or 23 when there
            // is no object.
            offset = Vector3.up * (v.Obj != null ? Mathf.Max(10f, v.Obj.CollisionHeight) : 23f);
            return v.transform;
        }
    }
}
