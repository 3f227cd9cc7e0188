using System;
using System.IO;
using MiroRo.Data;
using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// Moves series kept in the old layout, straight under persistentDataPath, into Your
    /// Stories, where the launch screen lists them. Runs once at startup, before any manager
    /// exists; a failure stops the editor with the reason and what to try.
    /// </summary>
    public static class LegacyProjectMigrator
    {
        public enum Code
        {
            NothingToDo,
            Migrated,
            Fail,
        }

        public struct Outcome
        {
            public Code Result;
            public string Reason;
            public string Suggestion;
        }

        private const string BANKS_FOLDER_NAME = "Banks";

        public static Outcome Run()
        {
            string root = Application.persistentDataPath;
            if (!Directory.Exists(root)) return new Outcome { Result = Code.NothingToDo };

            int moved = 0;
            foreach (string dir in Directory.GetDirectories(root))
            {
                // A series is a folder holding Banks; the two roots and everything else stay.
                if (!Directory.Exists(Path.Combine(dir, BANKS_FOLDER_NAME))) continue;
                string name = Path.GetFileName(dir);
                string target = Path.Combine(ProjectFolderManager.YourStoriesPath, name);
                if (Directory.Exists(target))
                    return Fail(Loc.F("A series called {0} is already in Your Stories.", name),
                                Loc.F("Rename or remove the folder {0}, then start the editor again.", dir));
                try
                {
                    Directory.CreateDirectory(ProjectFolderManager.YourStoriesPath);
                    Directory.Move(dir, target);
                    moved++;
                    Debug.Log($"[LegacyProjectMigrator] Moved {name} into Your Stories.");
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return Fail(Loc.F("{0} couldn't be moved into Your Stories: {1}", name, e.Message),
                                Loc.T("Close any program that has files of the series open, then start the editor again."));
                }
            }
            return new Outcome { Result = moved > 0 ? Code.Migrated : Code.NothingToDo };
        }

        private static Outcome Fail(string reason, string suggestion)
        {
            Debug.LogError("[LegacyProjectMigrator] " + reason);
            return new Outcome { Result = Code.Fail, Reason = reason, Suggestion = suggestion };
        }
    }
}
