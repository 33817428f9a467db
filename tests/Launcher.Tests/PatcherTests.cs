/*
 * Tests patch install, rollback, exe detection and game launch against throwaway folders under the
 * temp directory. Each test instance gets its own uniquely named folder, which the constructor
 * creates and Dispose removes. Write builds files and any parent folders, and Detect fills the
 * detected folder and exe the same way the UI does. PatcherEngine then works on those paths, and
 * the tests check file contents, the backup folder, IsPatched and the error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BraleVex;
using Xunit;

namespace Launcher.Tests
{
    public class PatcherTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "t102-" + Guid.NewGuid().ToString("N"));

        public PatcherTests() { Directory.CreateDirectory(_dir); }

        /// <summary>
        /// Any failure to delete is ignored, so cleanup never fails a test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        // Nhận diện game như GameDetailDialog.SetGamePath.
        private GameItem Detect(string folder)
        {
            GameItem game = new GameItem { id = "demo-game", name = "Demo Game", version = "1.0", exe_names = new[] { "DemoGame.exe" } };
            // When no exe is found, GetDirectoryName(null) returns null, leaving both detected
            // paths null.
            string exe = GameDetector.ValidateAndFindExe(Path.Combine(_dir, folder), game);
            game.DetectedGameDir = Path.GetDirectoryName(exe);
            game.DetectedExePath = exe;
            return game;
        }

        [Fact]
        public void InstallThenRollbackRestoresTheGameFolder()
        {
            Write("game/DemoGame.exe", "exe");
            Write("game/data.txt", "original");
            Write("patch/data.txt", "viet");
            Write("patch/new.txt", "added");
            Write("patch/Data/lang.txt", "nested");
            GameItem game = Detect("game");
            string gameDir = game.DetectedGameDir;
            List<int> progress = new List<int>();

            string err;
            // Passing err as the assertion message shows the engine's reason if install fails.
            Assert.True(PatcherEngine.ApplyPatchFromFolder(gameDir, Path.Combine(_dir, "patch"), game, (pct, msg) => progress.Add(pct), out err), err);
            Assert.Equal("viet", File.ReadAllText(Path.Combine(gameDir, "data.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(gameDir, "new.txt")));
            Assert.Equal("nested", File.ReadAllText(Path.Combine(gameDir, "Data", "lang.txt")));
            Assert.True(game.IsPatched);
            // The last progress report must be 100.
            Assert.Equal(100, progress[progress.Count - 1]);
            // Cài lại lần nữa: bản sao lưu vẫn là bản gốc.
            Assert.True(PatcherEngine.ApplyPatchFromFolder(gameDir, Path.Combine(_dir, "patch"), game, null, out err), err);

            // Rollback must bring back the overwritten file, remove the files the patch added
            // (including the nested one), delete the backup folder and clear IsPatched.
            Assert.True(PatcherEngine.RollbackGame(gameDir, out err), err);
            Assert.Equal("original", File.ReadAllText(Path.Combine(gameDir, "data.txt")));
            Assert.False(File.Exists(Path.Combine(gameDir, "new.txt")));
            Assert.False(File.Exists(Path.Combine(gameDir, "Data", "lang.txt")));
            Assert.False(Directory.Exists(Path.Combine(gameDir, PatcherEngine.BackupFolderName)));
            Assert.False(game.IsPatched);
        }

        [Fact]
        public void InstallIsRefusedWhileTheGameRunsOrItsFolderCannotBeWritten()
        {
            Write("game/DemoGame.exe", "exe");
            string patch = Path.GetDirectoryName(Write("patch/data.txt", "viet"));
            GameItem game = Detect("game");
            string err;

            // A process of the game's exe name is running: this test host itself.
            game.exe_names = new[] { Process.GetCurrentProcess().ProcessName + ".exe" };
            // The running-process check must happen before any backup is made, which the
            // backup-folder assertion confirms.
            Assert.False(PatcherEngine.ApplyPatchFromFolder(game.DetectedGameDir, patch, game, null, out err));
            Assert.Contains("đang chạy", err);
            Assert.False(Directory.Exists(Path.Combine(game.DetectedGameDir, PatcherEngine.BackupFolderName)));

            game.exe_names = new[] { "DemoGame.exe" };
            string gone = Path.Combine(_dir, "gone");
            // A game folder that does not exist is refused and is not created.
            Assert.False(PatcherEngine.ApplyPatchFromFolder(gone, patch, game, null, out err));
            Assert.Contains("không tồn tại", err);
            Assert.False(Directory.Exists(gone));
        }

        [Fact]
        public void RollbackWithoutBackupSaysSo()
        {
            string err;
            // The fresh temp folder has no backup, and the error names the backup folder being
            // looked for.
            Assert.False(PatcherEngine.RollbackGame(_dir, out err));
            Assert.Contains(PatcherEngine.BackupFolderName, err);
        }

        [Fact]
        public void ValidateAndFindExeAcceptsTheFolderOrOneLevelBelow()
        {
            string exe = Write("Games/Demo/DemoGame.exe", "exe");
            string gameDir = Path.GetDirectoryName(exe);
            GameItem game = new GameItem { exe_names = new[] { "DemoGame.exe" } };

            // The exe is accepted in the given folder itself.
            Assert.Equal(exe, GameDetector.ValidateAndFindExe(gameDir, game));
            // It is also accepted one level below: Games contains Demo, which holds the exe.
            Assert.Equal(exe, GameDetector.ValidateAndFindExe(Path.Combine(_dir, "Games"), game));
            // Two levels below (_dir, Games, Demo) is too deep and gives null.
            Assert.Null(GameDetector.ValidateAndFindExe(_dir, game));

            game.exe_names = new[] { "DEMOGAME.exe" };
            // Name matching ignores case.
            Assert.Equal(exe, GameDetector.ValidateAndFindExe(gameDir, game));
            game.exe_names = new[] { "Demo*" };
            // exe names may be wildcard patterns.
            Assert.Equal(exe, GameDetector.ValidateAndFindExe(gameDir, game));
        }

        [Fact]
        public void LaunchGameStartsTheGameInItsFolder()
        {
            // Walks up parent folders from the binaries until one contains a "stubs" directory.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string log = Path.Combine(_dir, "ran.log");

            // The stub is expected to write ran.log into its working folder, so finding it in _dir
            // shows that the launch used that folder.
            PatcherEngine.LaunchGame(Path.Combine(root, "stubs", "DemoGame", "DemoGame.exe"), _dir);
            // Polls up to 50 × 100 ms = 5 s for the process to start and write.
            for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.True(File.Exists(log));
        }
    }
}
