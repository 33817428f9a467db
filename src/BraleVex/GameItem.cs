/*
 * Holds one game's catalog entry along with where it was found on disk, and derives its found and
 * patched state from those paths.
 */
using System.IO;

namespace BraleVex
{
    // Một game trong danh mục games.json (đọc bằng JavaScriptSerializer) và kết quả nhận diện trên máy.
    public class GameItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string team { get; set; }
        public string patch_type { get; set; }
        public string description { get; set; }
        public string image_url { get; set; }
        /// <summary>
        /// The lowercase names match the catalog's JSON keys, so renaming a property changes which
        /// key binds to it.
        /// </summary>
        public string[] exe_names { get; set; }

        public string DetectedGameDir { get; set; }
        public string DetectedExePath { get; set; }

        public bool IsFound
        {
            get { return !string.IsNullOrEmpty(DetectedGameDir) && !string.IsNullOrEmpty(DetectedExePath); }
        }

        public bool IsPatched
        {
            // Checks the disk on every read for the install marker file in the detected folder.
            get { return IsFound && File.Exists(Path.Combine(DetectedGameDir, PatcherEngine.InstallMarkerName)); }
        }
    }
}
