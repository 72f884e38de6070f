/*
 * Adds a new skin to one body in the game's body catalog, using assets from an asset bundle
 * embedded in the assembly. Start loads the bundle, hooks Language.LoadStrings to supply the
 * skin's display name, and swaps the shader of the bundled material for one loaded through
 * Addressables. It also queues skin building for when the body catalog becomes available. Skin
 * building wraps SkinDef creation in a temporary no-op hook on SkinDef.Awake, fills the SkinDef
 * one field at a time through TryCatchThrow, then appends it to the model's skin controller and
 * writes the array back to BodyCatalog.skins. Failures are logged, not thrown, and FieldException
 * records which field failed.
 */
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using System;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine.AddressableAssets;
using BepInEx.Logging;

namespace Archer
{
    [BepInPlugin("com.Quabeza.Archer", "Archer", "1.0.0")]
    public class ArcherPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Holds each material whose shader was swapped, so those materials stay referenced for the
        /// plugin's lifetime.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Set once in Start; both the shader swap and the skin builder read it, so they depend on
        /// Start having run first.
        /// </summary>
        private static AssetBundle assetBundle;

        /// <summary>
        /// Gets instance of the plugin.
        /// </summary>
        internal static ArcherPlugin Instance { get; private set; }

        /// <summary>
        /// Yields null until Start assigns Instance; the methods below call it without a null
        /// check, so they must run after Start.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        private void Start()
        {
            // Must come first, because the later callbacks log through InstanceLogger.
            Instance = this;

            // The using statement disposes the resource stream once the bundle has been read from
            // it.
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Archer.quabezaarcher"))
                assetBundle = AssetBundle.LoadFromStream(assetStream);

            // Defers skin building until the catalog is loaded, since FindBodyPrefab,
            // FindBodyIndex and BodyCatalog.skins all rely on it.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Language Stuff for Skin
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)),
                (Action<Action<Language>, Language>)LanguageLoadStrings);

            // Materials
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            // The only material retargeted is the bundled one that the skin's renderer info uses.
            LoadMaterialsWithReplacedShader(@"RoR2/Base/Shaders/HGStandard.shader",
                @"Assets/Resources/archer.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, so every material in the loop
            // gets a real shader.
            Shader rorShader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string path in materialPaths)
            {
                Material mat = assetBundle.LoadAsset<Material>(path);
                mat.shader = rorShader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// Calls orig first so the normal strings load, then sets the skin token afterwards so that
        /// loading cannot overwrite it.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("QUABEZA_SKIN_ARCHERSKIN_NAME", "Archer");
        }

        // Replaces SkinDef.Awake while the skin is being built, so the original is not called.
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// The Awake hook is added only for the duration of the build and removed right after, so
        /// SkinDef.Awake runs normally for every other SkinDef.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // @see SkinDef.Awake
            var skinDefAwake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
            // This method catches its own exceptions, so the Remove on the next line still runs
            // even if building the skin fails.
            AddHuntressBodyArcherSkinSkin();
            HookEndpointManager.Remove(skinDefAwake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Returns early with a warning when the prefab, ModelLocator or ModelSkinController is
        /// missing. Any other error is caught and logged, so nothing propagates back into the
        /// catalog callback.
        /// </summary>
        private static void AddHuntressBodyArcherSkinSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "ArcherSkin";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{bodyName}\" doesn't exist");
                    return;
                }

                // Handle ModelLocator
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;

                // Handle ModelSkinController
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;
                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\" because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Passing true includes inactive renderers, so the indices 10 and 11 used below
                // count disabled children too.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                // Create new SkinDef
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // Set SkinDef Icon
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\Archer\Icons\ArcherSkinIcon.png"));

                // Set Object Name (NOT skin name)
                skin.name = skinName;

                // Set Skin Name (This shows up on UI)
                skin.nameToken = "QUABEZA_SKIN_ARCHERSKIN_NAME";

                // Set RootObject for SkinDef
                skin.rootObject = model;

                // Set BaseSkins
                TryCatchThrow("Base Skins", () => skin.baseSkins = new SkinDef[] { skinController.skins[0] });

                // Set UnlockableDef
                // @NOTE: ContentManager.unlockableDefs is initialized after everything has been loaded. I could use Languages.GetString(skin.nameToken), but I wouldn't be able to do cachedName.
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = ContentManager.unlockableDefs.FirstOrDefault(def => def.cachedName == "Archer"));

                // Set GameObjectActivations
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                // Set RendererInfos
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo
                    {
                        // Loads the same bundle path that ReplaceShaders retargeted to the game
                        // shader.
                        defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/archer.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[10]
                    }
                });

                // Set MeshReplacements
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                    new SkinDef.MeshReplacement
                    {
                        // Gives renderer 10 the new mesh. Renderer 11 gets a null mesh so its part
                        // is hidden.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\Archer\Meshes\archer.mesh"),
                        renderer = renderers[10]
                    },

                    // Hide this mesh because our new mesh does this.
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[11]
                    }
                });

                // Set MinionSkinReplacements (ex. Engineer Turrets)
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());

                // Set ProjectileGhostReplacements
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Add SkinDef to BodyCatalog
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Appending at the end keeps existing skin indices unchanged, and skins[0] stays
                // the base skin used above.
                skinController.skins[skinController.skins.Length - 1] = skin;
                // Writes the enlarged array back into the catalog's slot for this body, found by
                // the body's index.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException ex)
            {
                // The message is the label given to TryCatchThrow, for example "Renderer Infos".
                // The inner exception holds the actual error, such as an IndexOutOfRangeException
                // if the model has fewer than twelve renderers.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogWarning($"Field causing issue: {ex.Message}");
                InstanceLogger.LogError(ex.InnerException);
            }
            catch (Exception ex)
            {
                // Errors outside the TryCatchThrow calls, such as in the prefab lookups or the
                // final catalog update, land here without a field label.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(ex);
            }
        }

        /// <summary>
        /// Runs a single field assignment and wraps any exception in a FieldException carrying the
        /// label, so the outer catch can report which field failed. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                if (action == null)
                    return;

                action();
            } 
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }

        /// <summary>
        /// Lets the skin builder's first catch separate labelled field failures from every other
        /// exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
