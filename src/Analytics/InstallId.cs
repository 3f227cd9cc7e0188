using System;
using UnityEngine;

namespace MiroRo.Analytics
{
    /// <summary>
    /// The id of this install, made once and kept in PlayerPrefs under the key feedback already
    /// uses, so publish calls and feedback reports from one install can be linked.
    /// </summary>
    public static class InstallId
    {
        private const string KEY = "pt_install_uuid";

        public static string Get()
        {
            string id = PlayerPrefs.GetString(KEY, "");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(KEY, id);
                PlayerPrefs.Save();
            }
            return id;
        }
    }
}
