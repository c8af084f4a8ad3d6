/*
 * Tests for placement read from system/uiconfig.ini. A [Window] section anchors a window on the
 * screen. A [Window.element] section anchors an element inside its window, or beside the element
 * named by Rel. Each test writes its ini into a TempClientData folder and asks L2Gui for
 * rectangles. Hidden, unknown and mutually relative elements give Rect.zero.
 */
using L2.UI.Common;
using UnityEngine;
using Xunit;

namespace L2.UI.Tests
{
    public class UiLayoutTests
    {
        /// <summary>
        /// The tests show the corner numbers: 9 is bottom-right, 3 top-right, 7 bottom-left and 1
        /// top-left. Rp picks the point on the parent and Ap the point on the element.
        /// </summary>
        const string Ini =
            "; the test window\n" +
            "[TestWnd]\nRp=9\nAp=9\nX=-10\nY=-20\nW=200\nH=100\n" +
            "[TestWnd.btnOk]\nRp=3\nAp=3\nX=-4\nY=6\nW=20\nH=10\nTex=Button.Ok, Button.Ok_Down\n" +
            "[TestWnd.txtUnder]\nRel=btnOk\nRp=7\nAp=1\nY=2\nW=30\nH=12\n" +
            "[TestWnd.gone]\nW=5\nH=5\nHide=1\n" +
            "[TestWnd.loopA]\nRel=loopB\nW=5\nH=5\n[TestWnd.loopB]\nRel=loopA\nW=5\nH=5\n";

        [Fact]
        public void WindowAndElements_ArePlacedByTheirAnchors()
        {
            using var d = new TempClientData();
            d.Write("system/uiconfig.ini", Ini);
            L2Gui.S = 1f;
            // Bottom-right corner 10 px in from the screen's right and 20 up from its bottom.
            Rect win = L2Gui.TopPos("TestWnd", 200, 100, new Rect(1, 2, 3, 4));
            // On the 1280×720 screen, x = 1280 − 10 − 200 = 1070 and y = 720 − 20 − 100 = 600. The
            // default rect passed in is ignored because the ini has the window.
            Assert.Equal(new Rect(1280 - 10 - 200, 720 - 20 - 100, 200, 100), win);
            Assert.Equal(new Vector2(200, 100), L2Gui.TopSize("TestWnd", new Vector2(1, 1)));
            Rect ok = L2Gui.L("TestWnd", "btnOk", win);
            Assert.Equal(new Rect(win.xMax - 4 - 20, win.y + 6, 20, 10), ok);
            // The top-left (Ap=1) of txtUnder sits at the bottom-left (Rp=7) of btnOk, plus Y=2.
            Assert.Equal(new Rect(ok.x, ok.yMax + 2, 30, 12), L2Gui.L("TestWnd", "txtUnder", win));
            Assert.Equal(new[] { "Button.Ok", "Button.Ok_Down" }, UiLayout.Get("TestWnd", "btnOk").Tex);
        }

        [Fact]
        public void HiddenMissingOrLoopingElements_GiveAZeroRect()
        {
            using var d = new TempClientData();
            d.Write("system/uiconfig.ini", Ini);
            var win = new Rect(0, 0, 200, 100);
            Assert.Equal(Rect.zero, L2Gui.L("TestWnd", "gone", win));
            Assert.Equal(Rect.zero, L2Gui.L("TestWnd", "nothing", win));
            // loopA and loopB each name the other in Rel, so neither can be placed.
            Assert.Equal(Rect.zero, L2Gui.L("TestWnd", "loopA", win));
            // The downloaded file wins whole: the shipped layout's entries are not read beside it.
            Assert.Equal(Rect.zero, L2Gui.L("StatusWnd", "HPBar", win));
        }

        [Fact]
        public void WithoutTheIni_TheShippedOneIsReadAndOtherWindowsKeepTheirDefaults()
        {
            using var d = new TempClientData();
            var def = new Rect(8, 60, 338, 423);
            Assert.Equal(def, L2Gui.TopPos("TestWnd", 338, 423, def));
            Assert.Equal(new Vector2(338, 423), L2Gui.TopSize("TestWnd", new Vector2(338, 423)));
            // With no ini written, the shipped layout is read. It has no TestWnd, so Place gives
            // null and TopPos the default, but it does have StatusWnd.HPBar.
            Assert.Null(UiLayout.Place("TestWnd", "btnOk", 200, 100));
            Assert.NotNull(UiLayout.Place("StatusWnd", "HPBar", 179, 80));
        }
    }
}
