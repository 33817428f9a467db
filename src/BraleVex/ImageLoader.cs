/*
 * Keeps one image per url and one placeholder per game name, shared across threads under a single
 * lock. GetOrLoadImage returns a cached image at once. Otherwise it records the caller's callback,
 * queues a thread-pool Load for the url if none is pending, and returns a placeholder. Load reads
 * the bytes and publishes the image. It then clears the pending entry and runs the collected
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Threading;

namespace BraleVex
{
    // Nạp ảnh bìa (http(s) hoặc tệp) ở nền và lưu đệm theo url; trong lúc chờ, hoặc khi không nạp được, trả về ảnh tạm mang tên game.
    public static class ImageLoader
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, Image> _cache = new Dictionary<string, Image>();
        private static readonly Dictionary<string, Image> _placeholders = new Dictionary<string, Image>();
        /// <summary>
        /// A key here means a load is in flight. Its list collects the callbacks of every caller
        /// that asked for that url in the meantime.
        /// </summary>
        private static readonly Dictionary<string, List<Action>> _pending = new Dictionary<string, List<Action>>();

        /// <summary>
        /// Callbacks run on a thread-pool thread after a successful load, not on the caller's
        /// thread.
        /// </summary>
        public static Image GetOrLoadImage(string url, string name, Action onLoaded)
        {
            lock (_sync)
            {
                Image img;
                if (!string.IsNullOrEmpty(url))
                {
                    if (_cache.TryGetValue(url, out img)) return img;

                    List<Action> callbacks;
                    if (!_pending.TryGetValue(url, out callbacks))
                    {
                        callbacks = new List<Action>();
                        _pending[url] = callbacks;
                        ThreadPool.QueueUserWorkItem(_ => Load(url));
                    }
                    if (onLoaded != null) callbacks.Add(onLoaded);
                }

                // A null name shares the empty-name placeholder.
                string key = name ?? "";
                if (!_placeholders.TryGetValue(key, out img))
                {
                    img = CreatePlaceholder(key);
                    _placeholders[key] = img;
                }
                return img;
            }
        }

        private static void Load(string url)
        {
            Image img = null;
            try
            {
                byte[] data;
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using (WebClient wc = new WebClient()) data = wc.DownloadData(url);
                }
                else
                {
                    data = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url));
                }

                using (MemoryStream ms = new MemoryStream(data))
                using (Image raw = Image.FromStream(ms))
                {
                    // Copying into a new Bitmap lets the stream be closed; Image.FromStream
                    // otherwise needs the stream kept open.
                    img = new Bitmap(raw);
                }
            }
            catch { }

            List<Action> callbacks;
            lock (_sync)
            {
                // The pending entry is removed even on failure, so a later request queues a fresh
                // attempt.
                callbacks = _pending[url];
                _pending.Remove(url);
                if (img != null) _cache[url] = img;
            }

            // On failure the waiting callbacks are dropped, and callers keep the placeholder.
            if (img == null) return;
            foreach (Action cb in callbacks)
            {
                // Callbacks run outside the lock, and one failing callback does not stop the rest.
                try { cb(); } catch { }
            }
        }

        private static Image CreatePlaceholder(string name)
        {
            Bitmap bmp = new Bitmap(640, 320);
            using (Graphics g = Graphics.FromImage(bmp))
            using (LinearGradientBrush bg = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height), Color.FromArgb(28, 38, 56), Color.FromArgb(10, 14, 20), 45f))
            using (Font font = UIFonts.Get(26f, FontStyle.Bold))
            using (SolidBrush textBrush = new SolidBrush(Color.FromArgb(210, 222, 238)))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(bg, 0, 0, bmp.Width, bmp.Height);
                g.DrawString(name, font, textBrush, new RectangleF(24, 0, bmp.Width - 48, bmp.Height), sf);
            }
            return bmp;
        }
    }
}
