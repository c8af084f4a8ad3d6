/*
 * Registers the handlers for login failure, creation templates, restart and logout answers, name
 * change and second-password packets on GameClient, and sends the matching requests. Each handler
 * writes LobbyExtraState and then raises its event, so listeners read the new values. Plain
 * opcodes use Register and extended ones use RegisterEx; Register must run for any of these fields
 * to change.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;

namespace L2.State.Lobby
{
    /// <summary>建角模板：每职业一张原型六维。</summary>
    public sealed class CharTemplate
    {
        public int Race, ClassId;
        public int Str, Dex, Con, Int, Wit, Men;
    }

    /// <summary>账户/角色的其余操作：登录失败原因、模板、重启、退游戏、改名、二级密码。</summary>
    public sealed class LobbyExtraState
    {
        /// <summary>
        /// Stays -1 until a LoginFail packet arrives.
        /// </summary>
        public int LoginFailReason = -1;     // LoginFail
        public readonly List<CharTemplate> Templates = new();
        public bool RestartOk;               // RestartResponse
        public bool LoggedOut;               // LogOutOk
        public bool RestartRequested;        // Ex 0x48
        public int  NameChangeType;          // Ex 0x69
        public int  NameChangeSub;
        public string NameToChange;
        /// <summary>
        /// The second-password fields hold -1 until their packets arrive, so a listener can tell
        /// "not received" from a real 0.
        /// </summary>
        public int Pwd2Window = -1;          // Ex 0xE5 / Ex 0xE6
        public int Pwd2Mode = -1;
        public int Pwd2Wrong;
        public int Pwd2AckWrongPattern = -1; // Ex 0xE7

        public event Action Changed;
        /// <summary>LoginFail 事件：大厅窗口给文本。</summary>
        public event Action<int> LoginFailed;
        public event Action<bool> RestartAnswered;
        public event Action LoggedOutOk;
        /// <summary>服务端二级密码响应。输入框红框、错误文字属于窗体；状态层只公开原始值。</summary>
        public event Action Pwd2Changed;
        internal void Raise() => Changed?.Invoke();
        /// <summary>
        /// Storing before invoking lets handlers read either the argument or the field.
        /// </summary>
        internal void RaiseLoginFail(int v) { LoginFailReason = v; LoginFailed?.Invoke(v); }
        internal void RaiseRestart(bool ok) { RestartOk = ok; RestartAnswered?.Invoke(ok); }
        internal void RaiseLogout() { LoggedOut = true; LoggedOutOk?.Invoke(); }
        internal void RaisePwd2() => Pwd2Changed?.Invoke();
    }

    internal static class LobbyExtraPackets
    {
        public static void Register(GameSession s)
        {
            GameClient g = s.Net;
            LobbyExtraState x = s.LobbyExtra;

            g.Register(0x0A, r => x.RaiseLoginFail(r.ReadD()));

            g.Register(0x0D, r =>
            {
                int n = r.ReadD();
                x.Templates.Clear();
                // Stops at n or when fewer than 80 bytes remain: each template is 2 + 6 × 3 = 20 D
                // values, or 80 bytes, so a short packet yields fewer templates instead of reading
                // past the end.
                for (int i = 0; i < n && r.Remaining >= 80; i++)
                {
                    var t = new CharTemplate { Race = r.ReadD(), ClassId = r.ReadD() };
                    // 每项三个 D，取中间那个
                    int C(ref PacketReader rd) { rd.ReadD(); int a = rd.ReadD(); rd.ReadD(); return a; }
                    // For three D values such as 10, 40, 12, the stat is 40.
                    t.Str = C(ref r); t.Dex = C(ref r); t.Con = C(ref r);
                    t.Int = C(ref r); t.Wit = C(ref r); t.Men = C(ref r);
                    x.Templates.Add(t);
                }
                // Raised even when n is 0, with Templates left empty.
                x.Raise();
            });

            // Any nonzero value counts as success.
            g.Register(0x71, r => x.RaiseRestart(r.ReadD() != 0));
            g.Register(0x84, r => x.RaiseLogout());
            g.Register(0x74, r => { /* 空包体 */ });
            // 版本校验：读掉一个 D，回一个 0xB1
            g.Register(0xD9, r => { r.ReadD(); s.Net.Send(new byte[] { 0xB1 }); });

            // Ex 包，独立注册
            g.RegisterEx(0x69, r =>
            {
                x.NameChangeType = r.ReadD();
                x.NameChangeSub = r.ReadD();
                x.NameToChange = r.ReadS();
                x.Raise();
            });
            g.RegisterEx(0x48, r => { x.RestartRequested = true; x.Raise(); });
            g.RegisterEx(0xE5, r => { x.Pwd2Window = r.ReadD(); x.RaisePwd2(); });
            // Ex E6：模式 + 错误次数
            g.RegisterEx(0xE6, r => { x.Pwd2Mode = r.ReadD(); x.Pwd2Wrong = r.ReadD(); x.RaisePwd2(); });
            // A leading byte is discarded before the D.
            g.RegisterEx(0xE7, r => { r.ReadC(); x.Pwd2AckWrongPattern = r.ReadD(); x.RaisePwd2(); });
            // 不影响建角流程，忽略
            g.RegisterEx(0x49, r => { });
            g.RegisterEx(0x45, r => { });
        }
    }

    public static class LobbyExtraRequests
    {
        public static void Restart(GameSession s) => s.Net.Send(new byte[] { 0x57 });
        public static void Logout(GameSession s) => s.Net.Send(new byte[] { 0x00 });

        public static void Pwd2Check(GameSession s) => s.Net.Send(new PacketWriter().C(0xD0).H(0x93).ToArray());
        public static void Pwd2Verify(GameSession s, string pwd)
            => s.Net.Send(new PacketWriter().C(0xD0).H(0x94).S(pwd).ToArray());
        /// <summary>
        /// Only type 2 appends newPwd; for other types it is ignored.
        /// </summary>
        public static void Pwd2Set(GameSession s, int type, string pwd, string newPwd = null)
        {
            // type is written as one byte.
            var w = new PacketWriter().C(0xD0).H(0x95).C(type).S(pwd);
            if (type == 2) w.S(newPwd);
            s.Net.Send(w.ToArray());
        }
    }
}
