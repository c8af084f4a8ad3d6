using System;
using L2.State.Friends;
using L2.UI.Common;
using L2.UI.Windows;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace L2.UI.Tests
{
    public class WindowDragTests
    {
        // The friends window places itself through L2Gui.Place, whose bar is its top 34 px.
        readonly FriendWnd _wnd = new FriendWnd { Open = true };
        readonly FriendState _st = new FriendState();
        void Draw() => _wnd.Draw(_st);

        public WindowDragTests()
        {
            Gui.Frame(Draw);
            // Earlier tests may have moved it: drag it back to its default place (x 380, y 60).
            Rect r = _wnd.ScreenRect;
            if (r.x != 380 || r.y != 60) Gui.Do($"drag {r.x + 40} {r.y + 10} {380 + 40} {60 + 10}", Draw);
        }

        [Fact]
        public void DraggingTheTitleBar_MovesTheWindow_AndItStaysThere()
        {
            Assert.Equal(new Rect(380, 60, 240, 330), _wnd.ScreenRect);
            Gui.Do("drag 420 70 520 120", Draw);
            Assert.Equal(new Rect(480, 110, 240, 330), _wnd.ScreenRect);
            Gui.Frame(Draw);
            Assert.Equal(new Rect(480, 110, 240, 330), _wnd.ScreenRect);
            // A drag that starts below the bar leaves it where it is.
            Gui.Do("drag 520 300 600 350", Draw);
            Assert.Equal(new Rect(480, 110, 240, 330), _wnd.ScreenRect);
        }

        [Fact]
        public void Cancel_StopsTheDragInProgress()
        {
            Assert.True(GuiHost.Command("drag 420 70 520 120"));
            // Frames until the first of the five moves (20, 10) lands, then the cancel: the rest
            // move nothing.
            for (int i = 0; i < 20 && _wnd.ScreenRect.x == 380; i++) Gui.Frame(Draw);
            Assert.Equal(new Rect(400, 70, 240, 330), _wnd.ScreenRect);
            WindowDrag.Cancel();
            while (!GuiHost.Idle) Gui.Frame(Draw);
            Assert.Equal(new Rect(400, 70, 240, 330), _wnd.ScreenRect);
        }
    }
}
