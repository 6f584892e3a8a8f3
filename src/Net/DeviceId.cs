using System;
using UnityEngine;

namespace HotUpdate.Net
{
    public static class DeviceId
    {
        const string PrefKey = "aigame.device_id";
        const string SecretKey = "aigame.device_secret";

        public static string GetOrCreate()
        {
            var id = PlayerPrefs.GetString(PrefKey, string.Empty);
            if (!string.IsNullOrEmpty(id)) return id;

            // "ed_" plus the first 15 hex digits of a new GUID, 18 characters in all. It is
            // persisted so later launches reuse the same guest account.
            id = ("ed_" + Guid.NewGuid().ToString("N")).Substring(0, 18);
            PlayerPrefs.SetString(PrefKey, id);
            PlayerPrefs.SetString(SecretKey, Guid.NewGuid().ToString("N"));
            PlayerPrefs.Save();
            return id;
        }

        /// <summary>
        /// The guest password: a random secret made with the device id and kept beside it, so it
        /// can't be told from the username. A device id made before the secret existed keeps the
        /// password its account was registered with.
        /// </summary>
        public static string Password(string id) => PlayerPrefs.GetString(SecretKey, "pw_" + id);
    }
}
