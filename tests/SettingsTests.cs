/*
 * Tests the settings store, the settings form, the fee string kept in AppSettings and the hotkey
 * parsing. Each test that saves or loads settings first creates a SettingsHome, which points
 * CLIPSTOCK_HOME at a fresh temp folder and restores that variable and Theme.P on Dispose. The
 * form test drives real controls: it shows MainForm and SettingsForm, sets private controls by
 * reflection and clicks buttons found by their Lang.T text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    /// <summary>A fresh CLIPSTOCK_HOME and data folder for one test; Dispose puts back the old home and theme.</summary>
    sealed class SettingsHome : IDisposable
    {
        /// <summary>
        /// A data subfolder that already exists, so a test can point DataDir at it.
        /// </summary>
        public readonly string Data;
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the values from
        /// before the constructor changes the variable.
        /// </summary>
        readonly string oldHome = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
        readonly Palette oldTheme = Theme.P;

        public SettingsHome()
        {
            // The GUID in N format has no hyphens, and each instance gets its own folder.
            string home = Path.Combine(Path.GetTempPath(), "clipstock-sett-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(home, "data");
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", home);
        }

        public void Dispose()
        {
            // Restored because saving from the form applies the chosen theme to Theme.P, which is
            // process-wide. If the old home was null, setting null removes the variable again.
            Theme.P = oldTheme;
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", oldHome);
        }
    }

    public class SettingsFormTests
    {
        static T Field<T>(object o, string name)
        {
            // GetType().GetField with NonPublic finds only fields declared on the runtime type
            // itself, not private fields of base classes.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        static void Click(Control root, string text)
        {
            // Throws so a missing or hidden button fails the test instead of leaving the step
            // silently undone.
            if (!TryClick(root, text)) throw new InvalidOperationException("no button " + text);
        }

        static bool TryClick(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                // Visible is false while the form is not shown, which is why each test shows the
                // form before clicking. The first matching button in depth-first order wins;
                // OnClick is protected, so it is called by reflection to raise the Click handlers
                // without mouse input.
                if (c is DqButton && c.Text == text && c.Visible)
                {
                    typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { EventArgs.Empty });
                    return true;
                }
                if (TryClick(c, text)) return true;
            }
            return false;
        }

        [Fact]
        public void SaveWritesAndAppliesTheKeyAndThemeAndCloseChangesNothing()
        {
            using (var home = new SettingsHome())
            {
                var start = new AppSettings { FirstRunDone = true, DataDir = home.Data, StartWithWindows = false, ShowSaleTicker = false };
                // Saved before MainForm is created, so the window starts from these settings and
                // the folder from SettingsHome.
                SettingsStore.Save(start);
                var main = new MainForm();
                main.Show();   // the first show only creates the handle and runs Startup; the window stays in the tray
                try
                {
                    using (var f = new SettingsForm(main, "key"))
                    {
                        f.Show();
                        // The private controls are set directly, as if the user had chosen them.
                        Field<DqChoice>(f, "chKey").SelectedValue = "combo";
                        Field<HotkeyBox>(f, "hkMain").SetValue("Ctrl+Shift+V");
                        Field<DqChoice>(f, "chTheme").SelectedValue = "dark-blue";
                        // The button is found by its translated text, so this must be the same
                        // Lang.T text the form used.
                        Click(f, Lang.T("保存"));
                    }
                    AppSettings saved = SettingsStore.Load();
                    // With "combo" chosen, the saved list holds only the combo from hkMain, and
                    // the theme is both stored and applied.
                    Assert.Equal(new List<string> { "Ctrl+Shift+V" }, saved.Hotkeys);
                    Assert.Equal("dark-blue", saved.ThemeName);
                    Assert.Equal("dark-blue", Theme.P.Id);

                    using (var f = new SettingsForm(main, "view"))
                    {
                        f.Show();
                        Field<DqChoice>(f, "chTheme").SelectedValue = "light-pink";
                        // Closing discards the change: the light-pink choice reaches neither
                        // main.S nor the file.
                        Click(f, Lang.T("閉じる"));
                    }
                    Assert.Equal("dark-blue", main.S.ThemeName);
                    Assert.Equal("dark-blue", SettingsStore.Load().ThemeName);

                    // The rule chosen for auto format is renamed, then "none" is chosen and a rule added.
                    using (var f = new SettingsForm(main, "format"))
                    {
                        f.Show();
                        var auto = Field<ComboBox>(f, "cbAuto");
                        auto.SelectedIndex = 2;
                        Field<ListBox>(f, "lRules").SelectedIndex = 1;
                        Field<TextBox>(f, "tRuleName").Text = "renamed";
                        Click(f, Lang.T("保存"));
                        // The stored auto format follows the rename, so it holds the rule's name.
                        Assert.Equal("renamed", SettingsStore.Load().AutoFormat);
                        // The form stays open between the two saves; index 0 is stored as an empty
                        // string.
                        auto.SelectedIndex = 0;
                        // Adding a rule before saving must leave the stored empty choice as it is.
                        Click(f, Lang.T("追加"));
                        Click(f, Lang.T("保存"));
                        Assert.Equal("", SettingsStore.Load().AutoFormat);
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so the tray window is shut and disposed.
                    main.ExitApp();
                    main.Dispose();
                }
            }
        }
    }

    public class SettingsStoreTests
    {
        [Fact]
        public void SaveKeepsThePreviousFileAsBakAndLoadReadsItBack()
        {
            using (new SettingsHome())
            {
                var s = new AppSettings { ThemeName = "dark-pink", Hotkeys = new List<string> { "Insert", "mouse:XButton2" } };
                SettingsStore.Save(s);
                s.ThemeName = "famicom";
                // The second save must move the first file's content to .bak, which is why
                // dark-pink is searched for there.
                SettingsStore.Save(s);
                AppSettings back = SettingsStore.Load();
                Assert.Equal("famicom", back.ThemeName);
                Assert.Equal(new List<string> { "Insert", "mouse:XButton2" }, back.Hotkeys);
                Assert.Contains("dark-pink", File.ReadAllText(SettingsStore.PathOf + ".bak"));
            }
        }

        [Theory]
        [InlineData("\0\0\0\0")]   // zeros left by a crash mid-write
        [InlineData("")]           // empty file
        public void AnUnreadableFileFallsBackToTheBak(string broken)
        {
            using (new SettingsHome())
            {
                var s = new AppSettings { ThemeName = "dark-pink" };
                SettingsStore.Save(s);
                // Two saves leave a readable .bak before the main file is overwritten with the
                // broken content.
                SettingsStore.Save(s);
                File.WriteAllText(SettingsStore.PathOf, broken);
                Assert.Equal("dark-pink", SettingsStore.Load().ThemeName);
            }
        }

        [Fact]
        public void NoReadableFileGivesDefaultsAndAMissingKeyListGivesAnEmptyOne()
        {
            using (new SettingsHome())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.PathOf));
                // No save was made here, so there is no .bak, and unreadable text gives the
                // defaults.
                File.WriteAllText(SettingsStore.PathOf, "not json");
                AppSettings d = SettingsStore.Load();
                Assert.Equal("light-blue", d.ThemeName);
                Assert.Equal(new List<string> { "double:Ctrl" }, d.Hotkeys);

                // A null list gives an empty list rather than the default one, while the other
                // fields are still read.
                File.WriteAllText(SettingsStore.PathOf, "{\"Hotkeys\": null, \"ThemeName\": \"dark-blue\"}");
                AppSettings n = SettingsStore.Load();
                Assert.Equal("dark-blue", n.ThemeName);
                Assert.Empty(n.Hotkeys);
            }
        }
    }

    public class FeeTests
    {
        /// <summary>
        /// Spaces around codes and values are trimmed, the first entry of a code wins, codes match
        /// case-sensitively (usd is not USD), and a code not found or an empty string gives "0".
        /// </summary>
        [Theory]
        [InlineData(" USD = 0.35 ;JPY=1", "USD", "0.35")]
        [InlineData("USD=1;USD=2", "USD", "1")]
        [InlineData("usd=1", "USD", "0")]
        [InlineData("", "SGD", "0")]
        public void GetFeeReadsTheFirstEntryOfTheCode(string fees, string code, string fee)
        {
            Assert.Equal(fee, new AppSettings { RateFees = fees }.GetFee(code));
        }

        /// <summary>
        /// A zero or empty fee removes the code, a new code is appended at the end, duplicates of
        /// the code collapse into one entry, and entries with no '=' or no code are dropped; null
        /// with an empty fee gives "".
        /// </summary>
        [Theory]
        [InlineData("JPY=0.45;USD=0.35", "USD", "0", "JPY=0.45")]
        [InlineData("JPY=0.45", "USD", "1.2", "JPY=0.45;USD=1.2")]
        [InlineData("USD=1;junk;=2;USD=2", "USD", "3", "USD=3")]
        [InlineData(null, "SGD", "", "")]
        public void SetFeeReplacesTheCodeAndDropsZero(string fees, string code, string fee, string after)
        {
            var s = new AppSettings { RateFees = fees };
            s.SetFee(code, fee);
            Assert.Equal(after, s.RateFees);
        }
    }

    public class HotkeyTests
    {
        [Fact]
        public void ApplyReportsKeysItCannotRegisterAndSkipsDoubleTapsAndMouseButtons()
        {
            // The form's handle is the window the hotkeys are registered to.
            using (var f = new Form())
            using (var hk = new HotkeyManager(f.Handle))
            {
                var keys = new List<string> { "double:Ctrl", "mouse:XButton1", "Ctrl+NoSuchKey", "Ctrl+Shift+F11" };
                var extra = new Dictionary<string, string> { { "concat", "Ctrl+Shift+F11" }, { "fifo", "" } };
                // Double taps and mouse buttons are neither registered nor reported, and the
                // unknown key name is reported. Ctrl+Shift+F11 is given both in keys and as the
                // concat extra and appears once in the result; the empty fifo entry is not
                // reported.
                Assert.Equal(new List<string> { "Ctrl+NoSuchKey", "Ctrl+Shift+F11" }, hk.Apply(keys, extra));
            }
        }

        /// <summary>
        /// Modifiers use the RegisterHotKey flags Alt 1, Ctrl 2, Shift 4 and Win 8, so Ctrl+Shift
        /// gives 6 and Win+Control gives 0xA. Names match in any case, spaces around + are allowed,
        /// and Control is accepted like Ctrl.
        /// </summary>
        [Theory]
        [InlineData("Ctrl+Shift+V", 0x6u, 0x56u)]
        [InlineData("alt + F4", 0x1u, 0x73u)]
        [InlineData("Win+Control+Space", 0xAu, 0x20u)]
        [InlineData("Insert", 0x0u, 0x2Du)]
        public void ParseComboGivesRegisterHotKeyModifiersAndKey(string combo, uint mods, uint vk)
        {
            uint m, v;
            Assert.True(HotkeyManager.ParseCombo(combo, out m, out v));
            Assert.Equal(mods, m);
            Assert.Equal(vk, v);
        }

        /// <summary>
        /// A combo of modifiers only, an unknown key name and an empty string are all refused.
        /// </summary>
        [Theory]
        [InlineData("Ctrl+Shift")]
        [InlineData("Ctrl+NoSuchKey")]
        [InlineData("")]
        public void ParseComboRefusesWhatHasNoKey(string combo)
        {
            uint m, v;
            Assert.False(HotkeyManager.ParseCombo(combo, out m, out v));
        }

        /// <summary>
        /// Keys values equal the Windows virtual-key codes, so masking with KeyCode gives the vk
        /// that ParseCombo must return; digit keys keep their enum name, such as D1.
        /// </summary>
        [Theory]
        [InlineData(Keys.Control | Keys.Shift | Keys.V, "Ctrl+Shift+V")]
        [InlineData(Keys.Alt | Keys.D1, "Alt+D1")]
        [InlineData(Keys.Insert, "Insert")]
        public void WhatTheKeyBoxRecordsParsesBackToTheSameKey(Keys keys, string text)
        {
            string s = HotkeyManager.FromKeyEvent(new KeyEventArgs(keys));
            Assert.Equal(text, s);
            uint m, v;
            Assert.True(HotkeyManager.ParseCombo(s, out m, out v));
            Assert.Equal((uint)(keys & Keys.KeyCode), v);
        }

        [Fact]
        public void ALoneModifierIsNotAKey()
        {
            // Pressing Shift alone gives null, so the key box never records a bare modifier.
            Assert.Null(HotkeyManager.FromKeyEvent(new KeyEventArgs(Keys.ShiftKey | Keys.Shift)));
        }

        /// <summary>
        /// Double taps and mouse buttons get display text of their own, while a plain combo is
        /// shown as it is written.
        /// </summary>
        [Theory]
        [InlineData("double:Shift", "Shift ×2連打")]
        [InlineData("mouse:XButton1", "マウス 戻るボタン")]
        [InlineData("mouse:XButton2", "マウス 進むボタン")]
        [InlineData("Ctrl+Insert", "Ctrl+Insert")]
        public void DescribeNamesEachKind(string key, string text)
        {
            Assert.Equal(text, HotkeyManager.Describe(key));
        }
    }
}
