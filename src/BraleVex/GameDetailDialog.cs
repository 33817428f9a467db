/*
 * A Windows Forms dialog shows one game's details and lets the user link it to a folder on disk,
 * apply a patch from a local folder, launch the game or roll the patch back. A static detector
 * finds the game's executable. A folder from the picker or from drag-and-drop goes through
 * SetGamePath, which asks GameDetector.ValidateAndFindExe for an executable and, on a match,
 * writes DetectedGameDir and DetectedExePath onto the shared GameItem. After each successful
 * change, UpdateUIState refreshes the labels and button states, and the optional onStatusChanged
 * callback lets the owner refresh too. ScanAllGames tries the app folder, then its parent, then
 * one level of subfolders under a fixed list of roots, with all matching done by
 * FindExeInDirectory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BraleVex
{
    public class GameDetailDialog : Form
    {
        /// <summary>
        /// This is the caller's own object: detection results are written into it, so the owner
        /// sees them once the callback fires.
        /// </summary>
        private readonly GameItem _game;
        /// <summary>
        /// May be null; every call site checks before invoking it.
        /// </summary>
        private readonly Action _onStatusChanged;
        private PictureBox _pbCover;
        private Label _lblTitle;
        private Label _lblMeta;
        private Label _lblDesc;
        private Label _lblPathHeader;
        private TextBox _txtPath;
        private Button _btnBrowse;
        private ProgressBar _progressBar;
        private Label _lblStatus;
        private Button _btnInstall;
        private Button _btnPlay;
        private Button _btnRollback;
        private Button _btnClose;

        private readonly Color BgColor = Color.FromArgb(14, 18, 26);
        private readonly Color CardBg = Color.FromArgb(20, 26, 38);
        private readonly Color AccentTeal = Color.FromArgb(0, 210, 196);
        private readonly Color AccentOrange = Color.FromArgb(234, 72, 40);
        private readonly Color TextPrimary = Color.FromArgb(240, 246, 252);
        private readonly Color TextMuted = Color.FromArgb(140, 155, 175);
        private readonly Color BorderColor = Color.FromArgb(35, 45, 62);

        public GameDetailDialog(GameItem game, Action onStatusChanged)
        {
            _game = game;
            _onStatusChanged = onStatusChanged;
            // InitializeComponent must run first because UpdateUIState writes to the controls it
            // creates; in the other order those fields are still null and it throws.
            InitializeComponent();
            UpdateUIState();
        }

        /// <summary>
        /// Places every control at fixed pixel positions inside a fixed-size dialog. The cover
        /// loader is handed a callback that re-reads the image. BeginInvoke needs a created,
        /// undisposed handle, hence the guard, and it moves the assignment onto the UI thread. The
        /// second lookup passes null, so it registers no further callback.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = _game.name + " — Chi Tiết Cài Đặt Việt Hóa";
            this.Size = new Size(680, 560);
            this.MinimumSize = new Size(640, 520);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = BgColor;
            this.ForeColor = TextPrimary;
            this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            this.AllowDrop = true;

            // Drag and Drop Handlers
            this.DragEnter += new DragEventHandler(GameDetailDialog_DragEnter);
            this.DragDrop += new DragEventHandler(GameDetailDialog_DragDrop);

            // Top Cover image PictureBox
            _pbCover = new PictureBox
            {
                Location = new Point(20, 20),
                Size = new Size(624, 160),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(10, 14, 20)
            };
            _pbCover.Image = ImageLoader.GetOrLoadImage(_game.image_url, _game.name, () =>
            {
                if (this.IsHandleCreated && !this.IsDisposed)
                {
                    this.BeginInvoke((MethodInvoker)delegate
                    {
                        _pbCover.Image = ImageLoader.GetOrLoadImage(_game.image_url, _game.name, null);
                        _pbCover.Invalidate();
                    });
                }
            });

            // Title and meta
            _lblTitle = new Label
            {
                Text = _game.name,
                Location = new Point(20, 195),
                Size = new Size(624, 30),
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                ForeColor = Color.White
            };

            _lblMeta = new Label
            {
                Text = $"Nhóm dịch: {_game.team}   •   Phiên bản: v{_game.version}   •   Engine: {_game.patch_type}",
                Location = new Point(22, 228),
                Size = new Size(620, 22),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                ForeColor = AccentTeal
            };

            _lblDesc = new Label
            {
                Text = _game.description ?? "Bản dịch tiếng Việt độc quyền chuẩn hóa bởi Team 102.",
                Location = new Point(22, 255),
                Size = new Size(620, 40),
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = TextMuted
            };

            // Path header
            _lblPathHeader = new Label
            {
                Text = "📁 Đường dẫn thư mục game trên máy tính:",
                Location = new Point(22, 305),
                Size = new Size(400, 20),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.White
            };

            _txtPath = new TextBox
            {
                Location = new Point(22, 330),
                Size = new Size(470, 30),
                ReadOnly = true,
                BackColor = Color.FromArgb(22, 28, 40),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.5f)
            };

            _btnBrowse = new Button
            {
                Text = "📂 Chọn Thư Mục...",
                Location = new Point(502, 328),
                Size = new Size(142, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(32, 42, 60),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnBrowse.FlatAppearance.BorderColor = BorderColor;
            _btnBrowse.Click += new EventHandler(BtnBrowse_Click);

            // Progress group
            _progressBar = new ProgressBar
            {
                Location = new Point(22, 375),
                Size = new Size(622, 14),
                Visible = false
            };

            _lblStatus = new Label
            {
                Text = "Sẵn sàng.",
                Location = new Point(22, 395),
                Size = new Size(622, 30),
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                ForeColor = TextMuted
            };

            // Buttons
            _btnInstall = new Button
            {
                Text = "⚡ CÀI ĐẶT VIỆT HÓA (1-CLICK)",
                Location = new Point(22, 440),
                Size = new Size(240, 48),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = AccentOrange,
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnInstall.FlatAppearance.BorderSize = 0;
            _btnInstall.Click += new EventHandler(BtnInstall_Click);

            _btnPlay = new Button
            {
                Text = "🎮 VÀO GAME",
                Location = new Point(272, 440),
                Size = new Size(130, 48),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 167, 69),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnPlay.FlatAppearance.BorderSize = 0;
            _btnPlay.Click += new EventHandler(BtnPlay_Click);

            _btnRollback = new Button
            {
                Text = "↩️ Về Gốc",
                Location = new Point(412, 440),
                Size = new Size(110, 48),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(90, 36, 42),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnRollback.FlatAppearance.BorderSize = 0;
            _btnRollback.Click += new EventHandler(BtnRollback_Click);

            _btnClose = new Button
            {
                Text = "Đóng",
                Location = new Point(532, 440),
                Size = new Size(112, 48),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(32, 40, 55),
                ForeColor = Color.White,
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderColor = BorderColor;
            _btnClose.Click += (s, e) => this.Close();

            // Add controls
            this.Controls.Add(_pbCover);
            this.Controls.Add(_lblTitle);
            this.Controls.Add(_lblMeta);
            this.Controls.Add(_lblDesc);
            this.Controls.Add(_lblPathHeader);
            this.Controls.Add(_txtPath);
            this.Controls.Add(_btnBrowse);
            this.Controls.Add(_progressBar);
            this.Controls.Add(_lblStatus);
            this.Controls.Add(_btnInstall);
            this.Controls.Add(_btnPlay);
            this.Controls.Add(_btnRollback);
            this.Controls.Add(_btnClose);
        }

        /// <summary>
        /// Chooses between three states. Not found: all three action buttons are disabled. Found
        /// and unpatched: install shows its first-time label and rollback is off. Found and
        /// patched: install reads as reinstall and rollback is on. The IsFound checks in the click
        /// handlers repeat this guard.
        /// </summary>
        private void UpdateUIState()
        {
            if (_game.IsFound)
            {
                _txtPath.Text = _game.DetectedGameDir;
                _txtPath.ForeColor = Color.FromArgb(160, 240, 180);

                if (_game.IsPatched)
                {
                    _lblStatus.Text = "✨ Bản Việt hóa đã được cài đặt hoàn tất và sẵn sàng trải nghiệm!";
                    _lblStatus.ForeColor = Color.FromArgb(60, 220, 130);
                    _btnInstall.Text = "⚡ CÀI ĐẶT LẠI";
                    _btnRollback.Enabled = true;
                }
                else
                {
                    _lblStatus.Text = "🟢 Đã tìm thấy game trong máy. Nhấn [CÀI ĐẶT VIỆT HÓA] để áp dụng.";
                    _lblStatus.ForeColor = Color.FromArgb(88, 166, 255);
                    _btnInstall.Text = "⚡ CÀI ĐẶT VIỆT HÓA (1-CLICK)";
                    _btnRollback.Enabled = false;
                }

                _btnInstall.Enabled = true;
                _btnPlay.Enabled = true;
            }
            else
            {
                _txtPath.Text = "Chưa nhận diện được game trên máy tính.";
                _txtPath.ForeColor = Color.FromArgb(230, 140, 140);
                _lblStatus.Text = "⚪ Nhấn [Chọn Thư Mục...] hoặc Kéo-Thả thư mục game vào đây để nhận diện.";
                _lblStatus.ForeColor = TextMuted;

                _btnInstall.Enabled = false;
                _btnPlay.Enabled = false;
                _btnRollback.Enabled = false;
            }
        }

        /// <summary>
        /// The using block disposes the picker; pressing Cancel leaves the game unchanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Chọn thư mục cài đặt của game " + _game.name;
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    SetGamePath(fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// The directory comes from the executable's location, not from folderPath. Picking a
        /// parent folder whose executable sits one level down therefore stores that subfolder. For
        /// example, choosing D:\Games with D:\Games\X\game.exe stores D:\Games\X.
        /// </summary>
        private void SetGamePath(string folderPath)
        {
            string foundExe = GameDetector.ValidateAndFindExe(folderPath, _game);
            if (!string.IsNullOrEmpty(foundExe))
            {
                _game.DetectedGameDir = Path.GetDirectoryName(foundExe);
                _game.DetectedExePath = foundExe;
                UpdateUIState();
                if (_onStatusChanged != null) _onStatusChanged();
                DarkMessageBox.Show(this, $"Nhận diện thành công:\n{_game.name}\n\nTệp thực thi: {Path.GetFileName(foundExe)}", "Thành Công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                DarkMessageBox.Show(this, $"Thư mục này không chứa tệp thực thi hợp lệ của game {_game.name}.\n\nVui lòng kiểm tra lại!", "Không Tìm Thấy Game", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The effect stays None unless file data is present, and the form then refuses the drop,
        /// so DragDrop never fires for other data.
        /// </summary>
        private void GameDetailDialog_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Only the first dropped item counts. A dropped file is swapped for its folder, so
        /// dropping the executable itself works; anything that is neither a file nor a folder is
        /// ignored without a message.
        /// </summary>
        private void GameDetailDialog_DragDrop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string path = files[0];
                if (File.Exists(path))
                {
                    path = Path.GetDirectoryName(path);
                }
                if (Directory.Exists(path))
                {
                    SetGamePath(path);
                }
            }
        }

        private void BtnInstall_Click(object sender, EventArgs e)
        {
            if (!_game.IsFound) return;

            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // The primary source is patches/<id> beside the running program. The fallback is tried
            // only when that folder is missing.
            string patchSource = Path.Combine(exeDir, "patches", _game.id);
            if (!Directory.Exists(patchSource))
            {
                string fallback = Path.Combine(exeDir, "..", "VietHoaGame", _game.name, "release");
                if (Directory.Exists(fallback))
                {
                    patchSource = fallback;
                }
            }

            // patchSource changes only when the fallback exists, so this error always shows the
            // primary path.
            if (!Directory.Exists(patchSource))
            {
                DarkMessageBox.Show(this, $"Không tìm thấy bản Việt hóa của game {_game.name}.\n\nVui lòng đặt bản dịch vào thư mục:\n{patchSource}", "Lỗi Cài Đặt", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _progressBar.Visible = true;
            // Shows 10 before the engine makes its first report.
            _progressBar.Value = 10;
            // Disabled so that no second install can start while DoEvents below pumps clicks.
            _btnInstall.Enabled = false;

            string err;
            // Runs synchronously on the UI thread. The callback clamps pct to 0–100 because
            // ProgressBar.Value throws outside Minimum..Maximum, which default to 0 and 100. For
            // example, a report of 120 shows as 100. DoEvents repaints the bar and the status
            // label between steps.
            bool ok = PatcherEngine.ApplyPatchFromFolder(_game.DetectedGameDir, patchSource, _game, (pct, msg) =>
            {
                _progressBar.Value = Math.Min(100, Math.Max(0, pct));
                _lblStatus.Text = msg;
                Application.DoEvents();
            }, out err);

            // These are reset whether the install succeeded or failed.
            _progressBar.Visible = false;
            _btnInstall.Enabled = true;

            if (ok)
            {
                UpdateUIState();
                if (_onStatusChanged != null) _onStatusChanged();
                DarkMessageBox.Show(this, $"Chúc mừng! Bạn đã cài đặt Việt hóa thành công cho game:\n{_game.name}\n\nNhấn 'VÀO GAME' để chơi ngay!", "Cài Đặt Thành Công", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                DarkMessageBox.Show(this, $"Quá trình cài đặt gặp sự cố:\n{err}", "Lỗi Cài Đặt", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnPlay_Click(object sender, EventArgs e)
        {
            if (!_game.IsFound) return;
            // Any exception from the launch is caught and shown, so the dialog stays open.
            try
            {
                PatcherEngine.LaunchGame(_game.DetectedExePath, _game.DetectedGameDir);
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(this, $"Không thể khởi chạy game:\n{ex.Message}", "Lỗi Khởi Chạy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnRollback_Click(object sender, EventArgs e)
        {
            if (!_game.IsFound) return;

            DialogResult confirm = DarkMessageBox.ShowCustom(
                this,
                $"Bạn có chắc chắn muốn gỡ bỏ bản Việt hóa và hoàn tác game '{_game.name}' về nguyên bản gốc tiếng Anh?",
                "Xác Nhận Hoàn Tác",
                "HOÀN TÁC GỐC",
                "HỦY BỎ",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            // Only an explicit Yes goes on; closing the prompt counts as a cancel.
            if (confirm != DialogResult.Yes) return;

            string err;
            // Works from the game folder alone. UpdateUIState afterwards shows whatever IsPatched
            // now reports.
            bool ok = PatcherEngine.RollbackGame(_game.DetectedGameDir, out err);
            if (ok)
            {
                UpdateUIState();
                if (_onStatusChanged != null) _onStatusChanged();
                DarkMessageBox.Show(this, "Đã hoàn tác game về nguyên bản gốc sạch sẽ 100%!", "Hoàn Tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                DarkMessageBox.Show(this, $"Lỗi hoàn tác: {err}", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    public static class GameDetector
    {
        /// <summary>
        /// Roots are checked in this order. The desktop path is read once, when the type is first
        /// used, and missing roots are skipped.
        /// </summary>
        private static readonly string[] PotentialRoots = new string[]
        {
            @"D:\Games", @"C:\Games", @"E:\Games", @"F:\Games",
            @"D:\SteamLibrary\steamapps\common", @"C:\Program Files (x86)\Steam\steamapps\common", @"C:\Program Files\Steam\steamapps\common",
            @"E:\SteamLibrary\steamapps\common", @"C:\Program Files\Epic Games", @"D:\Epic Games", @"C:\GOG Games", @"D:\GOG Games",
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };

        /// <summary>
        /// Runs three stages for each game; the first hit wins, and continue skips the remaining
        /// stages. The fields are written only on a match, so an unmatched game keeps its earlier
        /// values.
        /// </summary>
        public static void ScanAllGames(List<GameItem> games)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;

            foreach (var game in games)
            {
                string foundExe = FindExeInDirectory(exeDir, game.exe_names);
                if (!string.IsNullOrEmpty(foundExe))
                {
                    game.DetectedGameDir = exeDir;
                    game.DetectedExePath = foundExe;
                    continue;
                }

                try
                {
                    // BaseDirectory normally ends with a separator, and GetDirectoryName of
                    // "C:\Tools\App\" returns "C:\Tools\App" itself. After trimming, it returns
                    // "C:\Tools", the real parent.
                    string parentDir = Path.GetDirectoryName(exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!string.IsNullOrEmpty(parentDir) && Directory.Exists(parentDir))
                    {
                        foundExe = FindExeInDirectory(parentDir, game.exe_names);
                        if (!string.IsNullOrEmpty(foundExe))
                        {
                            game.DetectedGameDir = parentDir;
                            game.DetectedExePath = foundExe;
                            continue;
                        }
                    }
                }
                catch { }

                // The flag carries the inner break outward, so the search stops at the first root
                // that holds a match. Only the immediate subfolders of each root are searched.
                bool matched = false;
                foreach (string root in PotentialRoots)
                {
                    if (matched) break;
                    if (!Directory.Exists(root)) continue;

                    try
                    {
                        // An access or IO error gives up on that root alone; the remaining roots
                        // are still tried.
                        string[] subDirs = Directory.GetDirectories(root);
                        foreach (string sub in subDirs)
                        {
                            foundExe = FindExeInDirectory(sub, game.exe_names);
                            if (!string.IsNullOrEmpty(foundExe))
                            {
                                game.DetectedGameDir = sub;
                                game.DetectedExePath = foundExe;
                                matched = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns null for an empty or missing folder. Otherwise it checks the folder itself, then
        /// each direct child in the order GetDirectories returns them. It returns the first full
        /// executable path found, or null.
        /// </summary>
        public static string ValidateAndFindExe(string folderPath, GameItem game)
        {
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return null;
            string exe = FindExeInDirectory(folderPath, game.exe_names);
            if (!string.IsNullOrEmpty(exe)) return exe;

            try
            {
                string[] subs = Directory.GetDirectories(folderPath);
                foreach (string sub in subs)
                {
                    exe = FindExeInDirectory(sub, game.exe_names);
                    if (!string.IsNullOrEmpty(exe)) return exe;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Looks only at top-level .exe files, testing each name against the targets in order. A
        /// target matches either exactly, ignoring case, or, if it holds '*', with every star
        /// removed and the rest found anywhere in the lowercased name. For example, "Game*" becomes
        /// "game" and matches "MyGame-Win64.exe". A bare "*" becomes empty and matches any
        /// executable.
        /// </summary>
        private static string FindExeInDirectory(string dir, string[] targetExes)
        {
            if (targetExes == null || targetExes.Length == 0) return null;
            try
            {
                string[] foundFiles = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (string f in foundFiles)
                {
                    string fileName = Path.GetFileName(f);
                    foreach (string target in targetExes)
                    {
                        if (string.Equals(fileName, target, StringComparison.OrdinalIgnoreCase)) return f;
                        if (target.Contains("*"))
                        {
                            string prefix = target.Replace("*", "").ToLowerInvariant();
                            if (fileName.ToLowerInvariant().Contains(prefix)) return f;
                        }
                    }
                }
            }
            catch { }

            // A null or empty target list, no match, or an IO error all end here as null.
            return null;
        }
    }
}
