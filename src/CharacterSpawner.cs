/*
 * Loads a character prefab from the Art asset package in a coroutine, places one instance on the
 * ground at the world origin, poses the main camera in front of it and turns the instance's
 * Billboard child relative to that camera. Bind stores the boot context, which is read only for
 * the final log, and Spawn starts the coroutine. If YooAsset or the Art package isn't initialized,
 * or the load fails, nothing is spawned and an error is logged. Calling Spawn again replaces the
 * previous instance.
 */
using AOT.Boot;
using UnityEngine;
using YooAsset;

namespace HotUpdate
{
    /// <summary>
    /// Loads and displays one generated character billboard.
    /// </summary>
    public sealed class CharacterSpawner : MonoBehaviour
    {
        /// <summary>
        /// Address passed to LoadAssetAsync on the Art package.
        /// </summary>
        public const string PrefabAddress = "CaoCao";
        public const string EditorPrefabPath = "Assets/Bundles/Characters/Human/CaoCao/CaoCao.prefab";
        public const string ArtPackageName = "Art";
        BootContext _ctx;
        /// <summary>
        /// The one live spawned instance, kept so that a repeated spawn destroys it before making a
        /// new one.
        /// </summary>
        GameObject _instance;

        public void Bind(BootContext ctx) { _ctx = ctx; }

        public void Spawn()
        {
            StartCoroutine(SpawnCo());
        }

        System.Collections.IEnumerator SpawnCo()
        {
            GameObject prefab = null;
            if (YooAssets.IsInitialized)
            {
                ResourcePackage artPkg;
                // A package that exists but hasn't finished initializing is skipped as well, which
                // leaves prefab null.
                if (YooAssets.TryGetPackage(ArtPackageName, out artPkg) && artPkg.InitializeStatus == EOperationStatus.Succeed)
                {
                    var handle = artPkg.LoadAssetAsync<GameObject>(PrefabAddress);
                    yield return handle;
                    if (handle.Status == EOperationStatus.Succeed)
                    {
                        prefab = handle.GetAssetObject<GameObject>();
                        Debug.Log("[CharacterSpawner] loaded from YooAsset Art address=" + PrefabAddress);
                    }
                    else
                    {
                        Debug.LogWarning("[CharacterSpawner] Art load failed: " + handle.Error);
                        // The failed handle is released here because no asset is taken from it.
                        handle.Release();
                    }
                }
            }
            if (prefab == null)
            {
                Debug.LogError("[CharacterSpawner] CaoCao prefab not found");
                yield break;
            }
            if (_instance != null) Destroy(_instance);
            _instance = Instantiate(prefab);
            _instance.name = "CaoCao_Runtime";
            // Feet sit on the ground height sampled from the scene's mesh colliders.
            float y = GroundSit.Height(Vector3.zero);
            _instance.transform.position = new Vector3(0, y, 0);
            // The instance survives scene loads, so only the Destroy above removes it.
            DontDestroyOnLoad(_instance);

            // The camera takes its pose first, so the billboard below faces where it ends up.
            if (Camera.main != null)
            {
                var cam = Camera.main;
                cam.transform.position = new Vector3(0, 1.2f, -2.2f);
                cam.transform.rotation = Quaternion.Euler(8f, 0f, 0f);
                cam.fieldOfView = 50;
                cam.backgroundColor = new Color(0.45f, 0.62f, 0.78f);
            }

            var billboard = _instance.transform.Find("Billboard");
            if (billboard != null && Camera.main != null)
            {
                // Zeroing y makes the billboard turn only about the vertical axis. For example, a
                // billboard on the origin with the camera at (0,1.2,-2.2) gives toCam (0,0,-2.2),
                // so its forward axis ends up pointing to +Z.
                Vector3 toCam = Camera.main.transform.position - billboard.position; toCam.y = 0;
                // Skips the turn when the camera is almost straight above, where there is no
                // horizontal direction.
                if (toCam.sqrMagnitude > 0.001f)
                    billboard.rotation = Quaternion.LookRotation(-toCam.normalized);
            }

            Debug.Log("[CharacterSpawner] spawned ok res=" + _ctx?.ResVersion);
        }
    }
}
