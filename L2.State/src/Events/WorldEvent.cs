/*
 * Holds presentation-only world state and turns server broadcasts into events or field updates on
 * the session's WorldEventState. One-shot broadcasts, such as sound, quake, dice and scene start,
 * are decoded and passed straight to their events without being stored. Lasting state, such as the
 * special camera, radar markers, red sky and night, is written to fields and followed by Raise.
 * Raise increments Serial before notifying, so a reader can tell whether anything changed since it
 * last looked.
 */
using System;
using System.Collections.Generic;
using L2.Net.Game;
using L2.Net.Wire;
using L2.State.Objects;
using L2.Net;
using L2.State;

namespace L2.State.Events
{
    /// <summary>
    /// Client-presentation broadcasts: sounds, screen quakes, the special cinematic
    /// camera, scenes, dice results, minimap markers, the red-sky and day/night
    /// state. None of these change simulated world state, but the presentation layer
    /// needs them.
    /// </summary>
    public sealed class WorldEventState
    {
        /// <summary>Red sky setting in force until this instant.</summary>
        public DateTime RedSkyUntil;
        /// <summary>True while the server says it is night.</summary>
        public bool Night;

        public bool SpecialCam;
        public int CamTarget, CamDist, CamAngle1, CamAngle2, CamTime, CamDuration;
        public int CamTurn, CamRise, CamWide;
        public DateTime CamAt;

        public readonly List<(int x, int y, int color)> Radar = new List<(int, int, int)>();

        /// <summary>
        /// Serial is incremented by every Raise call, so comparing it with a value saved earlier
        /// shows whether any stored state has been updated since.
        /// </summary>
        public int Serial;

        public event Action<string, int, int, int, int> Sound;
        public event Action<int, int, int, int, float> Quake;
        public event Action<int, int, int> Dice;
        public event Action<int> SceneStart;
        public event Action Changed;

        internal void Raise() { Serial++; if (Changed != null) { Changed(); } }
        internal void RaiseSound(string f, int o, int x, int y, int z) { if (Sound != null) { Sound(f, o, x, y, z); } }
        internal void RaiseQuake(int x, int y, int z, int i, float d) { if (Quake != null) { Quake(x, y, z, i, d); } }
        internal void RaiseDice(int o, int item, int n) { if (Dice != null) { Dice(o, item, n); } }
        internal void RaiseScene(int id) { if (SceneStart != null) { SceneStart(id); } }
    }

    internal static class WorldEventPackets
    {
        public static void PlaySound(PacketReader r, GameSession s)
        {
            // The leading int and the int after the file name are read only to reach the object id
            // and position.
            r.ReadD();
            string file = r.ReadS();
            r.ReadD();
            int objectId = r.ReadD();
            int x = r.ReadD();
            int y = r.ReadD();
            int z = r.ReadD();
            s.Events.RaiseSound(file, objectId, x, y, z);
        }

        public static void Earthquake(PacketReader r, GameSession s)
        {
            int x = r.ReadD();
            int y = r.ReadD();
            int z = r.ReadD();
            int intensity = r.ReadD();
            int duration = r.ReadD();
            // The duration is read as an int and widens to the float parameter that Quake
            // declares.
            s.Events.RaiseQuake(x, y, z, intensity, duration);
        }

        public static void SpecialCamera(PacketReader r, GameSession s)
        {
            WorldEventState w = s.Events;
            w.SpecialCam = true;
            w.CamTarget = r.ReadD();
            w.CamDist = r.ReadD();
            w.CamAngle1 = r.ReadD();
            w.CamAngle2 = r.ReadD();
            w.CamTime = r.ReadD();
            w.CamDuration = r.ReadD();
            // The three trailing camera values are optional; they are read only if twelve bytes,
            // three ints, remain in the packet.
            if (r.Remaining >= 12)
            {
                w.CamTurn = r.ReadD();
                w.CamRise = r.ReadD();
                w.CamWide = r.ReadD();
            }
            else
            {
                // They are zeroed otherwise, so values from an earlier, longer camera packet do
                // not carry over.
                w.CamTurn = w.CamRise = w.CamWide = 0;
            }
            // CamAt stamps the start in UTC so the timing fields can be measured against it.
            w.CamAt = DateTime.UtcNow;
            w.Raise();
        }

        public static void StartScene(PacketReader r, GameSession s) { s.Events.RaiseScene(r.ReadD()); }

        public static void NormalCamera(PacketReader r, GameSession s)
        {
            s.Events.SpecialCam = false;
            s.Events.Raise();
        }

        public static void Dice(PacketReader r, GameSession s)
        {
            int objectId = r.ReadD();
            int itemId = r.ReadD();
            int number = r.ReadD();
            s.Events.RaiseDice(objectId, itemId, number);
        }

        public static void Radar(PacketReader r, GameSession s)
        {
            int kind = r.ReadD();
            r.ReadD();
            int x = r.ReadD();
            int y = r.ReadD();
            int z = r.ReadD();
            WorldEventState w = s.Events;
            // Kind 0 keeps one marker per x and y by removing any marker at that spot before
            // adding the new one; kind 1 removes the marker there, and any other kind clears every
            // marker.
            if (kind == 0)
            {
                w.Radar.RemoveAll(p => p.x == x && p.y == y);
                w.Radar.Add((x, y, z));
            }
            else if (kind == 1)
            {
                w.Radar.RemoveAll(p => p.x == x && p.y == y);
            }
            else
            {
                w.Radar.Clear();
            }
            w.Raise();
        }

        public static void RedSky(PacketReader r, GameSession s)
        {
            // Math.Max enforces at least one second, so a value of 0 or -5 still gives a red sky
            // lasting one second from now.
            s.Events.RedSkyUntil = DateTime.UtcNow.AddSeconds(Math.Max(1, r.ReadD()));
            s.Events.Raise();
        }

        public static void SunRise(PacketReader r, GameSession s)
        {
            s.Events.Night = false;
            s.Events.Raise();
        }

        public static void SunSet(PacketReader r, GameSession s)
        {
            s.Events.Night = true;
            s.Events.Raise();
        }
    }
}
