/*
 * Drives the launcher's real forms in-process and checks what a player would see: which game cards
 * appear, which tab is active, what message boxes return, and how the detail dialog reacts to
 * clicks and file drops. Each test writes a games.json catalog and sometimes a fake exe into the
 * test binaries' folder, so parallel runs are disabled for the whole assembly. Helpers walk the
 * control tree, pick out cards by their GameItem tag, and raise protected click and drop handlers
 * through reflection. Modal DarkMessageBox prompts are answered by a WinForms timer that the test
 * starts before the action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BraleVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    // Chạy dưới màn hình X (xvfb-run): các form thật của Launcher, bấm như người chơi.
    public class LauncherUiTests : IDisposable
    {
        /// <summary>
        /// The catalog and the fake exe sit beside the test binaries, which is where these tests
        /// expect MainForm and GameDetector to look.
        /// </summary>
        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string CatalogPath = Path.Combine(BaseDir, "games.json");
        private static readonly string FoundExe = Path.Combine(BaseDir, "T102FoundGame.exe");

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, so tests that never create the
            // exe still clean up quietly.
            File.Delete(FoundExe);
        }

        private static void WriteCatalog(params string[] names)
        {
            // Names are pasted into the JSON without escaping, so they must not contain quotes or
            // backslashes. For example, WriteCatalog("A") writes
            // [{"id":"A","name":"A","version":"1.0","team":"Team 102","exe_names":["A.exe"]}].
            File.WriteAllText(CatalogPath, "[" + string.Join(",", names.Select(n =>
                "{\"id\":\"" + n + "\",\"name\":\"" + n + "\",\"version\":\"1.0\",\"team\":\"Team 102\",\"exe_names\":[\"" + n + ".exe\"]}")) + "]");
        }

        /// <summary>
        /// Depth-first and pre-order: each control is yielded before its children, so results
        /// follow the order of each Controls collection.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in All(c)) yield return child;
            }
        }

        private static List<string> CardNames(Form form)
        {
            // A control counts as a game card only if its Tag holds a GameItem, and the names come
            // back in tree order.
            return All(form).Where(c => c.Tag is GameItem).Select(c => ((GameItem)c.Tag).name).ToList();
        }

        private static void Click(Control control)
        {
            // OnClick is protected, so it is called through reflection. This raises Click on
            // controls such as NavTabItem that have no PerformClick, and it does not need the form
            // to be shown.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        // Bấm nút có chữ buttonText trong DarkMessageBox kế tiếp; timer dừng khi đã bấm.
        private static System.Windows.Forms.Timer ClickInNextMessageBox(string buttonText)
        {
            // The 50 ms ticks run on the UI thread, including inside a modal dialog's message
            // loop, so the handler can answer a box that is blocking the code under test.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // While no visible box exists, the tick returns early and the timer keeps polling.
                Form box = Application.OpenForms.OfType<DarkMessageBox>().FirstOrDefault(f => f.Visible);
                if (box == null) return;
                // The timer stops before the click, so later ticks cannot answer another box. A
                // disabled timer afterwards also tells the test that a box was shown and answered.
                // First throws if no button has exactly this text.
                timer.Stop();
                All(box).OfType<Button>().First(b => b.Text == buttonText).PerformClick();
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void MainWindowListsTheCatalogAndTabsFilterIt()
        {
            WriteCatalog("T102FoundGame", "T102MissingGame");
            // Only the first game's exe exists, which gives the "found" tab something to keep and
            // something to drop.
            File.WriteAllText(FoundExe, "exe");

            using (MainForm form = new MainForm())
            {
                // With no tab chosen yet, the library lists every catalog game, found or not, in
                // catalog order.
                Assert.Equal(new[] { "T102FoundGame", "T102MissingGame" }, CardNames(form));

                NavTabItem[] tabs = All(form).OfType<NavTabItem>().ToArray();
                // Single requires exactly one tab with each key.
                Click(tabs.Single(t => t.TabKey == "found"));
                Assert.Equal(new[] { "T102FoundGame" }, CardNames(form));
                Assert.Equal(new[] { "found" }, tabs.Where(t => t.IsActive).Select(t => t.TabKey));

                Click(tabs.Single(t => t.TabKey == "patched"));
                // Nothing has been installed, so the "patched" tab shows no cards.
                Assert.Empty(CardNames(form));
            }
        }

        [Fact]
        public void ReloadRereadsAChangedCatalog()
        {
            WriteCatalog("T102First");
            using (MainForm form = new MainForm())
            {
                // The catalog changes after the form is built, so the second game can only appear
                // through the reload button.
                WriteCatalog("T102First", "T102Second");
                Click(All(form).OfType<ReloadButton>().Single());
                Assert.Equal(new[] { "T102First", "T102Second" }, CardNames(form));
            }
        }

        [Fact]
        public void BrokenCatalogIsSaidAndLeavesAnEmptyLibrary()
        {
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(CatalogPath, "[ { \"id\": ");
            // The timer starts before the constructor. The later assertion that it is disabled
            // means the error box must be shown and answered while the form is being built.
            System.Windows.Forms.Timer clicker = ClickInNextMessageBox("OK");
            using (MainForm form = new MainForm())
            {
                Assert.False(clicker.Enabled);
                Assert.Empty(CardNames(form));
            }
        }

        [Fact]
        public void DarkMessageBoxReturnsTheButtonClicked()
        {
            // The label given is the second of the two buttons, which this YesNo box is expected
            // to map to DialogResult.No.
            ClickInNextMessageBox("HỦY BỎ");
            DialogResult result = DarkMessageBox.ShowCustom(null, "Hoàn tác?", "Xác Nhận", "HOÀN TÁC GỐC", "HỦY BỎ", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            Assert.Equal(DialogResult.No, result);
        }

        [Fact]
        public void ImageLoaderGivesThePlaceholderThenCallsBackWithThePicture()
        {
            // A unique temp file name keeps runs from sharing a cover image.
            string path = Path.Combine(Path.GetTempPath(), "t102-cover-" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap bmp = new Bitmap(7, 5)) bmp.Save(path);
            ManualResetEvent loaded = new ManualResetEvent(false);

            Image first = ImageLoader.GetOrLoadImage(path, "Cover Test", () => loaded.Set());
            // The first call hands back a placeholder rather than the 7×5 picture, which is still
            // loading.
            Assert.NotEqual(new Size(7, 5), first.Size);
            // The callback fires once loading finishes. The 5 s wait bounds the test.
            Assert.True(loaded.WaitOne(5000));
            // After the callback, a call without a callback returns the real 7×5 picture.
            Assert.Equal(new Size(7, 5), ImageLoader.GetOrLoadImage(path, "Cover Test", null).Size);
            File.Delete(path);
        }
        [Fact]
        public void DroppingTheGameFileOnTheDetailDialogLocatesIt()
        {
            string gameDir = Path.Combine(Path.GetTempPath(), "t102-drop-" + Guid.NewGuid().ToString("N"));
            string exe = Path.Combine(gameDir, "T102DropGame.exe");
            Directory.CreateDirectory(gameDir);
            File.WriteAllText(exe, "exe");
            GameItem game = new GameItem { id = "drop", name = "T102DropGame", exe_names = new[] { "T102DropGame.exe" } };
            int statusChanges = 0;

            using (GameDetailDialog dialog = new GameDetailDialog(game, () => statusChanges++))
            {
                System.Windows.Forms.Timer clicker = ClickInNextMessageBox("OK");
                // The drop carries a single exe path in FileDrop format, the shape Explorer gives
                // for a dropped file.
                DragEventArgs drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { exe }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(dialog, new object[] { drop });

                // A confirmation box must have appeared and been answered during the drop.
                Assert.False(clicker.Enabled);
                // The status callback runs exactly once for a successful locate.
                Assert.Equal(1, statusChanges);
                Assert.Equal(exe, game.DetectedExePath);
                // The dialog's only TextBox shows the game folder, not the exe path.
                Assert.Equal(gameDir, All(dialog).OfType<TextBox>().Single().Text);
            }
            Directory.Delete(gameDir, true);
        }

        [Fact]
        public void InstallWithoutAPatchFolderIsRefused()
        {
            File.WriteAllText(FoundExe, "exe");
            GameItem game = new GameItem { id = "t102-no-patch", name = "T102FoundGame", exe_names = new[] { "T102FoundGame.exe" } };
            // ScanAllGames should find the fake exe in the base folder, so the install button
            // works on a detected game.
            GameDetector.ScanAllGames(new List<GameItem> { game });

            using (GameDetailDialog dialog = new GameDetailDialog(game, null))
            {
                System.Windows.Forms.Timer clicker = ClickInNextMessageBox("OK");
                Click(All(dialog).OfType<Button>().First(b => b.Text.Contains("CÀI ĐẶT")));
                // Installing with no patch folder must show a box, and the two checks below
                // confirm nothing was marked or created.
                Assert.False(clicker.Enabled);
            }
            Assert.False(game.IsPatched);
            Assert.False(Directory.Exists(Path.Combine(BaseDir, "patches", game.id)));
        }

        [Fact]
        public void StartWritesUnhandledUiExceptionsToErrorLog()
        {
            WriteCatalog("T102First");
            // The log is expected in the current directory, not in the binaries' folder.
            string log = Path.Combine(Environment.CurrentDirectory, "error.log");
            File.Delete(log);
            // Once the main window runs, its next paint throws; once the log is written, quit.
            bool crashing = false;
            // The timer is created on this thread before the entry point runs, so it ticks inside
            // the application's own message loop.
            System.Windows.Forms.Timer crasher = new System.Windows.Forms.Timer { Interval = 100 };
            crasher.Tick += (s, e) =>
            {
                Form main = Application.OpenForms.OfType<MainForm>().Single();
                if (File.Exists(log))
                {
                    crasher.Stop();
                    // Exiting ends Application.Run, so the entry point returns and the assertion
                    // can read the log.
                    Application.Exit();
                }
                else if (!crashing)
                {
                    crashing = true;
                    // The first tick only arms a throwing Paint handler and forces a repaint.
                    // Later ticks wait for the handler to write error.log.
                    main.Paint += (ps, pe) => { throw new InvalidOperationException("t102-ui-crash"); };
                    main.Invalidate();
                }
            };
            crasher.Start();

            // The launcher's Main runs synchronously on this thread. It returns only after the
            // crasher calls Application.Exit.
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            // Checks the "[UI]: " prefix that the handler adds before the exception's type and
            // message.
            Assert.Contains("[UI]: System.InvalidOperationException: t102-ui-crash", File.ReadAllText(log));
            File.Delete(log);
        }
    }
}
