/*
 * Drives how one server-tracked world object looks and moves in the scene. It does this by easing
 * a transform toward server coordinates every frame and choosing which animation clip its model
 * plays. Setup or SetupLod builds or attaches the model and resolves clip names once.
 * OnStateChanged is called on each server update to re-dress the model and correct its position.
 * The Play* methods open timed action windows (_attackUntil, _castUntil, a scheduled clip list).
 * Update reads those windows, ground and water height, and the object's flags to move, snap to the
 * floor and pick one clip per frame. The two-level LodActor path and the single CharacterRig
 * fallback are mutually exclusive: Update uses the rig only when Lod is null.
 */
using System.Collections.Generic;
using L2.Actor.Model;
using L2.State.Controller;
using L2.State.Objects;
using L2.World.Coords;
using L2.World.Map;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>一个世界对象在游戏画面里的样子：它的真实模型。
    /// 位置跟着 serv'r 来（L2 是服务器权威的，服务器说人在哪，人就在哪），
    /// 只在它允许移动的时候把那段路走完，免得一帧一跳。</summary>
    public sealed class ActorView : MonoBehaviour
    {
        /// <summary>
        /// Set by Setup or SetupLod; Update and every Play method return early or misbehave until
        /// it is assigned.
        /// </summary>
        public WorldObject Obj { get; private set; }

        /// <summary>武器穿在哪只手上。换武器就重新挂一次——不是每次同步都挂，是真的变了才挂。</summary>
        private int _wR = -1, _wL = -1;
        /// <summary>
        /// Comma-joined armor item ids from the last dressing; null at start, so the first
        /// ApplyWeapons call always applies armor.
        /// </summary>
        private string _armorSig;
        /// <summary>玩家是自己的那一路（USER）模型，别人是角色详情那路模型。拿 PaperdollDisplay 的格子时要区分开。</summary>
        public bool IsMe;
        /// <summary>挥什么拿什么：剑/矛/匕首/弓 这些字段一装备就变，真模型到手就照着它换一次。</summary>
        private string _stance = "1HS";
        /// <summary>
        /// Only the fallback path uses this rig, built from raw model bytes in Setup; the Lod path
        /// leaves it null.
        /// </summary>
        private CharacterRig _rig;
        /// <summary>
        /// Source of clip names and clip lengths for the Lod path; clip lookups return null while
        /// it is unset.
        /// </summary>
        private CharacterRig _template;
        public LodActor Lod { get; private set; }      // 精细/原版模型两份摆在一起，随时切
        /// <summary>
        /// Displayed position in Unity space, which trails the server position; Apply copies it to
        /// the transform.
        /// </summary>
        private Vector3 _pos;
        private float _yaw;
        /// <summary>
        /// Last MoveSeq handled by Update; -1 makes the first frame count as a new sync.
        /// </summary>
        private int _seenSeq = -1;
        /// <summary>
        /// Absolute Time.time deadlines; _chairUntil and _deathAt use -1 to mean "not running".
        /// </summary>
        private float _attackUntil, _chairUntil = -1f, _deathAt = -1f;
        private float _deathLen;
        public Vector3 ViewPos => _pos;
        /// <summary>
        /// Name of the clip last sent to the model, compared before each Play to avoid restarting
        /// the same clip; setting it to null forces the next frame to re-issue a clip.
        /// </summary>
        private string _playing;
        /// <summary>
        /// Horizontal distance of the most recent hard snap in Update, exposed for callers to read.
        /// </summary>
        public float LastSnap;
        /// <summary>
        /// Applied only to the rig built in Setup, as a fixed local turn under the view's own yaw.
        /// </summary>
        private const float ModelYawOffset = -90f;

        /// <summary>地面高度查询。actor 自己认不出地面——这事归场景（Ground 只有它有）。
        /// 不接进来角色就浮在空中。</summary>
        public System.Func<int, int, float?> Ground;
        /// <summary>
        /// Geometry floor query taking x, y and z in world coordinates; SnapGround prefers it over
        /// Ground when it returns a value.
        /// </summary>
        public System.Func<int, int, int, float?> Geo;

        // 这份真模型的真动画名——每个人穿着、拿着都不一样，不能写死。
        string _cRun, _cWalk, _cWait, _cDeath, _cDeathWait, _cSit;
        /// <summary>
        /// Three attack clips used in rotation by PlayAttack; when no first attack exists, all
        /// three are the wait clip.
        /// </summary>
        string[] _cAtk;
        /// <summary>玩家模型认一份自己的姿势表：stance 决定的优先，
        /// 找不到才退回 1HS 的，再退回不带后缀的。</summary>
        string SC(string b) => _template == null ? null
            : _template.FindClip(b + "_" + _stance, b + "_1HS", b);
        /// <summary>
        /// Re-resolves the stance-dependent clips after a weapon change. For stance "Bow",
        /// SC("Run") tries "Run_Bow", then "Run_1HS", then "Run". Shield keeps the one-handed run,
        /// walk, combat-wait and attack clips. Atk02 and Atk03 fall back to Atk01 names, so a model
        /// with a single attack still gets three entries.
        /// </summary>
        void StanceClips()
        {
            // Non-player models keep the clips chosen in SetupLod.
            if (_template == null) return;
            _cRun = SC("Run"); _cWalk = SC("Walk"); _cWait = SC("Wait");
            if (_stance == "Shield")
            {
                _cRun = _template.FindClip("Run_1HS", "Run");
                _cWalk = _template.FindClip("Walk_1HS", "Walk");
            }
            _cAtkWait = _stance == "Shield" ? _template.FindClip("AtkWait_1HS", "AtkWait")
                                             : SC("AtkWait");
            string a = _stance == "Shield" ? "1HS" : _stance;
            _cAtk = new[] { _template.FindClip("Atk01_" + a, "Atk01_1HS", "Atk01"),
                            _template.FindClip("Atk02_" + a, "Atk02_1HS", "Atk02", "Atk01"),
                            _template.FindClip("Atk03_" + a, "Atk03_1HS", "Atk03", "Atk01_" + a, "Atk01") };
            // No attack clip at all: attacking shows the plain wait pose instead of a null clip.
            if (_cAtk[0] == null) _cAtk = new[] { _cWait, _cWait, _cWait };
        }
        /// <summary>
        /// _onChair remembers last frame's chair state, so the sit or stand transition clip plays
        /// once per change.
        /// </summary>
        string _cChairSit, _cChairWait, _cChairStand; bool _onChair;
        /// <summary>坐椅子的时候走别的动作——谁认椅子是房主开的这层壳，
        /// 它把判断交过来，动画这边只回答"有没有椅子动作"。</summary>
        public static System.Func<int, bool> OnChair;
        /// <summary>
        /// Cast, swim and hurt clips are resolved once in SetupLod and stay null when the model has
        /// no match.
        /// </summary>
        string _cCastMid, _cCastLong, _cSwim, _cSwimWait, _cCastShort, _cCastEnd, _cHurt, _cAtkWait;
        bool _swimming;
        /// <summary>
        /// Vertical offset added for swimming this frame; Update subtracts it first on the next
        /// frame so it never accumulates.
        /// </summary>
        float _swimLift;
        /// <summary>
        /// _castUntil is when the server's cast time ends and _combatUntil keeps the combat idle
        /// for a short time. _buffHoldAt is when a channel clip freezes (-1 = none) and
        /// _castEndUntil marks the end of the wind-up.
        /// </summary>
        float _castUntil, _combatUntil, _buffHoldAt = -1f, _castEndUntil;
        /// <summary>
        /// _actSeq is the MoveSeq seen when the current action started, letting Update tell a later
        /// move apart; _atkIdx grows with every attack and selects the clip modulo 3.
        /// </summary>
        int _actSeq, _atkIdx;
        /// <summary>
        /// _castEndPending means a finishing clip still has to play when _castUntil passes;
        /// _buffSlowDown asks for a slow fade out of a frozen channel pose.
        /// </summary>
        bool _castEndPending, _buffSlowDown;
        /// <summary>
        /// Finishing clip chosen for the current cast; EndClip falls back to _cCastEnd when this is
        /// null.
        /// </summary>
        string _curEnd;

        // —— 还原原版的施法动作（设置里技能动作切到"原版"时走这条）——
        /// <summary>读条尾巴的秒数，也是施法速度倍率的下限。</summary>
        public const float OrigTail = 0.2f;
        /// <summary>必经段要在读条结束前这么多秒播完；没有原版表时是结动作提前放出的比例。</summary>
        public const float OrigLaunchEarly = 0.4f;
        /// <summary>结动作整段多长（最多 1.2 秒）。</summary>
        public float ReleaseFull => _oActive ? _oFull : EndClip == null || _template == null ? 0 : Mathf.Min(1.2f, _template.ClipLength(EndClip));
        /// <summary>读条结束前多久放出去（结动作长度 × OrigLaunchEarly，最多 0.5 秒）。</summary>
        public float ReleaseLead => _oActive ? _oLead : EndClip == null || _template == null ? 0
            : Mathf.Min(0.5f, _template.ClipLength(EndClip) * OrigLaunchEarly);

        /// <summary>光效起势到哪一段停——结动作不是起势的一部分，
        /// 只放第一小段，发射点到它就停；没有结动作就到放出为止。</summary>
        public float CastFxStopLead => _oActive ? _oCastStop : ReleaseLead;
        /// <summary>必经段播完后再过这么久（按播放速度缩放）才算放出。</summary>
        public const float OrigShotFrame = 0.33f;
        /// <summary>
        /// Scheduled-cast state: _oActive marks the table-driven path. The three floats are launch
        /// time, end of the finishing clip and effect stop time, each in seconds relative to cast
        /// end (negative means before). _oIdx is the entry now playing.
        /// </summary>
        bool _oActive; float _oLead, _oFull, _oCastStop; int _oIdx;
        /// <summary>
        /// Each entry is a clip, its absolute start time and the playback speed that stretches it
        /// to its slot.
        /// </summary>
        readonly List<(string clip, float at, float speed)> _oSeq = new();

        /// <summary>
        /// Weapon animation index for the current right-hand item, passed to the skill table
        /// lookup.
        /// </summary>
        int WeaponAnimIndex() => WeaponModels.AnimIndex(_wR);

        /// <summary>
        /// Null for anything that is not a player, which makes the original-cast path give up.
        /// </summary>
        string ClassKey()
        {
            var p = Obj as PlayerObject;
            return p == null ? null : RaceModels.Key(p.Race, p.Sex, p.BaseClass);
        }

        /// <summary>武器、防具和外貌挂到两份模型上；武器变了就按新姿势重挑动作。</summary>
        public void ApplyWeapons()
        {
            // Both model levels are dressed together, so nothing happens before SetupLod.
            if (Obj == null || Lod == null) return;
            int right = 0, left = 0;
            var pc = Obj as PlayerObject;
            if (pc != null)
            {
                // Own character and other characters read hand items from different paperdoll slot
                // layouts, chosen by IsMe.
                right = pc.PaperdollDisplay[IsMe ? 7 : 2];
                left = pc.PaperdollDisplay[IsMe ? 8 : 3];
            }
            else
            {
                var npc = Obj as NpcObject;
                if (npc != null) { right = npc.RHand; left = npc.LHand; }
            }
            var p = Obj as PlayerObject;
            if (p != null)
            {
                int[] slots = IsMe ? ArmorModels.UserInfoBody : ArmorModels.CharInfoBody;
                var ids = new int[slots.Length];
                // Slots beyond the array length count as empty (0) instead of throwing.
                for (int i = 0; i < slots.Length; i++)
                    ids[i] = slots[i] < p.PaperdollDisplay.Length ? p.PaperdollDisplay[slots[i]] : 0;
                string sig = string.Join(",", ids);
                // Comparing the joined id string skips re-dressing when only unrelated fields
                // changed.
                if (sig != _armorSig)
                {
                    // 防具只在真的换了才重挂
                    _armorSig = sig;
                    string key = RaceModels.Key(p.Race, p.Sex, p.BaseClass);
                    ArmorModels.Apply(Lod.Fine, key, ids);
                    ArmorModels.Apply(Lod.Orig, key, ids);
                }
                // Hair, hair colour and face are pushed on every call, unlike armor, which is
                // pushed only on change.
                string look = RaceModels.Key(p.Race, p.Sex, p.BaseClass);
                ArmorModels.SetLook(Lod.Fine, look, p.HairStyle, p.HairColor, p.Face);
                ArmorModels.SetLook(Lod.Orig, look, p.HairStyle, p.HairColor, p.Face);
            }
            // Weapons and stance are rebuilt only when either hand item differs from the last
            // call; the -1 start values force the first attach.
            if (right == _wR && left == _wL) return;
            _wR = right; _wL = left;
            WeaponModels.Attach(Lod.Fine, right, left);
            WeaponModels.Attach(Lod.Orig, right, left);
            if (Obj is PlayerObject)
            {
                string stance = WeaponModels.Stance(right, left);
                // A stance change re-resolves clips and clears _playing so Update switches to the
                // new idle or run clip on the next frame.
                if (stance != _stance)
                {
                    _stance = stance;
                    StanceClips();
                    _playing = null;
                }
            }
        }

        /// <summary>走动打断了攻击/读条：把动作状态全收掉，速度恢复 1 倍。</summary>
        void CancelActionAnim()
        {
            // Clearing the schedule and both deadlines hands control back to Update's movement
            // clips right away.
            _oActive = false; _oSeq.Clear(); _oIdx = 0;
            _castEndPending = false; _curEnd = null;
            _buffHoldAt = -1f; _buffSlowDown = false;
            _attackUntil = 0f; _castUntil = 0f;
            // Resets any playback speed left by a scheduled segment, attack pacing or a frozen
            // channel.
            if (Lod != null) Lod.SetSpeed(1f);
        }

        /// <summary>先找同名（不分大小写）的动作，没有再交给 FindClip。</summary>
        static string Clip(CharacterRig t, params string[] keys)
        {
            foreach (var k in keys) foreach (var cn in t.ClipNames)
                if (string.Equals(cn, k, System.StringComparison.OrdinalIgnoreCase)) return cn;
            return t.FindClip(keys);
        }
        /// <summary>按前缀找动作；带 _A_ 的变体只在这个前缀没有别的动作时才用。</summary>
        static string Prefix(CharacterRig t, params string[] keys)
        {
            foreach (var k in keys)
            {
                string alt = null;
                foreach (var cn in t.ClipNames) if (cn.StartsWith(k, System.StringComparison.OrdinalIgnoreCase))
                {
                    if (IsA(cn, k)) { if (alt == null) alt = cn; continue; }
                    return cn;
                }
                if (alt != null) return alt;
            }
            return null;
        }
        /// <summary>"X_A_…" 是变体动作。</summary>
        static bool IsA(string clip, string key)
            => clip.Length > key.Length + 2 && clip.Substring(key.Length).StartsWith("_A_", System.StringComparison.OrdinalIgnoreCase);
        string ARandom(string clip)
        {
            // 变体是"概率型"动作：50/50 两份都挑到。
            return Random.value < .5f ? clip : AVariant(clip);
        }
        /// <summary>
        /// Builds the variant name by inserting "_A" before the first underscore: "CastEnd_1HS"
        /// becomes "CastEnd_A_1HS". The original name comes back when there is no underscore, the
        /// underscore is first, or no such clip exists.
        /// </summary>
        string AVariant(string clip)
        {
            if (clip == null || _template == null) return clip;
            int u = clip.IndexOf('_');
            if (u <= 0) return clip;
            string a = clip.Substring(0, u) + "_A" + clip.Substring(u);
            foreach (var cn in _template.ClipNames) if (string.Equals(cn, a, System.StringComparison.OrdinalIgnoreCase)) return cn;
            return clip;
        }
        /// <summary>跳舞这类整段读条：没有结动作，播完就翻成原地等。</summary>
        bool _noEnd;
        /// <summary>
        /// Null during channel casts (_noEnd), so nothing is played after them.
        /// </summary>
        string EndClip => _noEnd ? null : _curEnd ?? _cCastEnd;

        /// <summary>
        /// Plays a cast from the skill animation table. It returns false only when that path cannot
        /// run (switch off, no table, no model, not a player), letting PlayCast use its generic
        /// clips. It returns true, even with nothing to play, once the table path owns the cast.
        /// </summary>
        bool PlayCastOriginal(int hitTimeMs, int skillId)
        {
            // Any earlier schedule is dropped before a new cast is planned.
            _oActive = false; _oSeq.Clear(); _oIdx = 0;
            if (!SkillAnims.UseOriginal || !SkillAnims.HasTable
                || Lod == null || _template == null)
            {
                if (Obj is PlayerObject)
                    OrigLog($"{skillId} 没走原版：开关{SkillAnims.UseOriginal} 真表{SkillAnims.HasTable} 模型{Lod != null && _template != null}");
                return false;
            }
            string ck = ClassKey(); if (ck == null) return false;
            _oActive = true; _oLead = 0; _oFull = 0; _oCastStop = 0;
            _noEnd = false; _castEndPending = false; _curEnd = null; _buffHoldAt = -1f; _buffSlowDown = false;
            float cast = Mathf.Max(0, hitTimeMs / 1000f);
            // The cast deadline is set before the table lookup, so even a skill with no entry
            // keeps the character busy for the server's cast time.
            _castUntil = Time.time + cast;
            if (!SkillAnims.Sequence(ck, WeaponAnimIndex(), skillId,
                                     out string[] seq, out int longIdx))
            {
                OrigLog($"{skillId} {ck} 武器{WeaponAnimIndex()} 字母[{SkillAnims.Letter(skillId)}] 原版不播动作");
                return true;   // 表里没有这条技能：原版这类读条不播动作
            }
            // 按片段名找到这份模型的动作，记下每段原长
            var clip = new string[seq.Length];
            var full = new float[seq.Length];
            for (int i = 0; i < seq.Length; i++)
            {
                // Table names are kept only when the model has that exact clip; missing segments
                // stay null and take no time.
                clip[i] = seq[i] == null ? null : Clip(_template, seq[i]);
                // Clip 找不到同名时会退到相近的名字，这里只要同名的
                if (clip[i] != null && !string.Equals(clip[i], seq[i], System.StringComparison.OrdinalIgnoreCase))
                    clip[i] = null;
                // Each real segment gets at least 0.05 s of natural length, avoiding division by
                // near-zero below.
                full[i] = clip[i] != null ? Mathf.Max(.05f, _template.ClipLength(clip[i])) : 0;
            }
            // 施法速度：角色卡 CastSpd ÷333 就是原版的播放倍率
            float spd = Obj != null && Obj.CastSpd > 0 ? Obj.CastSpd / 333f : 1f;
            if (spd < OrigTail) spd = OrigTail;
            var wait = new float[seq.Length];
            // 必经段（到 longIdx 为止）要在读条结束前 OrigLaunchEarly 秒播完：
            // 来不及就整体加速；来得及就把 longIdx 那段拉长补足。
            float holdTotal = Mathf.Max(0, cast - OrigLaunchEarly); float speed2 = spd; float reach;
            // Example: cast 2 s gives holdTotal 1.6. With lengths [0.5, 0.6, 0.8], longIdx 1 and
            // speed 1, the needed time 1.1 fits. The waits stay [0.5, 0.6, 0.8], then segment 1 is
            // stretched to 1.1, so reach is 1.6. A 1 s cast gives holdTotal 0.6 instead, and
            // speed2 becomes 1.1/0.6 ≈ 1.83 for all segments.
            if (longIdx >= 0 && longIdx < seq.Length)
            {
                float need = 0;
                for (int i = 0; i <= longIdx; i++) need += full[i];
                if (holdTotal > .01f && need / spd > holdTotal) speed2 = need / holdTotal;
                for (int i = 0; i < seq.Length; i++) wait[i] = full[i] / speed2;
                // The stretch applies only when no speed-up was needed, so a compressed sequence
                // is never also lengthened.
                if (speed2 == spd) { float pre = 0; for (int i = 0; i < longIdx; i++) pre += wait[i]; wait[longIdx] = Mathf.Max(wait[longIdx], holdTotal - pre); }
                reach = 0;
                for (int i = 0; i <= longIdx; i++) reach += wait[i];
            }
            else
            {   // 没有必经段：整条按比例铺到读条结束前 OrigTail 秒
                // Example: cast 2 s and total length 1.9 give tail 1.8 and rate ≈ 0.947, so every
                // segment shrinks a little to end 0.2 s before cast end.
                float tail = Mathf.Max(.1f, cast - OrigTail), sum = 0;
                foreach (float fl in full) sum += fl;
                float rate = sum > 0 ? tail / sum : 1;
                for (int i = 0; i < seq.Length; i++) wait[i] = full[i] * rate;
                reach = -1;
            }
            // 排播放表：每段起播时刻 = 累计秒数。
            float at = Time.time;
            for (int i = 0; i < seq.Length; i++)
            {
                // Speed is natural length over slot length, e.g. 0.6 s stretched into 1.1 s plays
                // at ≈ 0.55; segments with no clip still move the clock.
                if (clip[i] != null && wait[i] > 0) _oSeq.Add((clip[i], at, full[i] / Mathf.Max(.01f, wait[i])));
                at += wait[i];
            }
            float total = at;
            // Keeps movement clips from taking over until the whole schedule has played.
            _attackUntil = Mathf.Max(_attackUntil, total);
            // 放出去：必经段播完再过 OrigShotFrame；没有必经段就取整条的 55% 处
            float launch = reach >= 0 ? Time.time + reach + OrigShotFrame / speed2 : Time.time + (total - Time.time) * .55f;
            _oLead = launch - (Time.time + cast);
            _oFull = total - (Time.time + cast);
            _oCastStop = (reach >= 0 ? Time.time + reach : launch) - (Time.time + cast);
            // Starts the first segment now; TickOrig advances the rest from Update.
            if (_oSeq.Count > 0) PlayOrigStep();
            // 诊断日志只在编辑器里写
            if (Application.isEditor)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < seq.Length; i++) sb.Append(i > 0 ? " > " : "").Append(clip[i] ?? "(没有 " + seq[i] + ")").Append(' ').Append(wait[i].ToString("0.00")).Append('秒');
                OrigLog($"{Obj.Name} {skillId} {ck} 武器{WeaponAnimIndex()} 字母[{SkillAnims.Letter(skillId)}] 读条{cast:0.00}秒 施法速度{(Obj != null ? Obj.CastSpd : 0)} 拉长第{longIdx}段 速度{speed2:0.00}倍 放出{reach:0.00}秒 打中{launch - Time.time:0.00}秒：{sb}");
            }
            return true;
        }

        /// <summary>诊断日志只在编辑器里写，落在工程的 Logs 目录。</summary>
        public static void OrigLog(string line)
        {
            // Write failures are swallowed so logging can never interrupt animation.
            if (!Application.isEditor) return;
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(Application.dataPath, "..", "Logs", "技能动作.log"), System.DateTime.Now.ToString("HH:mm:ss ") + line + "\n"); } catch { }
        }

        /// <summary>
        /// Plays the current entry restarted, with a longer cross-fade into the first segment than
        /// between segments, and applies its stretch speed.
        /// </summary>
        void PlayOrigStep()
        {
            var (c, _, spd) = _oSeq[_oIdx];
            Lod.Play(c, false, true, _oIdx == 0 ? .15f : .1f);
            Lod.SetSpeed(spd); _playing = c;
        }
        void TickOrig()
        {
            if (!_oActive || _oSeq.Count == 0 || Lod == null) return;
            // 段与段之间等下一段的起播时刻再换
            while (_oIdx + 1 < _oSeq.Count && Time.time >= _oSeq[_oIdx + 1].at) { _oIdx++; PlayOrigStep(); }
        }

        /// <summary>
        /// Generic cast used when the table path declines. Facing changes only when the target is
        /// more than 1 unit away horizontally, so casting on oneself keeps the current yaw.
        /// </summary>
        public void PlayCast(int hitTimeMs, Vector3 targetPos, int skillId = 0)
        {
            // Recorded so Update can tell a later player move apart from the one active when the
            // cast began.
            _actSeq = Obj != null ? Obj.MoveSeq : 0;
            var d = targetPos - _pos;
            if (d.x * d.x + d.z * d.z > 1f)
                _yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (PlayCastOriginal(hitTimeMs, skillId)) return;
            // 服务器说施法 hitTimeMs，就按它走，别用动作原本的长短
            float dur = Mathf.Max(.6f, hitTimeMs / 1000f);
            _castUntil = Time.time + dur;
            _attackUntil = Mathf.Max(_attackUntil, _castUntil);   // 读条期间别被走动动作盖掉
            if (Lod == null) return;
            var cls = SkillAnims.Kind(skillId);
            bool abnormal = false;
            _noEnd = cls == SkillAnims.K.Buff || cls == SkillAnims.K.NoTarget;   // 跳舞：原地读条播到 hitTimeMs 结束
            // 按读条长短挑动作：不到 1 秒用短读条，2 秒以上用长读条
            string castClip =
                hitTimeMs < 2000 ? (hitTimeMs < 1000 ? _cCastShort ?? _cCastMid : _cCastMid) : _cCastLong;
            if (abnormal) castClip = ARandom(castClip);
            if (castClip != null) { Lod.Play(castClip, false, _noEnd, .15f); _playing = castClip; }
            _buffHoldAt = -1f; _buffSlowDown = false;
            // Channel casts freeze at a peak time taken from CastPeaks, or half the clip when it
            // has none; Update sets speed 0 there if the cast is still running.
            if (_noEnd && castClip != null && _template != null)
            {   // 读条动作播到顶点就停住，等读条结束
                float peak = CastPeaks.Of(castClip);
                if (peak < 0) peak = _template.ClipLength(castClip) * .5f;
                _buffHoldAt = Time.time + peak;
                _attackUntil = Mathf.Max(_castUntil, Time.time + Mathf.Min(peak, _template.ClipLength(castClip)));
                _buffSlowDown = true;
            }
            string face = abnormal && _template != null ? Prefix(_template, "MagicNotarget", "CastEnd") : null;
            _curEnd = abnormal ? ARandom(face ?? _cCastEnd) : _cCastEnd;
            if (_noEnd) _curEnd = null;   // 跳舞不收尾：读条动作读到头直接翻成原地循环
            // Update plays the finishing clip once Time.time reaches _castUntil.
            _castEndPending = _curEnd != null;
        }

        /// <summary>播人物表情动作（只播一遍，不循环）。</summary>
        public void PlaySocial(int social)
        {
            // Dead objects and models without a template ignore social actions.
            if (Lod == null || _template == null || Obj == null || Obj.IsDead) return;
            // The social id indexes SocialBase directly; ids out of range or mapped to null do
            // nothing.
            string b = social >= 0 && social < SocialBase.Length ? SocialBase[social] : null;
            if (b == null) return;
            // 动作名带变体编号（Social_victory_1/Social_victory_2…）：取这份模型真有的那一条，别念一个不存在的名字
            string clip = null;
            foreach (var c in _template.ClipNames)
                if (c.StartsWith(b + "_", System.StringComparison.OrdinalIgnoreCase)) { clip = c; break; }
            if (clip == null) return;
            Lod.Play(clip, false, false, .15f);   // 表情一次播完：窗口过了自然就是站着了
            _playing = clip;
            // The busy window is the clip length clamped to 0.5–8 s, after which Update returns to
            // idle.
            _attackUntil = Time.time + Mathf.Clamp(_template.ClipLength(clip), .5f, 8f);
        }

        public void PlayHurt()
        {
            // Combat idle is extended on every hit, even when no hurt clip plays below.
            _combatUntil = Time.time + 5f;
            // A hurt clip never cuts into an open action window.
            if (Lod == null || Obj == null || Obj.IsDead || Time.time < _attackUntil || _cHurt == null) return;
            // 只有怪物播受击动作；正在攻击中又挨打，别把攻击窗口切了
            if (!(Obj is NpcObject)) return;
            Lod.Play(_cHurt, false, false, .15f);
            _playing = _cHurt;
            // The hurt window is clamped to 0.3–0.8 s, so long damage clips are cut short by the
            // next Update choice.
            _attackUntil = Time.time + Mathf.Clamp(_template != null ? _template.ClipLength(_cHurt) : .5f, .3f, .8f);
        }

        /// <summary>接上两份模型（精细/原版），按这份模型挑出所有动作名。</summary>
        public void SetupLod(WorldObject o, LodActor lod, CharacterRig template)
        {
            // Makes this view use the Lod path; Update leaves the fallback rig alone from now on.
            Obj = o; Lod = lod;
            // LodActor 挂在 ActorView 下面，位置和朝向都由 ActorView 管，它自己归零
            lod.transform.localPosition = Vector3.zero;
            lod.transform.localRotation = Quaternion.identity;
            _template = template;
            if (template != null)
            {
                // 每份真模型的动作名都不同；只认这份模型有的名字
                _cRun = template.FindClip("Run_1HS", "Run");
                _cWalk = template.FindClip("Walk_1HS", "Walk");
                _cWait = template.FindClip("Wait_1HS", "Wait");
                // 死亡动作要倒下那段（"Death" 可能拿到躺着的 Death_Wait）
                _cDeath = Clip(template, "Death");
                // If the "Death" lookup returned a lying-down clip (its name contains "wait"), the
                // first clip named death…without "wait" replaces it.
                if (_cDeath != null && _cDeath.IndexOf("wait", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    foreach (var cn in template.ClipNames)
                        if (cn.StartsWith("death", System.StringComparison.OrdinalIgnoreCase)
                            && cn.IndexOf("wait", System.StringComparison.OrdinalIgnoreCase) < 0) { _cDeath = cn; break; }
                // 倒下以后换成"躺着"那份一直躺着
                _cDeathWait = Clip(template, "DeathWait", "Death_Wait");
                // Avoids using the same clip for falling and lying; UpdateDead then freezes on the
                // last frame instead.
                if (_cDeathWait == _cDeath) _cDeathWait = null;
                _cSit = template.FindClip("SitWait", "Sit");   // 坐下没有 SitWait 就用 Sit
                // 坐椅子：ChairSit/ChairWait/ChairStand 三段
                _cChairSit = template.FindClip("ChairSit");
                _cChairWait = template.FindClip("ChairWait");
                _cChairStand = template.FindClip("ChairStand");
                // 读条动作按前缀挑，找不到就退到攻击动作
                _cCastMid = Prefix(template, "CastMid", "Cast", "magic", "SpAtk01", "Atk02", "Atk01");
                _cCastLong = Prefix(template, "CastLong", "CastMid", "Cast", "magic", "SpAtk01", "Atk02", "Atk01");
                // 短读条（不到 1 秒）
                _cCastShort = Prefix(template, "CastShort", "MagicShot", "CastMid", "Cast", "magic", "SpAtk01", "Atk01");
                // 读条收尾
                _cCastEnd = Prefix(template, "MagicShot", "CastEnd");
                // 受击动作：先找 damageaction
                _cHurt = Prefix(template, "damageaction");
                // 没有专门的受击动作才退到 damage——damagefly 那类不是受击
                if (_cHurt == null) _cHurt = Prefix(template, "damage");
                if (_cHurt != null && _cHurt.StartsWith("damagefly", System.StringComparison.OrdinalIgnoreCase)) _cHurt = null;
                _cAtkWait = template.FindClip("AtkWait_1HS", "AtkWait");   // 战斗待机
                // 游泳：移动和原地各一份，SwimWait 不当移动用
                _cSwim = Prefix(template, "Swim_", "SwimRun", "Swim");
                // A "Swim_" match could land on SwimWait; that clip is rejected for moving and
                // kept only for idling in water.
                if (_cSwim != null && _cSwim.StartsWith("SwimWait", System.StringComparison.OrdinalIgnoreCase)) _cSwim = null;
                _cSwimWait = Prefix(template, "SwimWait") ?? _cSwim;
                // 三下攻击轮着播，没有就退成站着
                _cAtk = new[] { template.FindClip("Atk01_1HS", "Atk01"), template.FindClip("Atk02_1HS", "Atk02", "Atk01"), template.FindClip("Atk03_1HS", "Atk03", "Atk01") };
                if (_cAtk[0] == null) _cAtk = new[] { _cWait, _cWait, _cWait };
                // Applies a stance that ApplyWeapons set before the template existed.
                if (o is PlayerObject && _stance != "1HS") StanceClips();   // 先拿上的武器
            }
            // Any swim offset from earlier is dropped along with the old position.
            _pos = WorldCoords.ToUnity(o.X, o.Y, o.Z); _swimLift = 0f;
            _yaw = WorldCoords.HeadingToYaw(o.Heading);
            // 头一帧就摆在地面上——不然每开一个界面、每换一张图就会看见人从地底升上来
            SnapGround();
            Apply();
        }

        /// <summary>把角色贴到脚下的地面。
        /// 先认真几何（Geo），没有再认地形高度（Ground）；都没有就用服务器给的 Z。
        /// 动着的跟着动的走，停着的贴着 Z 走。</summary>
        float _gy = float.NaN;
        /// <summary>
        /// Smoothing uses the cached _gy: a jump over 400 snaps, otherwise height moves at 300
        /// units/s. On the Ground path, with floor 100, fallback 105 gives 100, fallback 120 stays
        /// 120, and fallback −60 stays −60 (more than 150 below).
        /// </summary>
        void SnapGround()
        {
            if (Obj == null) return;
            float target = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z).y;
            float fallback = Obj.Moving ? _pos.y : target;
            float? floorGeo = null;
            if (Geo != null)
            {
                // The geometry query uses the current horizontal position with the fallback
                // height, so it looks for a floor near where the object is expected to be.
                var p = _pos; p.y = fallback; WorldCoords.FromUnity(p, out int gxx, out int gyy, out int gzz);
                floorGeo = Geo(gxx, gyy, gzz);
            }
            if (floorGeo.HasValue)
            {
                _gy = float.IsNaN(_gy) || Mathf.Abs(floorGeo.Value - _gy) > 400f ? floorGeo.Value : Mathf.MoveTowards(_gy, floorGeo.Value, 300f * Time.deltaTime);
                _pos.y = _gy; return;
            }
            float? floor = null;
            if (Ground != null) { WorldCoords.FromUnity(_pos, out int gx, out int gy, out int gz); floor = Ground(gx, gy); }
            if (!floor.HasValue) { _pos.y = fallback; return; }
            // 脚下比地面低 150 以上——水下/洞里/桥下——就留在 Z，别顿在地面上
            if (fallback < floor.Value - 150f) { _pos.y = fallback; return; }
            _pos.y = fallback > floor.Value + 8f ? fallback : floor.Value;
        }
        /// <summary>
        /// _lastAtkAt is the time of the previous attack; _atkGap is the last usable interval
        /// between attacks (-1 until one is seen).
        /// </summary>
        float _lastAtkAt = -99f, _atkGap = -1;

        /// <summary>有模型数据就建骨架模型，没有就摆个柱子占位。</summary>
        public void Setup(WorldObject o, byte[] glb)
        {
            // Fallback path with no LodActor: Update drives the rig or the placeholder from here.
            Obj = o;
            if (glb != null)
            {
                _rig = CharacterRig.Build(glb, "模型", null, null);
                _rig.transform.SetParent(transform, false);
                _rig.transform.localRotation = Quaternion.Euler(0, ModelYawOffset, 0);
                // 每个部件各挂一个网格碰撞器
                foreach (var r in _rig.Parts.Values)
                    r.gameObject.AddComponent<MeshCollider>().sharedMesh = r.sharedMesh;
            }
            else
            {
                var g = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                g.name = "柱子";
                g.transform.SetParent(transform, false);
                // A Unity capsule is 2 units tall at scale 1, so y scale h/2 gives height h.
                // Example: CollisionHeight 20 gives h 40, scale y 20 and offset 20, putting the
                // base at the origin.
                float h = Mathf.Max(10, o.CollisionHeight * 2), r = Mathf.Max(4, o.CollisionRadius);
                g.transform.localScale = new Vector3(r * 2, h / 2, r * 2);
                g.transform.localPosition = new Vector3(0, h / 2, 0);
                g.GetComponent<Renderer>().material.color =
                    o is NpcObject npc && npc.Attackable ? new Color(.75f, .25f, .2f) : new Color(.25f, .45f, .8f);
            }
            _pos = WorldCoords.ToUnity(o.X, o.Y, o.Z);
            _yaw = WorldCoords.HeadingToYaw(o.Heading);
            Apply();
            // Runs the first dressing and position correction right after creation.
            OnStateChanged();
        }

        /// <summary>
        /// Called per server state change; assumes Obj is set.
        /// </summary>
        public void OnStateChanged()
        {
            // 武器挂到手上
            ApplyWeapons();
            var to = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);
            // 瞬移过来的：没有路可走——该在哪就在哪
            if (Obj.LastMoveKind == "TeleportToLocation") { _pos = to; _gy = float.NaN; _swimLift = 0f; return; }
            if (!Obj.Moving)
            {
                // 停着：若服务器说的地点比现在离得远就直接对上（比如走完到了跟前）
                var flat = new Vector2(to.x - _pos.x, to.z - _pos.z);
                // Stationary objects more than 64 units off horizontally jump there; smaller gaps
                // are left for Update to walk or snap.
                if (flat.sqrMagnitude > 64 * 64) { _pos.x = to.x; _pos.z = to.z; }
            }
        }

        public void PlayAttack(Vector3 targetPos)
        {
            _actSeq = Obj != null ? Obj.MoveSeq : 0;
            // A new attack replaces any scheduled cast segments, while _oActive itself is left as
            // it is.
            _oSeq.Clear(); _oIdx = 0;   // 新一下攻击：原版读条的播放表收掉
            _combatUntil = Time.time + 5f;            // 打架 5 秒的脸
            var d = targetPos - _pos;
            if (d.x * d.x + d.z * d.z > 1) _yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            float now = Time.time, dt = now - _lastAtkAt;
            _lastAtkAt = now;
            // Only intervals between 0.2 and 2.5 s count as attack rhythm; a first attack or a
            // long pause keeps the old gap.
            if (dt > OrigTail && dt < 2.5f) _atkGap = dt;
            if (Lod != null)
            {
                string a = _cAtk != null ? _cAtk[_atkIdx++ % 3] : null;   // 一把一下，轮着来
                if (a == null) { _attackUntil = Time.time + 0.9f; return; }
                // 按两下攻击的间隔调这一挥的速度：间隔越紧动作越快
                float full = _template != null ? _template.ClipLength(a) : 0;
                // Example: a 1.2 s clip and a 0.8 s gap give 1.2/0.76 ≈ 1.58 speed, clamped to
                // 0.6–3.
                float pace = full > .05f && _atkGap > 0 ? Mathf.Clamp(full / (_atkGap * .95f), .6f, 3f) : 1f;
                Lod.Play(a, false, true, .08f);
                Lod.SetSpeed(pace); _playing = a;
                // 窗口就是这一下真实长度
                _attackUntil = Time.time + (full > .05f ? full / pace : .9f);
                return;
            }
            _attackUntil = Time.time + 0.9f;
            if (_rig == null) return;
            // Fallback rig: the fixed three attack clips rotate by the same counter, forcing a
            // restart each time.
            Play(AttackClips[_atkIdx++ % AttackClips.Length], false, true);   // 轮着发一轮，看得见在打架
        }

        /// <summary>
        /// Per-frame driver. It moves, grounds, applies swim lift and writes the transform, then
        /// picks one clip from the action windows, death, chair, swim, movement and idle state, in
        /// that priority.
        /// </summary>
        void Update()
        {
            if (Obj == null) return;
            // Removing last frame's swim lift first keeps grounding and water depth based on the
            // unlifted position.
            _pos.y -= _swimLift; _swimLift = 0f;
            if (Obj.MoveSeq != _seenSeq)
            {
                // 新的一次同步：离得太远就直接跳过去
                _seenSeq = Obj.MoveSeq;
                var at = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);
                float off = new Vector3(at.x - _pos.x, 0, at.z - _pos.z).magnitude;
                // Drift over 60 units from a fresh sync is corrected at once, and the distance is
                // kept in LastSnap.
                if (off > 60f) { _pos = at; LastSnap = off; }
            }
            var goal = Obj.Moving ? WorldCoords.ToUnity(Obj.DestX, Obj.DestY, Obj.DestZ) : WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);
            var dir = new Vector3(goal.x - _pos.x, 0, goal.z - _pos.z);
            float dist = dir.magnitude;
            // While moving, the object stops StopDistance short of its destination, e.g. to stay
            // in range of a target.
            float stop = Obj.Moving ? Mathf.Max(0, Obj.StopDistance) : 0;
            bool moving = false;
            if (dist > stop + 1f && !Obj.IsDead)
            {
                // Per-frame step is the object's speed, with a floor of 20 units/s so slow objects
                // still arrive.
                float max = Mathf.Max(20, Obj.Speed) * Time.deltaTime;
                // 停着又只差一点：直接对上
                if (!Obj.Moving && dist - stop <= 20f) { _pos.x = goal.x; _pos.z = goal.z; dist = stop; }
                float step = Mathf.Min(max, Mathf.Max(0f, dist - stop));
                if (dist > .001f) _pos += dir / Mathf.Max(.001f, dir.magnitude) * step;
                // Height moves by the same fraction of the remaining distance as the horizontal
                // step, before SnapGround corrects it.
                _pos.y = Mathf.Lerp(_pos.y, goal.y, Mathf.Clamp01(step / Mathf.Max(1f, dist)));
                // Turning is capped at 720°/s toward the walking direction.
                if (step > 0) _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 720f * Time.deltaTime);
                moving = Obj.Moving || step > 0;
            }
            else if (!Obj.Moving && Obj.TargetId == 0)
                _yaw = Mathf.MoveTowardsAngle(_yaw, WorldCoords.HeadingToYaw(Obj.Heading), 360f * Time.deltaTime);
            SnapGround();
            // 水深过 40 就算游泳，身子浮到水面下一点
            WorldCoords.FromUnity(_pos, out int wx, out int wy, out int wz);
            float? water = WaterSurface.SurfaceZ(wx, wy);
            // Deeper than 40 world units below the surface counts as swimming; the dead never
            // swim.
            _swimming = water.HasValue && water.Value - wz > 40f && !Obj.IsDead;
            // The lift puts the object 32 units under the water surface and is removed again next
            // frame.
            if (_swimming) { _swimLift = water.Value - 32f - wz; _pos.y += _swimLift; }
            Apply();
            // 自己走动打断了还没播完的攻击/读条动作（读条引起的移动除外）
            if (moving && Obj.Moving && Obj.MoveSeq != _actSeq && Time.time < _attackUntil && Obj.LastMoveKind != "Cast")
                CancelActionAnim();
            if (Lod != null)
            {
                if (Obj.IsDead) { UpdateDead(); return; }
                _deathAt = -1f;
                var npc = Obj as NpcObject;
                // Once alive, an object no longer counts as spawned dead, so a later death plays
                // the fall.
                if (npc != null) npc.SpawnedDead = false;
                var pc = Obj as PlayerObject;
                if (_castEndPending && Time.time >= _castUntil)
                {
                    // 读条结束：播收尾动作
                    _castEndPending = false;
                    string end = _curEnd;
                    if (end != null)
                    {
                        Lod.Play(end, false, false, .15f);
                        _playing = end;
                        _attackUntil = Time.time + Mathf.Clamp(_template != null ? _template.ClipLength(end) : .5f, .3f, 1f);
                    }
                }
                TickOrig();
                if (_buffHoldAt > 0 && Time.time >= _buffHoldAt)
                {
                    // 读条动作到顶点：读条没完就停住
                    _buffHoldAt = -1f;
                    // The freeze applies only while the cast is running; after that Update leaves
                    // the speed alone.
                    if (Time.time < _castUntil) Lod.SetSpeed(0f);
                }
                // With the original-animation switch on, combat idle follows the server flag;
                // otherwise it lasts 5 s after the last attack or hit.
                string idle = _cAtkWait != null && Obj is PlayerObject && (SkillAnims.UseOriginal ? Obj.InCombat : Time.time < _combatUntil) ? _cAtkWait : _cWait;
                bool chair = Obj.Sitting && _cChairWait != null && OnChair != null && OnChair(Obj.ObjectId);
                if (chair != _onChair)
                {
                    _onChair = chair;
                    string c = chair ? _cChairSit : _cChairStand;
                    // While moving, the sit or stand clip is skipped, yet _onChair still updates,
                    // so it is not retried later.
                    if (c != null && !moving)
                    {
                        _playing = c;
                        Lod.Play(c, false, false, .15f);
                        _chairUntil = Time.time + Mathf.Max(.2f, _template != null ? _template.ClipLength(c) : .8f);
                    }
                }
                string want;
                // A null choice leaves the action, chair or death clip playing.
                if (Time.time < _attackUntil) want = null;
                else if (Time.time < _chairUntil && !moving) want = null;
                else if (_swimming && _cSwim != null) want = moving ? _cSwim : _cSwimWait;
                else if (moving) want = Obj.Running ? _cRun : _cWalk;
                else if (Obj.Sitting || (pc != null && pc.StoreOpen)) want = chair ? _cChairWait : _cSit ?? _cWait;
                else want = idle;
                if (want != null && want != _playing)
                {
                    float fade = .15f;
                    // Leaving a frozen channel pose fades over 0.9 s when standing still instead
                    // of the usual 0.15 s.
                    if (_buffSlowDown)
                    {
                        // 停住的读条动作慢慢放回站姿
                        _buffSlowDown = false;
                        _buffHoldAt = -1f;
                        if (!moving) fade = .9f;
                    }
                    _playing = want;
                    // Chosen clips loop unless the object is dead.
                    Lod.Play(want, !Obj.IsDead, false, fade);
                }
                return;
            }
            if (_rig == null) return;
            // Fallback rig clips use fixed names; Play skips repeats unless a restart is forced.
            if (Obj.IsDead) { Play("Death_MFighter", false); return; }
            if (Time.time < _attackUntil) return;
            if (moving) { Play(Obj.Running ? "Run_1HS_MFighter" : "Walk_1HS_MFighter", true); return; }
            Play("Wait_1HS_MFighter", true);
        }

        /// <summary>死了：先播一次倒下，播完换成躺着；生下来就是尸体的直接躺着。</summary>
        void UpdateDead()
        {
            var npc = Obj as NpcObject;
            bool spawnedDead = npc != null && npc.SpawnedDead;
            if (!spawnedDead && _deathAt < 0 && _cDeath != null)
            {
                _deathAt = Time.time;
                _deathLen = _template != null ? _template.ClipLength(_cDeath) : 1.5f;
                _playing = _cDeath;
                Lod.Play(_cDeath, false, false, .15f);
                return;
            }
            // Waits for the whole fall before switching to the lying clip.
            if (!spawnedDead && Time.time < _deathAt + _deathLen) return;
            if (_cDeathWait != null)
            {
                if (_playing != _cDeathWait)
                {
                    _playing = _cDeathWait;
                    Lod.Play(_cDeathWait, true, false, .15f);
                }
            }
            else if (_cDeath != null && _playing != _cDeath + "#躺")
            {
                // 没有躺着的动作：倒下那段直接跳到最后一帧
                _playing = _cDeath + "#躺";
                Lod.Play(_cDeath, false, false, .15f);
                Lod.SkipToEnd();
            }
        }

        /// <summary>
        /// Only place the transform is written; everything else edits _pos and _yaw.
        /// </summary>
        void Apply()
        {
            transform.localPosition = _pos;
            transform.localRotation = Quaternion.Euler(0, _yaw, 0);
        }

        /// <summary>
        /// Fallback rig playback; repeats are skipped unless restart is true.
        /// </summary>
        void Play(string clip, bool loop, bool restart = false)
        {
            if (!restart && _playing == clip) return;
            _playing = clip;
            _rig.Play(clip, loop, restart, .15f);
        }

        /// <summary>
        /// At least 30 units above the object, or twice the collision height plus 8 when that is
        /// larger.
        /// </summary>
        public Vector3 HeadPosition => transform.position + Vector3.up * Mathf.Max(30f, Obj.CollisionHeight * 2f + 8f);

        /// <summary>
        /// Indexed by the social action id from PlaySocial; ids 0 and 1 have no clip.
        /// </summary>
        static readonly string[] SocialBase =
        {
            null, null, "Social_nod", "Social_victory", "Social_Atk", "Social_no", "Social_yes", "Social_bow",
            "Social_unaware", "Social_waiting_a", "Social_laugh", "Social_clap", "Social_dance", "Social_sad",
            "Social_Charming", "Social_Shy", "Social_Couple_Bow", "Social_Couple_Hifive", "Social_Couple_Dance",
        };
        /// <summary>
        /// Clip names used only by the fallback rig in PlayAttack.
        /// </summary>
        static readonly string[] AttackClips = { "Atk01_1HS_MFighter", "Atk02_1HS_MFighter", "Atk03_1HS_MFighter" };
    }
}
