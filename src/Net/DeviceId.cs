using System;
using UnityEngine;

namespace HotUpdate.Net
{
    public static class DeviceId
    {
        const string PrefKey = "aigame.device_id";

        public static string GetOrCreate()
        {
            var id = PlayerPrefs.GetString(PrefKey, string.Empty);
            if (!string.IsNullOrEmpty(id)) return id;

            // "ed_" plus the first 15 hex digits of a new GUID, 18 characters in all. It is
            // persisted so later launches reuse the same guest account.
            id = ("ed_" + Guid.NewGuid().ToString("N")).Substring(0, 18);
            PlayerPrefs.SetString(PrefKey, id);
            PlayerPrefs.Save();
            return id;
        }
    }
}
