// Stand-in for the game's types (RoR2, RoR2.ContentManagement): only what the plugin reads and
// fills, and what the host needs to load them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
    }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs;

        public static ResourceAvailability availability = new ResourceAvailability();

        // A body index's skins: its ModelSkinController's when the catalog loaded.
        public static SkinDef[][] skins;

        // The host loads the bodies in index order; the catalog is then available.
        public static void SetBodyPrefabs(params GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class Language
    {
        private readonly IDictionary<string, string> source;
        private Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(IDictionary<string, string> source)
        {
            this.source = source;
        }

        // Loads the strings afresh, so a token set before is gone. Not inlined, so a detour holds.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadStrings()
        {
            strings = new Dictionary<string, string>(source);
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetString(string token) => strings.TryGetValue(token, out string value) ? value : token;
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        internal CharacterModel.RendererInfo[] bakedRendererInfos { get; private set; }

        // The game's waking work: it bakes the renderer infos, so it fails while they are unset.
        private void Awake()
        {
            bakedRendererInfos = (CharacterModel.RendererInfo[])rendererInfos.Clone();
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName;
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        // Empty until the game fills it.
        public static UnlockableDef[] unlockableDefs = Array.Empty<UnlockableDef>();
    }
}
