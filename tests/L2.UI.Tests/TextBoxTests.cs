/*
 * Tests for TextBox driven through the Gui frame helper. Each test draws four boxes whose ids
 * carry a window prefix, queues clicks, typed text and keys, and checks the strings the Draw calls
 * return. A box gets the keyboard from a click or from Focus. Release with an id prefix takes it
 * back from the boxes under that prefix. The constructor runs one frame that calls Release before
 * each test.
 */
using System;
using L2.UI.Common;
using Xunit;

namespace L2.UI.Tests
{
    public class TextBoxTests
    {
        /// <summary>
        /// Each Draw call returns the box's new text, so the text must be stored back here to
        /// survive to the next frame.
        /// </summary>
        string _a = "", _b = "", _pw = "", _area = "";

        // Two boxes of one window and one of another, as the windows draw them.
        void Draw()
        {
            // The fourth argument caps the length, so this box keeps at most 5 characters.
            _a = TextBox.Draw(new UnityEngine.Rect(10, 10, 100, 18), "甲窗.名字", _a, 5);
            _b = TextBox.Draw(new UnityEngine.Rect(10, 40, 100, 18), "甲窗.数量", _b, 6, numeric: true);
            _pw = TextBox.Draw(new UnityEngine.Rect(10, 70, 100, 18), "乙窗.密码", _pw, 8, false, true);
            _area = TextBox.DrawArea(new UnityEngine.Rect(10, 100, 100, 60), "乙窗.内容", _area, 50);
        }

        public TextBoxTests() { Gui.Frame(() => TextBox.Release("")); }

        [Fact]
        public void Typing_GoesToTheClickedBox_UpToItsLength()
        {
            Gui.Frame(Draw);
            // y 19 lies inside the first box (10 to 28), so this click focuses 甲窗.名字.
            Gui.Do("click 50 19", Draw);
            // Six characters go into a limit of 5: 龙鳞ab炫 is kept, 章 is dropped, and the other box
            // stays empty.
            Gui.Do("type 龙鳞ab炫章", Draw);
            Assert.Equal(("龙鳞ab炫", ""), (_a, _b));
            Gui.Do("key Backspace", Draw);
            Assert.Equal("龙鳞ab", _a);
        }

        [Fact]
        public void NumericBox_KeepsOnlyDigits()
        {
            Gui.Frame(Draw);
            // y 49 lies inside the second box (40 to 58).
            Gui.Do("click 50 49", Draw);
            Gui.Do("type 1a2-3", Draw);
            Assert.Equal("123", _b);
        }

        [Fact]
        public void Focus_GivesTheKeyboardWithoutAClick_ReleaseTakesItBack()
        {
            TextBox.Focus("甲窗.数量");
            Gui.Frame(Draw);
            Gui.Do("type 7", Draw);
            Assert.Equal("7", _b);
            // Another window's prefix leaves the box its keyboard; its own prefix takes it.
            Gui.Frame(() => { Draw(); TextBox.Release("乙窗."); });
            Gui.Do("type 8", Draw);
            Gui.Frame(() => { Draw(); TextBox.Release("甲窗."); });
            Gui.Do("type 9", Draw);
            // 7 and 8 were kept. 9 was typed after Release("甲窗.") took the keyboard from 甲窗.数量.
            Assert.Equal("78", _b);
        }

        [Fact]
        public void ReleaseBeforeTheBoxIsDrawn_CancelsAPendingFocus()
        {
            TextBox.Focus("甲窗.名字");
            // Focus was only pending because the box had not been drawn yet, and this Release
            // clears it.
            TextBox.Release("甲窗.");
            Gui.Frame(Draw);
            Gui.Do("type x", Draw);
            Assert.Equal("", _a);
        }

        [Fact]
        public void PasswordBox_ShowsStars_ReturnsTheText()
        {
            Gui.Frame(Draw);
            Gui.Do("click 50 79", Draw);
            Gui.Do("type pw1", Draw);
            Assert.Equal("pw1", _pw);
            Assert.Contains("\"***\"", Gui.Dump());
            // The dump shows three stars in place of the text, although Draw returns the real
            // text.
            Assert.DoesNotContain("pw1", Gui.Dump());
        }

        [Fact]
        public void Area_TakesReturnAsANewLine()
        {
            Gui.Frame(Draw);
            Gui.Do("click 50 130", Draw);
            Gui.Do("type ab", Draw);
            Gui.Do("key Return", Draw);
            Gui.Do("type c", Draw);
            Assert.Equal("ab\nc", _area);
        }
    }
}
