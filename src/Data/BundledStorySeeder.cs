/*
 * Copies each story folder shipped under StreamingAssets/BundledStories into the Other People's
 * Stories folder the first time it is seen, then records a per-story PlayerPrefs flag so later
 * launches leave it alone. Run walks the bundled folders one by one, and CopyDirectory recursively
 * copies a single story.
 */
using System;
using System.IO;
using UnityEngine;

namespace MiroRo.Data
{
    public static class BundledStorySeeder
    {
        const string SeededKeyPrefix = "bundled_story_seeded_";

        public static void Run()
        {
            var bundledRoot = Path.Combine(Application.streamingAssetsPath, "BundledStories");
            if (!Directory.Exists(bundledRoot)) return;

            foreach (var storyDir in Directory.GetDirectories(bundledRoot))
            {
                var storyName = Path.GetFileName(storyDir);
                // The flag key is built from the folder name, so a renamed bundled story folder
                // counts as a new story.
                var seededKey = SeededKeyPrefix + storyName;
                var destPath = Path.Combine(ProjectFolderManager.OtherPeoplesStoriesPath, storyName);

                if (Directory.Exists(destPath))
                {
                    if (!PlayerPrefs.HasKey(seededKey))
                    {
                        // Story folder exists but seeded flag is missing — set it so we
                        // never overwrite student edits on future launches.
                        PlayerPrefs.SetInt(seededKey, 1);
                        PlayerPrefs.Save();
                    }
                    continue;
                }
                // A story that is flagged but whose destination folder is missing is not copied
                // again.
                if (PlayerPrefs.HasKey(seededKey)) continue;

                try
                {
                    // The flag is set only after the whole copy succeeds, so a failed copy is
                    // tried again on the next launch.
                    CopyDirectory(storyDir, destPath);
                    PlayerPrefs.SetInt(seededKey, 1);
                    PlayerPrefs.Save();
                    Debug.Log($"[BundledStorySeeder] Seeded \"{storyName}\" into Other People's Stories");
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"[BundledStorySeeder] Couldn't seed \"{storyName}\": {e.Message}");
                    // Deleting the partial copy keeps the existence check above from treating a
                    // half-copied story as already seeded on the next launch.
                    try { if (Directory.Exists(destPath)) Directory.Delete(destPath, true); }
                    catch { /* best-effort cleanup */ }
                }
            }
        }

        static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
            {
                var fileName = Path.GetFileName(file);
                // Skips macOS Finder .DS_Store files and Unity .meta files.
                if (fileName == ".DS_Store" || fileName.EndsWith(".meta")) continue;
                // File.Copy without overwrite throws if the target file already exists, and that
                // exception lands in Run's catch.
                File.Copy(file, Path.Combine(dst, fileName));
            }
            foreach (var subDir in Directory.GetDirectories(src))
                CopyDirectory(subDir, Path.Combine(dst, Path.GetFileName(subDir)));
        }
    }
}
