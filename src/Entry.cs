/*
 * Entry.Start creates a persistent root object carrying HotUpdateBootstrap and hands it the boot
 * context. On that component's first Start, it adds GameNet and GameplayBootstrap to the same
 * object, binds both, then starts a guest session.
 */
using AOT.Boot;
using UnityEngine;

namespace HotUpdate
{
    public static class Entry
    {
        public static void Start(BootContext ctx)
        {
            Debug.Log("[HotUpdate.Entry] Start app=" + ctx?.AppVersion + " res=" + ctx?.ResVersion);
            var go = new GameObject("HotUpdateRoot");
            Object.DontDestroyOnLoad(go);
            var bootstrap = go.AddComponent<HotUpdateBootstrap>();
            bootstrap.Bind(ctx);
        }
    }

    public sealed class HotUpdateBootstrap : MonoBehaviour
    {
        BootContext _ctx;

        public void Bind(BootContext ctx) { _ctx = ctx; }

        void Start()
        {
            Debug.Log("[HotUpdate] Bootstrap ready. CDN=" + _ctx?.CdnRoot);
            var net = gameObject.AddComponent<HotUpdate.Net.GameNet>();
            net.Bind(_ctx);

            var gameplay = gameObject.AddComponent<HotUpdate.Gameplay.GameplayBootstrap>();
            // Gameplay is bound to the net component before StartGuestSession runs, so both are
            // wired before the session starts.
            gameplay.Bind(_ctx, net);
            net.StartGuestSession();
        }
    }
}
