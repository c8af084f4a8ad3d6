/*
 * Keeps one game object's Unity transform and animation in step with its server state. Setup or
 * SetupLod builds the rig and picks clip names. OnStateChanged re-dresses gear and snaps on
 * teleports. Update glides the drawn position toward the server's destination every frame, grounds
 * it, and chooses a looping clip unless a timed action owns the body. Attack, cast, hurt, social
 * and jump calls start those timed actions by playing a clip and pushing _attackUntil forward.
 * Jumps lift and spin the transform in Apply and pose the skeleton in LateUpdate, after the
 * animator has written it.
 */
using System;
using System.Collections.Generic;
using L2.Actor.Effects;
using L2.Actor.Model;
using L2.State.Objects;
using L2.World.Coords;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>
    /// One server object drawn in Unity. The server's coordinates are
    /// authoritative; this glides toward them, keeps the body on the ground and
    /// plays the matching animation clips.
    /// </summary>
    public sealed class ActorView : MonoBehaviour
    {
        /// <summary>
        /// Set by Setup or SetupLod; Update and LateUpdate do nothing while it is null.
        /// </summary>
        public WorldObject Obj { get; private set; }

        /// <summary>This viewer's own player. Its gear arrives in UserInfo slot
        /// order, and it plays its own jumps rather than the social-action echo.</summary>
        public bool IsMe;

        /// <summary>
        /// Last right- and left-hand item ids attached. Starting at -1 makes the first ApplyWeapons
        /// attach, unless the ids really are -1.
        /// </summary>
        private int _wR = -1, _wL = -1;
        private string _stance = "1HS";   // weapon stance suffix of the clip names
        /// <summary>
        /// Comma-joined ids of the equipped body slots from the last dressing; null forces the next
        /// ApplyWeapons to re-dress.
        /// </summary>
        private string _armorSig;
        /// <summary>
        /// MoveSeq of the last position packet Update checked; -1 sends the first frame through the
        /// snap test.
        /// </summary>
        private int _seenSeq = -1;
        private CharacterRig _rig;
        /// <summary>
        /// Used only to look up clip names and lengths; the LOD wrapper does the actual playing.
        /// </summary>
        private CharacterRig _template;
        private Vector3 _pos;
        private float _yaw;
        /// <summary>
        /// Time until which a chair sit or stand transition owns the clip.
        /// </summary>
        private float _chairUntil = -1f;
        /// <summary>
        /// Time the death clip started, or -1 while alive or before the clip begins.
        /// </summary>
        private float _deathAt = -1f;
        private float _buffHoldAt = -1f;   // hold the windup's last pose until cast completes
        private bool _buffSlowDown;
        /// <summary>
        /// Staged clips of a table-driven cast, each with its start time and playback speed.
        /// TickOrig plays them in order.
        /// </summary>
        private readonly List<(string clip, float at, float speed)> _oSeq = new List<(string, float, float)>();
        /// <summary>
        /// While Time.time is below this, Update leaves the current clip alone. Each timed action
        /// raises it; CancelActionAnim and landing reset it.
        /// </summary>
        private float _attackUntil;
        /// <summary>
        /// Smoothed mesh floor height. NaN means there is no previous value, so the next geo hit is
        /// taken outright.
        /// </summary>
        private float _gy = float.NaN;
        private float _lastAtkAt = -99f; // attack cadence, for backswing speed
        /// <summary>
        /// Last swing interval between 0.2 and 2.5 s; stays -1 until two swings close enough
        /// together have been seen.
        /// </summary>
        private float _atkGap = -1f;
        /// <summary>
        /// Applied only to the plain rig built in Setup, turning the model a quarter turn about Y.
        /// </summary>
        private const float ModelYawOffset = -90f;

        /// <summary>Where the body actually is right now. Read by combat beams so a
        /// fast-moving target's arrow heads for where it is drawn, not where the
        /// server says it is.</summary>
        public Vector3 ViewPos
        {
            get { return _pos; }
        }
        /// <summary>
        /// Name of the clip last asked for, compared before each play so a looping clip is not
        /// restarted every frame. Setting it to null makes the next Update replay. UpdateDead
        /// stores a marked form of the death clip name here.
        /// </summary>
        private string _playing;
        /// <summary>
        /// Horizontal distance of the last snap Update took, in Unity units.
        /// </summary>
        public float LastSnap;

        /// <summary>Unity height of whatever terrain/mesh lies at world (X,Z).</summary>
        public Func<int, int, float?> Ground;

        /// <summary>Walkable floor at world (X,Y,Z) — mesh height where there is
        /// mesh (bridges, roofs), terrain where there isn't. When this is set,
        /// SnapGround uses it; Ground alone can't tell a bridge deck from the
        /// water under it.</summary>
        public Func<int, int, int, float?> Geo;

        /// <summary>
        /// Clip names resolved from the template rig; any of them may be null when the rig lacks a
        /// match.
        /// </summary>
        private string _cRun, _cWalk, _cWait, _cDeath, _cDeathWait, _cSit;
        private string _cChairSit, _cChairWait, _cChairStand;
        private int _atkIdx;
        private bool _onChair;
        /// <summary>Set after SetupLod, on the wrapper.</summary>
        public LodActor Lod { get; private set; }
        /// <summary>
        /// Given an object id, says whether that object sits on a chair. While null, nobody is
        /// treated as chair-seated.
        /// </summary>
        public static Func<int, bool> OnChair;
        /// <summary>试穿中自己身上要显示的物品（UserInfo 的格子顺序，0 = 照旧）；null = 没在试穿。</summary>
        public static Func<int[]> TryOn;
        /// <summary>Set in SetupLod from the rig in use.</summary>
        private string _cCastMid, _cCastLong, _cSwim, _cSwimWait;
        private string _cCastShort, _cCastEnd, _cHurt;
        /// <summary>Attack stance a player holds between swings. When set, an
        /// idle player in combat plays this instead of the relaxed Wait.</summary>
        private string _cAtkWait;
        /// <summary>
        /// Absolute Time.time deadlines for the cast window, the attack-ready stance, and the cast
        /// end.
        /// </summary>
        private float _castUntil, _combatUntil, _castEndUntil;
        /// <summary>
        /// MoveSeq at the start of the current action; a later move packet with a different seq
        /// lets Update cancel it.
        /// </summary>
        private int _actSeq;
        private bool _castEndPending;
        private string[] _cAtk;
        /// <summary>
        /// End clip chosen for the current staged cast, played once _castUntil is reached.
        /// </summary>
        private string _curEnd;
        private bool _swimming;
        private float _swimLift;
        /// <summary>
        /// Only the armour is forced. The weapon ids stay cached, so ApplyWeapons re-attaches
        /// weapons only if they changed.
        /// </summary>
        public void ForceRedress()
        {
            // Drop the cached armour signature and look so the next pass
            // re-dresses the model from the current player object.
            _armorSig = null;
            ArmorModels.ResetLook(Lod?.Fine);
            ArmorModels.ResetLook(Lod?.Orig);
            ApplyWeapons();
        }

        public void ApplyWeapons()
        {
            // Does nothing until SetupLod has given a wrapper, so a body built only by Setup gets
            // no gear.
            if (Obj == null || Lod == null) return;
            int rh = 0, lh = 0;
            // Players read hand items from the display paperdoll, whose slot positions differ
            // between the own player's layout and other players'. NPCs carry their hand ids
            // directly.
            var p = Obj as global::L2.State.Objects.PlayerObject;
            var worn = IsMe ? TryOn?.Invoke() : null;
            int Shown(int i) => worn != null && i < worn.Length && worn[i] != 0 ? worn[i] : i < p.PaperdollDisplay.Length ? p.PaperdollDisplay[i] : 0;
            if (p != null)
            {
                rh = Shown(IsMe ? 7 : 2);
                lh = Shown(IsMe ? 8 : 3);
            }
            else if (Obj is global::L2.State.Objects.NpcObject npc)
            {
                rh = npc.RHand; lh = npc.LHand;
            }

            // Worn armour comes off the displayed paperdoll slots. The signature is
            // the whole equipped set, so re-dressing only happens when it changes.
            if (p != null)
            {
                var body = IsMe ? ArmorModels.UserInfoBody : ArmorModels.CharInfoBody;
                var ids = new int[body.Length];
                // Slot indices past the end of the paperdoll count as empty (0), so the signature
                // always has one entry per body slot.
                for (int k = 0; k < body.Length; k++)
                    ids[k] = Shown(body[k]);
                // Example: ids 1, 0 and 5 give "1,0,5"; a change in any slot changes the string
                // and triggers a re-dress of both rigs.
                string sig = string.Join(",", ids);
                if (sig != _armorSig)
                {
                    _armorSig = sig;
                    // The model key comes from race, sex and base class, so the same ids can dress
                    // differently on another body.
                    string key = RaceModels.Key(p.Race, p.Sex, p.BaseClass);
                    ArmorModels.Apply(Lod.Fine, key, ids);
                    ArmorModels.Apply(Lod.Orig, key, ids);
                }

                // Hairstyle, hair colour and face are per-model toggles, so they're
                // safe to re-assert every pass.
                string lk = RaceModels.Key(p.Race, p.Sex, p.BaseClass);
                ArmorModels.SetLook(Lod.Fine, lk, p.HairStyle, p.HairColor, p.Face);
                ArmorModels.SetLook(Lod.Orig, lk, p.HairStyle, p.HairColor, p.Face);
            }

            // Weapons and stance are redone only when either hand id changed since the last pass.
            if (rh == _wR && lh == _wL) return;
            _wR = rh; _wL = lh;
            // Attach to both rigs — switching between them must not drop the weapons.
            WeaponModels.Attach(Lod.Fine, rh, lh);
            WeaponModels.Attach(Lod.Orig, rh, lh);
            // The weapon decides stance; the clips drawn must match it.
            if (Obj is global::L2.State.Objects.PlayerObject)
            {
                // The stance only affects players. NPCs keep the clips picked in SetupLod.
                string nstance = WeaponModels.Stance(rh, lh);
                if (nstance != _stance)
                {
                    _stance = nstance;
                    StanceClips();
                    // Cleared so the next Update replays idle or run from the new stance set,
                    // instead of keeping the old stance's clip.
                    _playing = null;
                }
            }
        }

        /// <summary>
        /// Looks up a stance clip, falling back to the one-handed variant and then the bare name.
        /// With stance Shield, "Run" tries Run_Shield, then Run_1HS, then Run.
        /// </summary>
        private string SC(string b) { return _template != null ? _template.FindClip(new[] { b + "_" + _stance, b + "_1HS", b }) : null; }
        private void StanceClips()
        {
            if (_template == null) return;
            _cRun = SC("Run"); _cWalk = SC("Walk"); _cWait = SC("Wait");
            // A shield stance walks and runs with the one-handed clips rather than any
            // Shield-suffixed ones.
            if (_stance == "Shield") { _cRun = _template.FindClip("Run_1HS", "Run"); _cWalk = _template.FindClip("Walk_1HS", "Walk"); }
            _cAtkWait = _stance == "Shield" ? _template.FindClip("AtkWait_1HS", "AtkWait") : SC("AtkWait");
            // Shield attacks also use the one-handed set; other stances try their own suffix
            // first.
            string a = _stance == "Shield" ? "1HS" : _stance;
            _cAtk = new[] { _template.FindClip("Atk01_" + a, "Atk01_1HS", "Atk01"), _template.FindClip("Atk02_" + a, "Atk02_1HS", "Atk02", "Atk01"), _template.FindClip("Atk03_" + a, "Atk03_1HS", "Atk03", "Atk01_" + a, "Atk01") };
            // A rig with no first attack clip swings in its idle pose, so the attack index never
            // lands on null.
            if (_cAtk[0] == null) _cAtk = new[] { _cWait, _cWait, _cWait };
        }

        /// <summary>
        /// Builds the plain rig from GLB bytes, or a coloured capsule when there are none, then
        /// places it at the server position and heading.
        /// </summary>
        public void Setup(WorldObject o, byte[] glb)
        {
            Obj = o;
            if (glb != null)
            {
                _rig = CharacterRig.Build(glb, "模型");
                _rig.transform.SetParent(transform, false);
                _rig.transform.localRotation = Quaternion.Euler(0f, ModelYawOffset, 0f);
                // Collider per mesh: click a model, not the whole package.
                foreach (var part in _rig.Parts.Values)
                    part.gameObject.AddComponent<MeshCollider>().sharedMesh = part.sharedMesh;
            }
            else
            {
                // Fallback pillar sized by the collider. Attackable monster pillars
                // go red so they read differently from players at a glance.
                var pillar = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                pillar.name = "柱子";
                pillar.transform.SetParent(transform, false);
                // Example: collision height 20 and radius 8 give a capsule 40 tall and 16 wide.
                // Unity's capsule is two units tall, hence the half-height Y scale and the centre
                // at half height. Minimums are 10 and 4.
                float ph = Mathf.Max(10f, o.CollisionHeight * 2f);
                float pr = Mathf.Max(4f, o.CollisionRadius);
                pillar.transform.localScale = new Vector3(pr * 2f, ph / 2f, pr * 2f);
                pillar.transform.localPosition = new Vector3(0f, ph / 2f, 0f);
                var npcObj = o as global::L2.State.Objects.NpcObject;
                pillar.GetComponent<Renderer>().material.color = npcObj != null && npcObj.Attackable
                    ? new Color(0.75f, 0.25f, 0.2f) : new Color(0.25f, 0.45f, 0.8f);
            }
            // Unlike SetupLod, no ground snap is done here; _pos keeps the server height.
            _pos = WorldCoords.ToUnity(o.X, o.Y, o.Z);
            _yaw = WorldCoords.HeadingToYaw(o.Heading);
            Apply();
            // A rig built *after* equipment messages were applied must
            // render the items already on file.
            OnStateChanged();
        }

        /// <summary>Called whenever this object's state broadcast arrives.</summary>
        public void OnStateChanged()
        {
            // Runs first on every broadcast. It is cheap when nothing changed, thanks to the
            // signature and hand-id checks.
            ApplyWeapons();
            Vector3 truth = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);
            // TeleportToLocation moves the body with no MoveTo — it has to snap or the
            // actor walks back from where it was.
            if (Obj.LastMoveKind == "TeleportToLocation") { _pos = truth; _gy = float.NaN; _swimLift = 0f; return; }
            if (!Obj.Moving)
            {
                // Idle: take the server's position outright once the drawn body is
                // more than 64 units off it. Moving actors keep the walk glide.
                if (new Vector2(truth.x - _pos.x, truth.z - _pos.z).sqrMagnitude > 4096f)
                { _pos.x = truth.x; _pos.z = truth.z; }
            }
        }


        /// Play one melee swing. Animation-only — never moves the body. Uses the
        /// LOD rig's stance attack clips; the plain rig falls back to the fixed
        /// fighter attack clips.
        public void PlayAttack(Vector3 targetPos)
        {
            // Remembering MoveSeq lets Update cancel the swing when a newer move packet puts the
            // body in motion.
            _actSeq = Obj != null ? Obj.MoveSeq : 0;
            // A swing ends any staged skill sequence.
            _oSeq.Clear(); _oIdx = 0;
            // Keeps the attack-ready stance for 5 s after the swing when the skill tables are off.
            _combatUntil = Time.time + 5f;
            var dir = targetPos - _pos;
            // Turns only when the target is more than 1 unit away horizontally. Atan2(x, z) gives
            // a yaw with +Z as 0°.
            if (dir.x * dir.x + dir.z * dir.z > 1f)
                _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

            // Swing speed follows the attack cadence, so a faster attacker plays
            // the same clip faster and the strike lands before the next swing.
            float gap = Time.time - _lastAtkAt;
            _lastAtkAt = Time.time;
            // Intervals outside 0.2 to 2.5 s are ignored, so the first swing after a long pause
            // keeps the previous cadence.
            if (gap > 0.2f && gap < 2.5f) _atkGap = gap;

            if (Lod != null)
            {
                // _atkIdx cycles through the attack clips 0, 1, 2, 0, and so on; it is shared with
                // the plain-rig path.
                string clip = _cAtk != null ? _cAtk[_atkIdx++ % _cAtk.Length] : null;
                if (clip == null) { _attackUntil = Time.time + 0.9f; return; }
                float len = _template != null ? _template.ClipLength(clip) : 0f;
                // The 0.95 makes the clip end just before the next swing. Example: a 1.2 s clip
                // with a 0.8 s gap plays at 1.2 / 0.76 ≈ 1.58×, clamped to 0.6 to 3×.
                float s = len > 0.05f && _atkGap > 0f ? Mathf.Clamp(len / (_atkGap * 0.95f), 0.6f, 3.0f) : 1f;
                Lod.Play(clip, false, true, 0.08f);
                Lod.SetSpeed(s);
                _playing = clip;
                // The swing owns the body for the clip length at that speed, e.g. 1.2 s at 1.58×
                // is about 0.76 s; without a length it lasts 0.9 s.
                _attackUntil = Time.time + (len > 0.05f ? len / s : 0.9f);
                return;
            }

            _attackUntil = Time.time + 0.9f;
            if (_rig == null) return;
            Play(AttackClips[_atkIdx++ % AttackClips.Length], false, restart: true);
        }
        /// <summary>Social action ids that are jumps rather than animations.</summary>
        public const int SocialJump = 9001, SocialFlip = 9002;
        /// <summary>
        /// Indexed by social action id. Ids 0 and 1 and ids past the end play nothing; each entry
        /// is a prefix matched against the rig's clip names.
        /// </summary>
        private static readonly string[] SocialBase =
            { null, null, "Social_nod", "Social_victory", "Social_Atk", "Social_no",
              "Social_yes", "Social_bow", "Social_unaware", "Social_waiting_a", "Social_laugh",
              "Social_clap", "Social_dance", "Social_sad", "Social_Charming",
              "Social_Shy", "Social_Couple_Bow", "Social_Couple_Hifive", "Social_Couple_Dance" };

        /// <summary>Play a social action. Jump and flip are not animations but
        /// jumps, played by other players' views only.</summary>
        public void PlaySocial(int social)
        {
            if (social == SocialJump || social == SocialFlip)
            {
                // A flip asks for kind 2, which Jump accepts only while CanFlip holds.
                if (!IsMe) Jump(social == SocialFlip ? 2 : 1);
                return;
            }
            if (Lod == null || _template == null || Obj == null || Obj.IsDead) return;

            string name = null;
            string idx = social >= 0 && social < SocialBase.Length ? SocialBase[social] : null;
            if (idx == null) return;
            // Takes the first clip, in the rig's order, whose name starts with the prefix plus an
            // underscore. Social_nod matches Social_nod_ followed by anything, but not a bare
            // Social_nod.
            foreach (string c in _template.ClipNames)
                if (c.StartsWith(idx + "_", StringComparison.OrdinalIgnoreCase)) { name = c; break; }
            if (name == null) return;

            Lod.Play(name, false, false, 0.15f);
            _playing = name;
            // The social clip owns the body for its length, clamped between 0.5 and 8 s.
            _attackUntil = Time.time + Mathf.Clamp(_template.ClipLength(name), 0.5f, 8f);
        }

        /// <summary>Play the hurt clip on an NPC that is not busy with another action.</summary>
        public void PlayHurt()
        {
            // The combat stance timer is refreshed even when the hurt clip is then skipped.
            _combatUntil = Time.time + 5f;
            // A running attack, cast, social or jump action is never interrupted by a hurt
            // reaction.
            if (Lod == null || Obj == null || Obj.IsDead || Time.time < _attackUntil || _cHurt == null) return;
            if (!(Obj is global::L2.State.Objects.NpcObject)) return;
            Lod.Play(_cHurt, false, false, 0.15f);
            _playing = _cHurt;
            // The reaction holds the body between 0.3 and 0.8 s, or 0.5 s when there is no
            // template.
            _attackUntil = Time.time + Mathf.Clamp(_template != null ? _template.ClipLength(_cHurt) : 0.5f, 0.3f, 0.8f);
        }

        /// <summary>
        /// Tries an exact case-insensitive match on each key in order first, and only then the
        /// rig's own FindClip over the same keys.
        /// </summary>
        private static string Clip(CharacterRig t, params string[] keys)
        {
            foreach (var k in keys)
                foreach (var c in t.ClipNames)
                    if (string.Equals(c, k, StringComparison.OrdinalIgnoreCase)) return c;
            return t.FindClip(keys);
        }
        /// <summary>
        /// For each key in order, returns the first clip starting with it that is not an _A_
        /// alternate, else the first alternate; the next key is tried only when nothing matched.
        /// With clips CastMid_A_x and CastMid_x, key CastMid gives CastMid_x.
        /// </summary>
        private static string Prefix(CharacterRig t, params string[] keys)
        {
            foreach (var k in keys)
            {
                string firstA = null;
                foreach (var c in t.ClipNames)
                {
                    if (!c.StartsWith(k, StringComparison.OrdinalIgnoreCase)) continue;
                    // The _A_ set is the alternate animation; prefer the plain one.
                    if (IsA(c, k)) { if (firstA == null) firstA = c; continue; }
                    return c;
                }
                if (firstA != null) return firstA;
            }
            return null;
        }
        /// <summary>
        /// The length check ensures the text after the key has at least three characters before
        /// comparing it with "_A_".
        /// </summary>
        private static bool IsA(string clip, string key)
        {
            return clip.Length > key.Length + 2 && clip.Substring(key.Length).StartsWith("_A_", StringComparison.OrdinalIgnoreCase);
        }
        private string ARandom(string clip)
        {
            return UnityEngine.Random.value < 0.5f ? AVariant(clip) : clip;
        }
        /// <summary>
        /// Inserts _A before the first underscore, so CastEnd_1HS becomes CastEnd_A_1HS. The input
        /// comes back unchanged when it has no underscore past the first character or the rig lacks
        /// that clip.
        /// </summary>
        private string AVariant(string clip)
        {
            if (clip == null || _template == null) return clip;
            int us = clip.IndexOf('_');
            if (us <= 0) return clip;
            string a = clip.Substring(0, us) + "_A" + clip.Substring(us);
            foreach (var c in _template.ClipNames)
                if (string.Equals(c, a, StringComparison.OrdinalIgnoreCase)) return c;
            return clip;
        }
        private bool _noEnd;

        /// Buff and no-target casts have no separate end clip; others end on the
        /// chosen end clip, or the rig's default one.
        private string EndClip { get { return _noEnd ? null : (_curEnd ?? _cCastEnd); } }

        /// How long the caster spends in the end clip after the cast completes.
        public float ReleaseFull
        {
            get
            {
                if (!_oActive) return EndClip == null || _template == null ? 0f : Mathf.Min(1.2f, _template.ClipLength(EndClip));
                return _oFull;
            }
        }
        /// <summary>
        /// On the table path this is hit time minus cast completion, negative when the hit lands
        /// before the cast ends. Otherwise it is 40% of the end clip, at most 0.5 s; a 1 s end clip
        /// gives 0.4 s.
        /// </summary>
        public float ReleaseLead
        {
            get
            {
                if (!_oActive) return EndClip == null || _template == null ? 0f : Mathf.Min(0.5f, _template.ClipLength(EndClip) * 0.4f);
                return _oLead;
            }
        }
        /// <summary>
        /// Table path: offset from cast completion to the end of the loop clip, or to the hit when
        /// there is no loop point. Otherwise the same as ReleaseLead.
        /// </summary>
        public float CastFxStopLead
        {
            get { return _oActive ? _oCastStop : ReleaseLead; }
        }

        /// <summary>
        /// The animation index of the right-hand item id picks the weapon row of the skill tables.
        /// </summary>
        private int WeaponAnimIndex()
        {
            return WeaponModels.AnimIndex(_wR);
        }

        /// <summary>
        /// Faces the target, then tries the table-driven sequence. Only when that declines does it
        /// pick a staged clip by hit time.
        /// </summary>
        public void PlayCast(int hitTimeMs, Vector3 targetPos, int skillId = 0)
        {
            _actSeq = Obj != null ? Obj.MoveSeq : 0;
            var dir = targetPos - _pos;
            if (dir.x * dir.x + dir.z * dir.z > 1f)
                _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;

            // The client's own skill animation tables first; rigs without a
            // table (monsters) keep the staged-clip path below.
            if (PlayCastOriginal(hitTimeMs, skillId)) return;

            // Hit time from the server, floored at 0.6 s.
            float window = Mathf.Max(0.6f, hitTimeMs / 1000f);
            _castUntil = Time.time + window;
            _attackUntil = Mathf.Max(_attackUntil, _castUntil);
            if (Lod == null) return;

            var kind = SkillAnims.Kind(skillId);
            bool combat = false;
            _noEnd = kind == SkillAnims.K.Buff || kind == SkillAnims.K.NoTarget;
            // Under 1 s uses the short clip (or the mid one if there is none), 1 to 2 s the mid
            // clip, and 2 s or more the long clip. For example, 1500 ms picks _cCastMid.
            string staged = hitTimeMs < 2000
                ? (hitTimeMs < 1000 ? (_cCastShort ?? _cCastMid) : _cCastMid)
                : _cCastLong;
            string cast = staged;
            if (combat) cast = ARandom(cast);
            if (cast != null)
            {
                Lod.Play(cast, false, _noEnd, 0.15f);
                _playing = cast;
            }

            // Buff and no-target casts have no end clip: the cast clip is held
            // at its peak until the cast completes.
            _buffHoldAt = -1;
            _buffSlowDown = false;
            if (_noEnd && cast != null && _template != null)
            {
                float peak = CastPeaks.Of(cast);
                // Without a recorded peak, the middle of the clip is used, so a 2 s cast clip
                // freezes at 1 s.
                if (peak < 0) peak = _template.ClipLength(cast) * 0.5f;
                _buffHoldAt = Time.time + peak;
                // The animation owns the body until the peak — attacks must not
                // cut it off mid-charge.
                _attackUntil = Mathf.Max(_castUntil, Time.time + Mathf.Min(peak, _template.ClipLength(cast)));
                _buffSlowDown = true;
            }
            string pickEnd = null;
            if (combat && _template != null)
                pickEnd = Prefix(_template, "MagicNotarget", "CastEnd");
            _curEnd = combat ? ARandom(pickEnd ?? _cCastEnd) : _cCastEnd;
            if (_noEnd) _curEnd = null;
            // Update plays _curEnd once Time.time reaches _castUntil; buff and no-target casts
            // never set this.
            _castEndPending = _curEnd != null;
        }

        private float _deathLen;

        /// <summary>
        /// Binds the LOD wrapper and resolves every clip name from the template once. The body
        /// starts at the server position, snapped to the floor.
        /// </summary>
        public void SetupLod(WorldObject o, LodActor lod, CharacterRig template)
        {
            Obj = o;
            Lod = lod;
            // The model's own rotation lives on the wrapper, not on the LOD child.
            lod.transform.localPosition = Vector3.zero;
            lod.transform.localRotation = Quaternion.identity;
            _template = template; // clip navigation for per-skill casts
            if (template != null)
            {
                _cRun = template.FindClip("Run_1HS", "Run");
                _cWalk = template.FindClip("Walk_1HS", "Walk");
                _cWait = template.FindClip("Wait_1HS", "Wait");
                // If the best match for Death is a wait loop, the first clip starting with death
                // and lacking wait is used instead, so the fall plays before the lying loop.
                _cDeath = Clip(template, "Death");
                if (_cDeath != null && _cDeath.IndexOf("wait", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    foreach (string c in template.ClipNames)
                        if (c.StartsWith("death", System.StringComparison.OrdinalIgnoreCase) && c.IndexOf("wait", System.StringComparison.OrdinalIgnoreCase) < 0)
                        { _cDeath = c; break; }
                // When the wait lookup finds the same clip as the fall, there is no separate lying
                // clip; UpdateDead then holds the fall's last frame.
                _cDeathWait = Clip(template, "DeathWait", "Death_Wait"); if (_cDeathWait == _cDeath) _cDeathWait = null;
                _cSit = template.FindClip("SitWait", "Sit");
                _cChairSit = template.FindClip("ChairSit");
                _cChairWait = template.FindClip("ChairWait");
                _cChairStand = template.FindClip("ChairStand");
                // Each cast length falls back through broader clip families down to attack clips,
                // so bodies without cast clips still move during a cast.
                _cCastMid = Prefix(template, "CastMid", "Cast", "magic", "SpAtk01", "Atk02", "Atk01");
                _cCastLong = Prefix(template, "CastLong", "CastMid", "Cast", "magic", "SpAtk01", "Atk02", "Atk01");
                _cCastShort = Prefix(template, "CastShort", "MagicShot", "CastMid", "Cast", "magic", "SpAtk01", "Atk01");
                _cCastEnd = Prefix(template, "MagicShot", "CastEnd");
                _cHurt = Prefix(template, "damageaction", "damage");
                // A damagefly clip is not used as the hurt reaction; if it is the only match, the
                // rig gets none.
                if (_cHurt != null && _cHurt.StartsWith("damagefly", StringComparison.OrdinalIgnoreCase)) _cHurt = null;
                _cAtkWait = template.FindClip("AtkWait_1HS", "AtkWait");
                _cSwim = Prefix(template, "Swim_", "SwimRun", "Swim");
                // A Swim match that is really SwimWait is dropped, so the moving clip is never the
                // waiting one; the wait clip falls back to the moving clip.
                if (_cSwim != null && _cSwim.StartsWith("SwimWait", StringComparison.OrdinalIgnoreCase)) _cSwim = null;
                _cSwimWait = Prefix(template, "SwimWait") ?? _cSwim;
                _cAtk = new[]
                {
                    template.FindClip("Atk01_1HS", "Atk01"),
                    template.FindClip("Atk02_1HS", "Atk02", "Atk01"),
                    template.FindClip("Atk03_1HS", "Atk03", "Atk01"),
                };
                if (_cAtk[0] == null) _cAtk = new[] { _cWait, _cWait, _cWait };
                // A stance set by ApplyWeapons before the template existed is applied now,
                // replacing the one-handed defaults.
                if (o is global::L2.State.Objects.PlayerObject && _stance != "1HS") StanceClips();
            }
            _pos = WorldCoords.ToUnity(o.X, o.Y, o.Z); _swimLift = 0f;
            _yaw = WorldCoords.HeadingToYaw(o.Heading);
            SnapGround();
            Apply();
        }
        /// <summary>
        /// Sets _pos.y from the walkable mesh when Geo reports one. Otherwise it uses terrain from
        /// Ground, falling back to the server or drawn height.
        /// </summary>
        private void SnapGround()
        {
            if (Obj == null) return;
            float h0 = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z).y;
            // While moving the server's Z is only the last arrival point, so the
            // probe follows the drawn body; at rest the server height is used.
            float y0 = Obj.Moving ? _pos.y : h0;

            // Mesh first: the deck over a bridge and the water under it are two
            // floors in one column — terrain alone has to pick one.
            if (Geo != null)
            {
                var up = _pos;
                up.y = y0;
                // The probe keeps the drawn X and Z at the height chosen above, converted to world
                // coordinates.
                L2.World.Coords.WorldCoords.FromUnity(up, out int mx, out int my, out int mz);
                float? solid = Geo(mx, my, mz);
                if (solid.HasValue)
                {
                    // A change of more than 400 units, or no earlier value, is taken outright.
                    // Smaller changes ease at 300 units per second, so stepping onto a 30-unit
                    // ledge takes 0.1 s.
                    _gy = float.IsNaN(_gy) || Mathf.Abs(solid.Value - _gy) > 400f
                        ? solid.Value
                        : Mathf.MoveTowards(_gy, solid.Value, 300f * Time.deltaTime);
                    _pos.y = _gy;
                    return;
                }
            }

            float? g = null;
            // Terrain is looked up by world X and Y only; the height from the conversion is
            // unused.
            if (Ground != null) { L2.World.Coords.WorldCoords.FromUnity(_pos, out int x, out int y, out int z); g = Ground(x, y); }
            if (!g.HasValue) { _pos.y = y0; return; }
            // Standing clearly below the ground is a fall — keep the server height.
            // Slightly above it snaps down to the ground; well above it stays.
            if (y0 < g.Value - 150f) { _pos.y = y0; return; }
            _pos.y = y0 > g.Value + 8f ? y0 : g.Value;
        }

        /// <summary>
        /// Each frame: snap or glide toward the server, ground the body, handle swimming, then pick
        /// a clip. LOD bodies and plain rigs take separate clip paths.
        /// </summary>
        private void Update()
        {
            if (Obj == null) return;
            _pos.y -= _swimLift; _swimLift = 0f;
            // A fresh position packet: snap when the server's position is more
            // than 60 units from the drawn body, glide otherwise.
            if (Obj.MoveSeq != _seenSeq)
            {
                _seenSeq = Obj.MoveSeq;
                var snap = WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);
                var dj = new Vector3(snap.x - _pos.x, 0f, snap.z - _pos.z);
                float jump = dj.magnitude;
                // More than 60 units apart horizontally snaps the whole _pos, height included.
                // Smaller gaps are closed by the glide below.
                if (jump > 60f) { _pos = snap; LastSnap = jump; }
            }

            // A moving body heads for its destination, an idle one for its reported position.
            Vector3 dest = Obj.Moving
                ? WorldCoords.ToUnity(Obj.DestX, Obj.DestY, Obj.DestZ)
                : WorldCoords.ToUnity(Obj.X, Obj.Y, Obj.Z);

            var delta = new Vector3(dest.x - _pos.x, 0f, dest.z - _pos.z);
            float dist = delta.magnitude;
            // Stop at the distance from the destination the server asks for.
            float goal = Obj.Moving ? Mathf.Max(0, Obj.StopDistance) : 0;

            bool arrived = false;
            // Within 1 unit of the goal, or dead, the body does not move this frame.
            if (dist > goal + 1f && !Obj.IsDead)
            {
                // Speed is floored at 20 units/s; speed 120 at 60 frames per second moves 2 units
                // a frame.
                float step = Mathf.Max(20, Obj.Speed) * Time.deltaTime;
                // An idle body within 20 units of its goal lands on the spot. Setting dist to goal
                // then makes the step below 0.
                if (!Obj.Moving && dist - goal <= 20f)
                { _pos.x = dest.x; _pos.z = dest.z; dist = goal; } // landed — don't glide past the snapshot
                    // Never steps past the goal distance; the step may be 0.
                    float move = Mathf.Min(step, Mathf.Max(0f, dist - goal));
                    if (dist > 0.001f)
                        _pos += (delta / Mathf.Max(0.001f, delta.magnitude)) * move;
                    float hStep = Mathf.Max(1f, dist);
                    // Height closes by the share of the remaining distance covered; moving 2 of 40
                    // units closes 5% of the height gap. SnapGround then sets the final height.
                    _pos.y = Mathf.Lerp(_pos.y, dest.y, Mathf.Clamp01(move / hStep));
                if (move > 0f)
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 720f * Time.deltaTime);
                // True while the server says moving, or when an idle body still took a step; it
                // decides walk versus idle below.
                arrived = Obj.Moving || move > 0f;
            }
            else if (!Obj.Moving && Obj.TargetId == 0)
            {
                // Idle with no target: turn slowly toward the server's heading.
                _yaw = Mathf.MoveTowardsAngle(_yaw,
                    WorldCoords.HeadingToYaw(Obj.Heading), 360f * Time.deltaTime);
            }

            SnapGround();

            // Swimming: deep enough under the water surface, the body is held
            // just below it.
            WorldCoords.FromUnity(_pos, out int wx, out int wy, out int wz);
            float? topW = L2.World.Map.WaterSurface.SurfaceZ(wx, wy);
            // Swimming means the water surface is more than 40 units above the body's world Z. The
            // height then gains (surface − 32) − body Z, holding the body just below the surface.
            _swimming = topW.HasValue && topW.Value - wz > 40f && !Obj.IsDead;
            if (_swimming)
            { _swimLift = (topW.Value - 32f) - wz; _pos.y += _swimLift; }

            Apply();
            // A new move that is not a cast ends whatever action clip was playing.
            if (arrived && Obj.Moving && Obj.MoveSeq != _actSeq && Time.time < _attackUntil && Obj.LastMoveKind != "Cast")
                CancelActionAnim();
            if (Lod != null)
            {
                // Dead once, stay dead.
                if (Obj.IsDead) { UpdateDead(); return; }
                // Alive again: clearing _deathAt lets a later death replay the fall, and
                // SpawnedDead is dropped so it only affects a body that appeared already dead.
                _deathAt = -1f;
                var npc = Obj as global::L2.State.Objects.NpcObject;
                if (npc != null) npc.SpawnedDead = false;

                var play = Obj as global::L2.State.Objects.PlayerObject;

                // Cast time is over: play the end clip.
                if (_castEndPending && Time.time >= _castUntil)
                {
                    _castEndPending = false;
                    string end = _curEnd;
                    if (end != null)
                    {
                        Lod.Play(end, false, false, 0.15f);
                        _playing = end;
                        _attackUntil = Time.time + Mathf.Clamp(_template != null ? _template.ClipLength(end) : 0.5f, 0.3f, 1f);
                    }
                }
                // Advances staged clips before the idle choice. Because _attackUntil covers the
                // whole sequence, the choice below yields null meanwhile.
                TickOrig();

                if (_buffHoldAt > 0 && Time.time >= _buffHoldAt)
                {
                    // Freeze the cast clip at its peak while the cast lasts.
                    _buffHoldAt = -1;
                    // If the cast has already ended, the clip keeps running instead of freezing.
                    if (Time.time < _castUntil) Lod.SetSpeed(0f);
                }
                // A player in combat stands in the attack stance instead of the
                // relaxed idle.
                string stance = _cAtkWait != null && Obj is global::L2.State.Objects.PlayerObject
                    && (SkillAnims.UseOriginal ? Obj.InCombat : Time.time < _combatUntil) ? _cAtkWait : _cWait;
                // Chair sitting needs the object sitting, a chair-wait clip, and OnChair
                // confirming its id.
                bool sit = Obj.Sitting && _cChairWait != null && OnChair != null && OnChair(Obj.ObjectId);
                if (sit != _onChair)
                {
                    _onChair = sit;
                    string tr = sit ? _cChairSit : _cChairStand;
                    // The transition clip plays only when not walking; walking off a chair goes
                    // straight to the walk clip.
                    if (tr != null && !arrived)
                    {
                        _playing = tr;
                        Lod.Play(tr, false, false, 0.15f);
                        _chairUntil = Time.time + Mathf.Max(0.2f, _template != null ? _template.ClipLength(tr) : 0.8f);
                    }
                }
                // Priority: timed action, chair transition, swimming, walk or run, sitting or an
                // open store, then idle. Null leaves the current clip playing.
                string want = Time.time < _attackUntil ? null
                    : Time.time < _chairUntil && !arrived ? null
                    : _swimming && _cSwim != null ? (arrived ? _cSwim : _cSwimWait)
                    : arrived ? (Obj.Running ? _cRun : _cWalk)
                    : Obj.Sitting || (play != null && play.StoreOpen) ? (sit ? _cChairWait : (_cSit ?? _cWait))
                    : stance;
                if (want != null && want != _playing)
                {
                    // Leaving a held buff cast: fade out slowly when standing still.
                    float fade = 0.15f;
                    // The slow 0.9 s fade applies only on the first clip change after a held buff,
                    // and only when standing.
                    if (_buffSlowDown)
                    {
                        _buffSlowDown = false;
                        _buffHoldAt = -1;
                        if (!arrived) fade = 0.9f;
                    }
                    _playing = want;
                    // Ground clips loop; the body is never dead here, since that case returned
                    // above.
                    Lod.Play(want, !Obj.IsDead, false, fade);
                }
                return;
            }

            if (_rig == null) return;


            // The plain rig uses fixed fighter clip names and has no cast, social or jump clips.
            if (Obj.IsDead) { Play("Death_MFighter", false, restart: false); return; }
            if (Time.time < _attackUntil) return;

            if (arrived) Play(Obj.Running ? "Run_1HS_MFighter" : "Walk_1HS_MFighter", true);
            else Play("Wait_1HS_MFighter", true);
        }


        /// Run one death clip to its end, then hold the lying pose.
        private void UpdateDead()
        {
            // An NPC that appeared already dead skips the fall and goes straight to the lying
            // pose.
            var npc = Obj as global::L2.State.Objects.NpcObject;
            bool began = npc != null && npc.SpawnedDead;

            // The fall starts on the first dead frame only; _deathAt stays set until the body is
            // alive again.
            if (!began && _deathAt < 0f && _cDeath != null)
            {
                _deathAt = Time.time;
                _deathLen = _template != null ? _template.ClipLength(_cDeath) : 1.5f;
                _playing = _cDeath;
                Lod.Play(_cDeath, false, false, 0.15f);
                return;
            }
            // Waits for the fall to finish before switching to the lying pose.
            if (!began && Time.time < _deathAt + _deathLen) return;

            if (_cDeathWait != null)
            {
                if (_playing != _cDeathWait) { _playing = _cDeathWait; Lod.Play(_cDeathWait, true, false, 0.15f); }
                return;
            }
            // The marked name never equals a real clip name, so this branch runs once and later
            // frames leave the held frame alone.
            if (_cDeath != null && _playing != _cDeath + "#躺")
            {
                // No lying clip: hold the death clip's last frame.
                _playing = _cDeath + "#躺";
                Lod.Play(_cDeath, false, false, 0.15f);
                Lod.SkipToEnd();
            }
        }
        /// <summary>
        /// The base transform is rewritten from _pos and _yaw before ApplyJump adds its lift and
        /// spin, so the jump offset never builds up from frame to frame.
        /// </summary>
        private void Apply()
        {
            transform.localPosition = _pos;
            transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            ApplyJump();
        }

        /// <summary>
        /// Speed 1 is restored in case a buff hold froze the clip or a staged clip ran at another
        /// speed. Update then picks the walk clip.
        /// </summary>
        private void CancelActionAnim()
        {
            _oActive = false;
            _oSeq.Clear();
            _oIdx = 0;
            _castEndPending = false;
            _curEnd = null;
            _buffHoldAt = -1;
            _buffSlowDown = false;
            _attackUntil = 0f;
            _castUntil = 0f;
            if (Lod != null) Lod.SetSpeed(1f);
        }

        /// <summary>
        /// Jump state. _jStage counts the chained moves (1 to 3), _jBase is the lift the current
        /// arc starts from, and _jH is its height.
        /// </summary>
        private bool _jRun;
        private int _jStage;
        private float _jBase, _jH;
        /// <summary>
        /// -1 while on the ground. InAir, CanFlip, ApplyJump and LateUpdate all key off this.
        /// </summary>
        private float _jT0 = -1f;
        private float _jDur;

        /// <summary>Qinggong motions posed over the body during a jump, the one
        /// being left for a blend, and the landing motion.</summary>
        private QinggongMotion _mo, _moPrev, _post;
        private bool _prevBody;
        private float _moA, _moB, _moPrevU, _postDur;
        private float _postA;
        private bool _moBody, _whole;
        private const float FlipSpeed = 0.85f;
        private const float CrouchSpeed = 2f;
        private float _jPre, _moC;          // share of the jump spent crouching, and the crouch's start frame
        private float _wL1, _wL2;
        private const float WA = 0.3f, WB = 0.7f; // airborne window of a whole-body jump
        private float _riseT0 = -1f;
        private float _swT0 = -1f;
        private float _postT0 = -1f;
        private const string WholeRace = "MFighter";
        /// <summary>
        /// Pelvis height measured at take-off or landing; it scales every posed drop of the rig.
        /// </summary>
        private float _hipsH = 25f;
        /// <summary>
        /// Renderers this view hid, so only those are shown again.
        /// </summary>
        private readonly List<Renderer> _hiddenWeapon = new List<Renderer>();

        /// <summary>
        /// Time marks, as shares of the jump, splitting a whole-body jump into crouch, take-off,
        /// air, landing crouch and stand; WA and WB are the air window.
        /// </summary>
        private static readonly float[] WT = { 0f, 0.15f, 0.3f, 0.7f, 0.85f, 1f };
        private static readonly string[] WeaponBones = { "Weapon_R_Bone", "Weapon_L_Bone" };
        const float CrouchDepth = 0.55f;
        private CharacterRig _dropRig;
        private Vector3 _dropBase;
        private bool _postWhole;
        private const float SpineFix = 0.6f;
        private const float HeadFix = 0.9f;
        private const float RiseSec = 2.4f;
        private const float RiseSpinSec = 0.95f;
        private bool Rising { get { return _mo != null && _mo.Name == "Rise"; } }

        /// <summary>
        /// Returns the fine rig when active, else the other one when active, else null; poses go to
        /// whichever LOD is shown.
        /// </summary>
        private CharacterRig ActiveRig()
        {
            if (Lod == null) return null;
            if (Lod.Fine != null && Lod.Fine.gameObject.activeSelf) return Lod.Fine;
            return Lod.Orig != null && Lod.Orig.gameObject.activeSelf ? Lod.Orig : null;
        }

        /// <summary>
        /// Maps the current share of the jump to the motion's own normalised time.
        /// </summary>
        private float MoU()
        {
            if (_mo == null) return 0f;
            float t = Mathf.Clamp01((Time.time - _jT0) / _jDur);
            if (_whole)
            {
                // Whole-body jump: crouch, take off, air, landing crouch, stand,
                // each over its own share of the jump.
                var us = new[] { _moC, Mathf.Lerp(_moC, _wL1, _mo.Name == "Jump" ? CrouchDepth : 1f), _moA, _moB, _wL2, 1f };
                for (int i = 1; i < WT.Length; i++)
                    if (t <= WT[i]) return Mathf.Lerp(us[i - 1], us[i], (t - WT[i - 1]) / (WT[i] - WT[i - 1]));
                return 1f;
            }
            // Other jumps spend the first _jPre of the jump on crouch frames and the rest on air
            // frames.
            if (_jPre > 0 && t < _jPre) return Mathf.Lerp(_moC, _moA, t / _jPre);
            float span = _jPre > 0 ? (t - _jPre) / (1f - _jPre) : t;
            return Mathf.Lerp(_moA, _moB, span);
        }

        /// <summary>Whole-body pose weight: fades in over the first 15% of the
        /// jump and out over the last 15%.</summary>
        private static float WholeWeight(float t)
        {
            if (t < 0.15f) return Smooth(t / 0.15f);
            if (t <= 0.85f) return 1f;
            return 1f - Smooth((t - 0.85f) / 0.15f);
        }

        /// <summary>
        /// Spine weight is 0.85 until take-off, eases to SpineFix by 40% of the jump, and is held
        /// there.
        /// </summary>
        private static float FixSpine(float t)
        {
            if (t <= WA) return 0.85f;
            if (t >= 0.4f) return SpineFix;
            return Mathf.Lerp(0.85f, SpineFix, (t - WA) / (0.4f - WA));
        }

        /// <summary>
        /// Head weight is 1 until take-off, eases to HeadFix by 40%, holds until landing, then
        /// returns to 1 over the next 10%.
        /// </summary>
        private static float FixHead(float t)
        {
            if (t <= WA) return 1f;
            if (t < 0.4f) return Mathf.Lerp(1f, HeadFix, (t - WA) / (0.4f - WA));
            if (t < WB) return HeadFix;
            return Mathf.Lerp(HeadFix, 1f, Mathf.Clamp01((t - WB) / 0.1f));
        }

        /// <summary>Still crouching before take-off.</summary>
        private bool InPre { get { return _jT0 >= 0 && (_whole ? (Time.time - _jT0) / _jDur < WA : (_jPre > 0 && (Time.time - _jT0) / _jDur < _jPre)); } }
        /// <summary>
        /// Past the landing mark of a whole-body jump; only such jumps can be touched down.
        /// </summary>
        private bool Touched { get { return _whole && _jT0 >= 0 && (Time.time - _jT0) / _jDur > WB; } }

        public bool InAir { get { return _jT0 >= 0; } }

        /// <summary>A second or third jump may start only while airborne.</summary>
        public bool CanFlip { get { return _jT0 >= 0 && _jStage >= 1 && _jStage <= 2 && !InPre && !Touched; } }

        /// <summary>kind 1 starts a jump from the ground; any other kind chains a
        /// flip or a rise onto a jump in progress.</summary>
        public void Jump(int kind)
        {
            if (Obj == null || Obj.IsDead) return;
            if (_swimming) return;
            if (kind == 1)
            {
                // A ground jump requested while already in the air is ignored.
                if (InAir) return;
                _jRun = Obj.Moving;
                _jStage = 1;
                _jBase = 0f;
                _jT0 = Time.time;
                _riseT0 = -1f;
                // A running jump lasts 1 s and rises 70; a standing jump lasts RiseSpinSec and
                // rises 75. Posed jumps replace the duration below.
                _jDur = _jRun ? 1f : RiseSpinSec;
                _jH = _jRun ? 70f : 75f;
                _mo = QinggongMotions.Get("Jump");
                _moPrev = null;
                _swT0 = -1f;
                _postT0 = -1f;
                SetDrop(null, 0f);
                // Motions are dropped when the active rig lacks their bones, leaving a plain arc.
                if (_mo != null && !QinggongPose.Has(ActiveRig(), _mo)) _mo = null;
                _jPre = 0f;
                _whole = false;
                if (QinggongPose.Race(ActiveRig()) == WholeRace)
                {
                    var jump2 = QinggongMotions.Get("Jump2");
                    if (jump2 != null && QinggongPose.Has(ActiveRig(), jump2)) _mo = jump2;
                }
                if (_mo != null && QinggongPose.Race(ActiveRig()) == WholeRace)
                {
                    _whole = true;
                    _moA = _mo.AirStart; _moB = _mo.AirEnd; _moBody = true;
                    _moC = _mo.CrouchStart();
                    _wL1 = _mo.LowestBetween(_moC, _moA);
                    _wL2 = _mo.LowestBetween(_moB, 1f);
                    // Example: an air span of 0.5 in a 1.2 s motion at FlipSpeed gives 0.5 × 1.2 /
                    // 0.85 ≈ 0.71 s, clamped to 0.45 to 0.7. The jump then lasts 0.7 / 0.4 = 1.75
                    // s, so the 0.3 to 0.7 air window matches it.
                    float windowLen = Mathf.Clamp((_moB - _moA) * _mo.Length / FlipSpeed, 0.45f, WB);

                    _jDur = windowLen / (WB - WA);
                    _hipsH = HipsHeight();
                }
                else if (_mo != null)
                {
                    _moA = _mo.AirStart; _moB = _mo.AirEnd; _moBody = true;
                    float dur2 = Mathf.Clamp((_moB - _moA) * _mo.Length / FlipSpeed, 0.6f, 1.4f);
                    _moC = _mo.CrouchStart();
                    // Crouch time is the motion's crouch span at double speed, capped at 0.4 s.
                    // _jPre is its share: a 0.3 s crouch in a 1.3 s jump gives about 0.23.
                    float jS = Mathf.Clamp((_moA - _moC) * _mo.Length / 2f, 0f, 0.4f);
                    _jDur = jS + dur2; _jPre = jS / _jDur;
                    _hipsH = HipsHeight();
                }
                // Jumps that are not whole-body also switch the base clip to an airborne loop.
                if (!_whole) PlayAir("ChairWait");
            }
            else
            {
                if (!CanFlip) return;
                // Captures the current motion, its frame and body flag, so LateUpdate can blend
                // out of it over 0.2 s.
                var prev = _mo; float prevU = MoU(); bool prevBody = _moBody;
                // The new arc starts from the current lift, so the chained move continues from
                // mid-air.
                _jBase = JumpOffset();
                _whole = false;
                _jT0 = Time.time;
                _jPre = 0f;
                SetDrop(null, 0f);
                // Stage 1 chains a flip; stage 2 chains a rise, falling back to a plain arc when
                // the motion is missing.
                if (_jStage == 1)
                {
                    var fold = QinggongMotions.Get("Double") ?? QinggongMotions.Get("FrontFlip");
                    bool head = prev != null && fold != null && QinggongPose.Has(ActiveRig(), fold);
                    if (head) { _moPrev = prev; _moPrevU = prevU; _prevBody = prevBody; _swT0 = Time.time; _mo = fold; _moA = fold.AirStart; _moB = fold.AirEnd; _moBody = true; }
                    _jDur = head ? Mathf.Clamp((_moB - _moA) * fold.Length / FlipSpeed, 0.7f, 1.6f) : 1f;
                    _jH = 70f;
                }
                else
                {
                    // Starts the double spin in ApplyJump, used only when the rise motion is not.
                    _riseT0 = Time.time;
                    var rise = QinggongMotions.Get("Rise");
                    bool head = prev != null && rise != null && QinggongPose.Has(ActiveRig(), rise);
                    if (head) { _moPrev = prev; _moPrevU = prevU; _prevBody = prevBody; _swT0 = Time.time; _mo = rise; _moA = rise.AirStart; _moB = rise.AirEnd; _moBody = true; }
                    _jDur = head ? RiseSec : 1.25f;
                    _jH = 85f;
                }
                _jStage++;
                PlayAir("Falling");
            }
            // ApplyJump resets this on landing, ending the action early if the jump is cut short.
            _actSeq = Obj.MoveSeq;
            _attackUntil = Time.time + _jDur;
        }

        private void PlayAir(string want)
        {
            if (Lod == null || _template == null) return;
            // Falls back through airborne loops; nothing plays if the rig has none.
            string clip = _template.FindClip(want, "ChairWait", "Falling", "falling");
            if (clip != null) { Lod.Play(clip, true, true, 0.12f); Lod.SetSpeed(1f); _playing = clip; }
        }

        /// <summary>
        /// Smoothstep: 0 stays 0, 0.5 stays 0.5, 1 stays 1, with flat ends.
        /// </summary>
        private static float Smooth(float f) { return f * f * (3f - 2f * f); }

        private float JumpOffset()
        {
            if (_jT0 < 0f) return 0f;
            float t = Mathf.Clamp01((Time.time - _jT0) / _jDur);
            const float H = 0.35f;
            if (_whole)
            {
                if (t <= WA || t >= WB) return 0f;
                var u = (t - WA) / (WB - WA);
                // A parabola peaking at _jH mid-air: u = 0.5 gives _jH × 4 × 0.25 = _jH.
                return _jH * 4f * u * (1f - u);
            }
            if (_jPre > 0 && t < _jPre) return _jBase; // crouch before the spring
            if (_jPre > 0) t = (t - _jPre) / (1f - _jPre);
            float peak = _jBase + _jH;
            // Rises with ease-out over the first 35% of the arc; t = 0.175 gives u = 0.5 and 75%
            // of the height.
            if (t < H)
            {
                float u = 1f - t / H;
                return Mathf.Lerp(_jBase, peak, 1f - u * u);
            }
            if (t < 0.5f)
            {
                float u = (t - H) / (0.5f - H);
                // Hangs near the top, sinking 6% of the height by the halfway point.
                return peak - _jH * 0.06f * u * u; // hang at the top
            }
            float d = (t - 0.5f) / 0.5f;
            // Falls to 0, not to _jBase, by the end, so a chained jump still lands on the ground.
            return (peak - _jH * 0.06f) * (1f - d * d);
        }

        private void ApplyJump()
        {
            if (_jT0 < 0f) return;
            // The jump ends when its time is up, or when the object died or vanished.
            if (Time.time - _jT0 >= _jDur || Obj == null || Obj.IsDead)
            {
                bool grounded = _jT0 >= 0f && Obj != null && !Obj.IsDead;
                // Clearing _playing and _attackUntil makes Update pick a ground clip on the next
                // frame.
                _jT0 = -1f; _riseT0 = -1f; _jStage = 0; _attackUntil = Time.time; _playing = null;
                // A whole-body jump already ends crouched; others play the
                // landing motion for a moment after touchdown.
                if (grounded && _mo != null && _whole) _postT0 = -1f;
                else if (grounded && _mo != null)
                {
                    _post = QinggongMotions.Get("Landing") ?? _mo;
                    _postA = _post.AirEnd;
                    _postDur = Mathf.Min(1f, (1f - _postA) * _post.Length / FlipSpeed);
                    _postT0 = Time.time;
                    _hipsH = HipsHeight();
                    if (_postDur < 0.05f) _postT0 = -1f;
                }
                _mo = null;
                _moPrev = null; _swT0 = -1f;
                _postWhole = _whole; _whole = false;
                // The landing puff is spawned only on a normal landing; any failure while spawning
                // it is swallowed.
                if (grounded) try { FxLibrary.Spawn("z_smoke_01_ca", transform.position + Vector3.up * 2f, Quaternion.identity, 0.08f, 0.06f, 0.5f); } catch { }
                return;
            }
            transform.position += Vector3.up * JumpOffset();
            // A flip spins the body twice around its middle.
            var pivot = transform.position + Vector3.up * 24f;
            var spin = Quaternion.AngleAxis(
                _riseT0 >= 0 && !Rising ? 720f * Smooth(Mathf.Clamp01((Time.time - _riseT0) / RiseSpinSec)) : 0f,
                Vector3.up);
            transform.position = pivot + spin * (transform.position - pivot);
            transform.rotation = spin * transform.rotation;
        }

        /// Hide the weapons held on the weapon bones and attached to the rigs
        /// while in the air, and show them again afterwards.
        private void HideWeapon(bool hide)
        {
            if (!hide)
            {
                foreach (var r in _hiddenWeapon) if (r != null) r.forceRenderingOff = false;
                _hiddenWeapon.Clear();
                return;
            }
            foreach (var rig in new[] { Lod != null ? Lod.Fine : null, Lod != null ? Lod.Orig : null })
            {
                if (rig == null) continue;
                foreach (var bone in WeaponBones)
                {
                    if (!rig.Bones.TryGetValue(bone, out var hand) || hand == null) continue;
                    foreach (var r in hand.GetComponentsInChildren<Renderer>(true))
                        if (!r.forceRenderingOff) { r.forceRenderingOff = true; _hiddenWeapon.Add(r); }
                }
                foreach (var r in rig.Attached)
                {
                    if (r == null) continue;
                    var t = r.transform.parent != null ? r.transform.parent : r.transform;
                    foreach (var rr in t.GetComponentsInChildren<Renderer>(true))
                        if (!rr.forceRenderingOff) { rr.forceRenderingOff = true; _hiddenWeapon.Add(rr); }
                }
            }
        }

        private void OnDisable()
        {
            if (_hiddenWeapon.Count > 0) HideWeapon(false); // never strand the set hidden
            SetDrop(null, 0f);
        }
        /// <summary>
        /// Pelvis height above the body, clamped to 5 to 60, or 25 when no pelvis bone is found.
        /// </summary>
        private float HipsHeight()
        {
            var m = ActiveRig();
            if (m != null)
                foreach (var kv in m.Bones)
                    if (kv.Value != null && kv.Key.Replace(' ', '_').ToLowerInvariant() == "bip01_pelvis")
                        return Mathf.Clamp(kv.Value.position.y - transform.position.y, 5f, 60f);
            return 25f;
        }

        /// <summary>Sink the whole rig by the given amount; undone when another rig
        /// or none is passed.</summary>
        private void SetDrop(CharacterRig rig, float d)
        {
            if (_dropRig != null && _dropRig != rig) _dropRig.transform.localPosition = _dropBase;
            if (rig == null) { _dropRig = null; return; }
            // The base position is taken once per rig, so repeated drops replace each other
            // instead of stacking.
            if (_dropRig != rig) { _dropRig = rig; _dropBase = rig.transform.localPosition; }
            rig.transform.localPosition = _dropBase + Vector3.down * d;
        }

        // Poses run in LateUpdate, after the animator has written the skeleton.
        private void LateUpdate()
        {
            if (Obj == null) return;
            // Weapons stay hidden for the whole jump except during a rise.
            if (_jT0 >= 0f && !Rising) HideWeapon(true);
            else if (_hiddenWeapon.Count > 0) HideWeapon(false);
            if (_jT0 < 0f)
            {
                // The landing motion keeps running for a beat after touchdown,
                // fading out faster when the body walks on.
                if (_postT0 >= 0f)
                {
                    float u = (Time.time - _postT0) / _postDur;
                    if (u >= 1f || _post == null) { _postT0 = -1f; SetDrop(null, 0f); return; }
                    // Full pose for the first 40% of the landing, then a smoothstep fade. A moving
                    // body also fades it to nothing by a third of the way.
                    float pose = u < 0.4f ? 1f : 1f - Smooth((u - 0.4f) / 0.6f);
                    if (Obj.Moving) pose *= Mathf.Clamp01(1f - u * 3f);
                    // The landing motion runs from its air end to its last frame over _postDur.
                    float t = Mathf.Lerp(_postA, 1f, u);
                    var rig = ActiveRig();
                    QinggongPose.Apply(rig, _post, t, pose, _postWhole);
                    if (_postWhole) QinggongPose.Upright(rig, SpineFix * pose, pose);
                    SetDrop(rig, _post.DropAt(t) * _hipsH * pose);
                }
                return;
            }
            if (_mo != null)
            {
                var rig = ActiveRig();
                float t = Mathf.Clamp01((Time.time - _jT0) / _jDur);
                float whole = _whole ? WholeWeight(t) : 1f;
                // The rig sinks only while crouching before take-off or after touchdown; the drop
                // is undone in the air.
                if (InPre || Touched)
                {
                    var drop = _mo.DropAt(MoU());
                    SetDrop(rig, drop * _hipsH * whole);
                }
                else if (_dropRig != null) SetDrop(null, 0f);

                // A rise fades its pose out over the last 8% of the jump. Other moves use the
                // whole-body weight, which is 1 for non-whole jumps.
                float band = Rising ? Mathf.Clamp01((1f - t) / 0.08f) : whole;
                if (_moPrev != null && _swT0 >= 0f)
                {
                    // Blend from the previous motion into the new one over 0.2 s.
                    float su = Mathf.Clamp01((Time.time - _swT0) / 0.2f);
                    if (su < 1f) QinggongPose.Apply(rig, _moPrev, _moPrevU, 1f - Smooth(su), _prevBody);
                    QinggongPose.Apply(rig, _mo, MoU(), Smooth(su) * band, _moBody);
                    if (su >= 1f) _moPrev = null;
                }
                else QinggongPose.Apply(rig, _mo, MoU(), band, _moBody);
                if (_whole && _mo.Name == "Jump")
                {
                    // The standing jump keeps spine and head upright by the eased FixSpine and
                    // FixHead weights.
                    QinggongPose.Upright(rig, FixSpine(t) * whole, FixHead(t) * whole);
                }
                else if (_whole)
                {
                    QinggongPose.Upright(rig, 0.5f * whole, whole);
                    // The leg and foot fixes ramp up over 0.22 to 0.30 of the jump, hold, and ramp
                    // down over 0.70 to 0.78.
                    float fu = whole * Mathf.Clamp01(Mathf.Min((t - 0.22f) / 0.08f, (0.78f - t) / 0.08f));
                    QinggongPose.LegsTogether(rig, transform.right, fu);
                    QinggongPose.FlatFeet(rig, transform.forward, fu);
                }
            }
        }

        /// <summary>
        /// Plain-rig play. A clip already playing is left alone unless a restart is asked for.
        /// </summary>
        private void Play(string clip, bool loop, bool restart = false)
        {
            if (!restart && _playing == clip) return;
            _playing = clip;
            _rig.Play(clip, loop, restart, 0.15f);
        }

        /// <summary>What everyone else in the room sees.</summary>
        public Vector3 HeadPosition { get { return transform.position + Vector3.up * Mathf.Max(30f, Obj.CollisionHeight * 2f + 8f); } }

        static readonly string[] AttackClips =
        {
            "Atk01_1HS_MFighter", "Atk02_1HS_MFighter", "Atk03_1HS_MFighter",
        };

        /// <summary>
        /// Timing used by PlayCastOriginal: the floor on cast speed and the tail trimmed from a
        /// stretched chain, how early the window closes, and the frame offset of the hit after
        /// release.
        /// </summary>
        public const float OrigTail = 0.2f, OrigLaunchEarly = 0.4f, OrigShotFrame = 0.33f;
        private float _oCastStop;
        private bool _oActive;
        private float _oLead, _oFull;
        private int _oIdx;
        /// <summary>
        /// Null for non-players, which sends their casts to the staged-clip path.
        /// </summary>
        private string ClassKey()
        {
            var p = Obj as global::L2.State.Objects.PlayerObject;
            return p == null ? null : RaceModels.Key(p.Race, p.Sex, p.BaseClass);
        }

        /// <summary>Plays a skill from the client's own animation tables. A rig the
        /// tables don't cover keeps the staged-clip path.</summary>
        private bool PlayCastOriginal(int hitTimeMs, int skillId)
        {
            _oActive = false; _oSeq.Clear(); _oIdx = 0;
            if (!SkillAnims.UseOriginal || !SkillAnims.HasTable || Lod == null || _template == null)
            {
                // Editor-only diagnostics, written just for players that miss the table path.
                if (Obj is global::L2.State.Objects.PlayerObject)
                    OrigLog(skillId + " 没走原版：开关" + SkillAnims.UseOriginal + " 真表" + SkillAnims.HasTable + " 模型" + (Lod != null && _template != null));
                return false;
            }
            string cls = ClassKey();
            if (cls == null) return false;
            // Clears every staged-path state so a previous cast's end clip or buff hold cannot
            // fire during this one.
            _oActive = true; _oLead = 0; _oFull = 0; _oCastStop = 0; _noEnd = false; _castEndPending = false; _curEnd = null;
            _buffHoldAt = -1; _buffSlowDown = false;
            float elapse = Mathf.Max(0f, hitTimeMs / 1000f);
            _castUntil = Time.time + elapse;
            string[] seq; int slot;
            if (!SkillAnims.Sequence(cls, WeaponAnimIndex(), skillId, out seq, out slot))
            {
                OrigLog(skillId + " " + cls + " 武器" + WeaponAnimIndex() + " 字母[" + SkillAnims.Letter(skillId) + "] 原版不播动作");
                return true; // the tables play no motion for this skill
            }
            var clips = new string[seq.Length];
            var frames = new float[seq.Length];
            for (int i = 0; i < seq.Length; i++)
            {
                // Clips the tables name but the rig lacks become null. They still take their share
                // of time below, but play nothing.
                clips[i] = seq[i] == null ? null : Clip(_template, seq[i]);
                // Only an exact (case-insensitive) name match is this model's clip.
                if (clips[i] != null && !string.Equals(clips[i], seq[i], StringComparison.OrdinalIgnoreCase)) clips[i] = null;
                // A clip found with zero length still counts as 0.05 s.
                frames[i] = clips[i] != null ? Mathf.Max(0.05f, _template.ClipLength(clips[i])) : 0f;
            }
            // Cast speed is CastSpd divided by 333, floored at OrigTail; a CastSpd of 666 gives 2,
            // and 0 gives 1.
            float spd = Obj != null && Obj.CastSpd > 0 ? Obj.CastSpd / 333f : 1f;
            if (spd < OrigTail) spd = OrigTail;
            var share = new float[seq.Length];
            float window = Mathf.Max(0f, elapse - OrigLaunchEarly);
            float releaseAt;
            float now = Time.time;
            float speed = spd; // how fast the staged clips run for this cast
            if (slot >= 0 && slot < seq.Length)
            {
                // Clips up to the loop point must fit the cast window: if they
                // don't at cast speed, they run faster; otherwise the loop clip
                // is held until the window is filled.
                float noLeadW = 0;
                for (int k = 0; k <= slot; k++) noLeadW += frames[k];
                // Example: slot 1, clips of 0.5 and 1.0 s, speed 1 and a 1.4 s cast give a window
                // of 1.0. Since 1.5 > 1.0, the speed rises to 1.5 and every clip runs faster.
                if (window > 0.01f && noLeadW / spd > window) speed = noLeadW / window;
                for (int i = 0; i < seq.Length; i++) share[i] = frames[i] / speed;
                // When the speed was not raised, the loop clip grows to fill the window; clips of
                // 0.2 and 0.3 s with a 1.0 s window give the loop 0.8 s.
                if (speed == spd) { float pre = 0; for (int i = 0; i < slot; i++) pre += share[i]; share[slot] = Mathf.Max(share[slot], window - pre); }
                // The release comes at the end of the loop clip.
                releaseAt = 0; for (int i = 0; i <= slot; i++) releaseAt += share[i];
            }
            else
            {
                // No loop point: the whole chain is stretched over the cast.
                float w = Mathf.Max(0.1f, elapse - OrigTail), sum = 0;
                foreach (float f in frames) sum += f;
                float stretch = sum > 0 ? w / sum : 1f;
                for (int i = 0; i < seq.Length; i++) share[i] = frames[i] * stretch;
                releaseAt = -1f;
            }
            float at = now;
            // Each clip's speed is its length over its share, so a 0.3 s clip given 0.8 s plays at
            // 0.375×. Missing clips add no step but still advance the start times.
            for (int i = 0; i < seq.Length; i++) { if (clips[i] != null && share[i] > 0) _oSeq.Add((clips[i], at, frames[i] / Mathf.Max(0.01f, share[i]))); at += share[i]; }
            _attackUntil = Mathf.Max(_attackUntil, at);
            // With a loop point, the hit comes OrigShotFrame after release at the run speed;
            // otherwise at 55% of the sequence.
            float hitAt = releaseAt >= 0 ? now + releaseAt + OrigShotFrame / speed : now + (at - now) * 0.55f;
            // Each figure is an offset from cast completion, so it can be negative when the moment
            // falls inside the cast.
            _oLead = hitAt - (now + elapse);
            _oFull = at - (now + elapse);
            _oCastStop = (releaseAt >= 0 ? now + releaseAt : hitAt) - (now + elapse);

            if (_oSeq.Count > 0) PlayOrigStep();
            var log = new System.Text.StringBuilder();
            for (int i = 0; i < seq.Length; i++) log.Append(i > 0 ? " > " : "").Append(clips[i] ?? "(没有 " + seq[i] + ")").Append(' ').Append(share[i].ToString("0.00")).Append('秒');
            OrigLog(Obj.Name + " " + skillId + " " + cls + " 武器" + WeaponAnimIndex() + " 字母[" + SkillAnims.Letter(skillId) + "] 读条" + elapse.ToString("0.00") + "秒 施法速度" + (Obj != null ? Obj.CastSpd : 0) + " 拉长第" + slot + "段 速度" + speed.ToString("0.00") + "倍 放出" + releaseAt.ToString("0.00") + "秒 打中" + (hitAt - now).ToString("0.00") + "秒：" + log);
            return true;
        }

        /// <summary>
        /// Appends a timestamped line in the editor only; write failures are ignored.
        /// </summary>
        public static void OrigLog(string line)
        {
            if (!UnityEngine.Application.isEditor) return;
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(UnityEngine.Application.dataPath, "..", "Logs", "技能动作.log"), System.DateTime.Now.ToString("HH:mm:ss ") + line + "\n"); } catch { }
        }

        /// <summary>
        /// The first step fades in over 0.15 s and later steps over 0.1 s; each runs at its own
        /// computed speed.
        /// </summary>
        void PlayOrigStep()
        {
            var step = _oSeq[_oIdx];
            Lod.Play(step.clip, false, true, _oIdx == 0 ? 0.15f : 0.1f);
            Lod.SetSpeed(step.speed);
            _playing = step.clip;
        }
        void TickOrig()
        {
            if (!_oActive || _oSeq.Count == 0 || Lod == null) return;
            // Can advance several steps in one long frame, playing each in turn so the last one
            // reached is current.
            while (_oIdx + 1 < _oSeq.Count && Time.time >= _oSeq[_oIdx + 1].at) { _oIdx++; PlayOrigStep(); }
        }
    }
}
