// The start: the engine's part of booting (opens package Art, fills the BootContext, calls Entry.Start).
using System;
using System.Collections.Generic;
using AOT.Boot;
using HotUpdate;
using UnityEngine;
using YooAsset;

namespace Host
{
    /// <summary>Boots the scripts the way the engine's boot assembly does; the host and the tests share it.</summary>
    public static class Boot
    {
        /// <summary>Setting names: environment variables, or NAME=VALUE arguments that override them.</summary>
        public const string HttpBase = "HOTUPDATE_HTTP_BASE", WsUrl = "HOTUPDATE_WS_URL", AppVersion = "HOTUPDATE_APP_VERSION",
            ResVersion = "HOTUPDATE_RES_VERSION", CdnRoot = "HOTUPDATE_CDN_ROOT", Theme = "HOTUPDATE_THEME", Notice = "HOTUPDATE_NOTICE";

        /// <summary>Opens (or reopens) package Art over an Assets folder; null takes the STANDIN_ASSETS setting or the search.</summary>
        public static ResourcePackage OpenArt(string assetsFolder = null)
        {
            YooAssets.Initialize();
            var package = YooAssets.CreatePackage("Art");
            if (package.InitializeFromFolder(assetsFolder) != EOperationStatus.Succeed)
                Debug.LogError("[Boot] Package Art: no Assets folder found (" + (assetsFolder ?? "STANDIN_ASSETS or search") + ")");
            return package;
        }

        /// <summary>A context from the settings; endpoints stay null unless set, so the scripts use their own defaults.</summary>
        public static BootContext Settings(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in new[] { HttpBase, WsUrl, AppVersion, ResVersion, CdnRoot, Theme, Notice })
                values[name] = Environment.GetEnvironmentVariable(name);
            foreach (var arg in args)
            {
                var eq = arg.IndexOf('=');
                if (eq > 0 && values.ContainsKey(arg.Substring(0, eq))) values[arg.Substring(0, eq)] = arg.Substring(eq + 1);
                else throw new ArgumentException("Unknown setting: " + arg + " (use NAME=VALUE with " + string.Join(", ", values.Keys) + ")");
            }
            string Get(string name, string fallback = null) => string.IsNullOrEmpty(values[name]) ? fallback : values[name];
            return new BootContext
            {
                HttpBase = Get(HttpBase),
                WsUrlTemplate = Get(WsUrl),
                AppVersion = Get(AppVersion, "1.0.0"),
                ResVersion = Get(ResVersion, "1"),
                CdnRoot = Get(CdnRoot),
                UiTheme = Get(Theme),
                Notice = Get(Notice),
            };
        }

        /// <summary>Opens package Art when the context has no package, then calls Entry.Start.</summary>
        public static void Start(BootContext ctx)
        {
            ctx.Package ??= OpenArt();
            Entry.Start(ctx);
        }
    }
}
