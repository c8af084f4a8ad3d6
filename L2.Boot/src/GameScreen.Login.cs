/*
 * Runs one login attempt capped at ten seconds and moves the screen's step and status from
 * Connecting to either the server list or back to the login form. On success the returned servers
 * are shown and their ids are saved to PlayerPrefs as a comma-separated string. On any failure
 * other than a rejected login, those saved ids are read back and listed as offline entries. The
 * _loggingIn flag, cleared in finally, stops overlapping attempts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using L2.Net.Login;
using UnityEngine;

namespace L2.Boot
{
    public sealed partial class GameScreen : UnityEngine.MonoBehaviour
    {
        private async void Connect()
        {
            // Callers cannot await an async void method, so this flag is what rejects a second
            // call while an attempt is still running.
            if (_loggingIn)
            {
                return;
            }

            _loggingIn = true;
            _step = Step.Connecting;
            _status = "连线中 …";
            var lc = new LoginClient();
            _login = lc;
            try
            {
                var auth = lc.AuthenticateAsync(_host, _port, _account, _password, CancellationToken.None);
                // 只等 10 秒
                if (await Task.WhenAny(auth, Task.Delay(TimeSpan.FromSeconds(10))) != auth)
                {
                    try
                    {
                        lc.Dispose();
                    }
                    catch
                    {
                    }

                    // Reading the abandoned task's exception marks it as observed, so a later
                    // failure of that task is not reported as unobserved.
                    auth.ContinueWith(t => { var _ = t.Exception; });
                    throw new TimeoutException("10 秒没回应");
                }

                var list = await auth;
                _servers = list;
                RememberServers(list);
                _step = Step.Servers;
                _status = "";
                return;
            }
            catch (LoginException e)
            {
                _step = Step.Login; // 密码错 —— 回去让他改，别把他带进「单机」糊弄过去
                _status = "登录被拒：" + e.Message;
                lc.Dispose();
                return;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[登录] 连不上：" + NoIp(e.Message));
                try
                {
                    lc.Dispose();
                }
                catch
                {
                }

                // The field is cleared only if it still holds this client, so a client stored by
                // other code is left in place.
                if (_login == lc)
                {
                    _login = null;
                }
                // 连不上 —— 用上次知道的服务器。每台「暂未连通」：试过没通，不是没试
                _servers = new List<ServerEntry>();
                foreach (var id in KnownServers())
                {
                    _servers.Add(new ServerEntry { Id = id, Online = false });
                }
                _step = Step.Servers;
                _status = "";
                return;
            }
            finally
            {
                _loggingIn = false;
            }
        }

        private static void RememberServers(List<ServerEntry> list)
        {
            // A null or empty result leaves the saved ids untouched, so a later offline fallback
            // still has the last non-empty list.
            if (list == null || list.Count == 0)
            {
                return;
            }

            var ids = new List<string>();
            foreach (var s in list)
            {
                ids.Add(s.Id.ToString());
            }

            PlayerPrefs.SetString("登录.服务器", string.Join(",", ids));
            PlayerPrefs.Save();
        }

        private static List<int> KnownServers()
        {
            var list = new List<int>();
            var raw = PlayerPrefs.GetString("登录.服务器", "");
            foreach (var p in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Non-numeric parts and repeated ids are skipped. For example, the stored string
                // "3,x,1,3" gives [3,1], which is sorted to [1,3].
                if (int.TryParse(p, out var id) && !list.Contains(id))
                {
                    list.Add(id);
                }
            }

            // With nothing stored or parseable, id 1 is used so that the fallback list is never
            // empty.
            if (list.Count == 0)
            {
                list.Add(1);
            }

            list.Sort();
            return list;
        }
    }
}
