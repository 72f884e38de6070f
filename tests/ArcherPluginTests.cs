/*
 * Tests the plugin as the host runs it: each test starts a new plugin, loads the body catalog with
 * bodies it builds, and checks the plugin's log or the objects the plugin changed. They cover the
 * bundled material's shader, the skin name kept across a language reload, the skin added to
 * HuntressBody, and the warnings logged when a body can't take the skin. The catalog,
 * ContentManager and the console writer are static, so each test sets what it reads before it
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Archer.Example;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Archer.Tests
{
    // One class, so that the tests, which share static state, don't run in parallel.
    public class ArcherPluginTests
    {
        /// <summary>
        /// The Addressables stub names each asset by its key, so a shader loaded by this key has it
        /// as its name.
        /// </summary>
        private const string Shader = "RoR2/Base/Shaders/HGStandard.shader";

        // Starts the plugin, then loads the body catalog; gives the plugin's log.
        private static string Run(params GameObject[] bodies)
        {
            var log = new StringWriter();
            // The stub log source writes to the console, so this captures the plugin's log.
            Console.SetOut(log);
            // The old availability stays available, so without a new one the new plugin's callback
            // would run at once, against the previous catalog.
            BodyCatalog.availability = new ResourceAvailability();
            // AddComponent sends Start, so the plugin starts here, before the catalog loads.
            new GameObject("BepInEx_Manager").AddComponent<ArcherPlugin>();
            BodyCatalog.SetBodyPrefabs(bodies);
            return log.ToString();
        }

        [Fact]
        public void StartGivesBundledMaterialTheGameShader()
        {
            Run();
            // Read by reflection, so this fails if the private static field is renamed.
            var bundle = (AssetBundle)typeof(ArcherPlugin).GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(Shader, bundle.LoadAsset<Material>("Assets/Resources/archer.mat").shader.name);
        }

        [Fact]
        public void LoadStringsKeepsGameStringsAndAddsSkinName()
        {
            // Runs with no bodies. LoadStrings replaces every string, so this passes only if the
            // skin name is set after the game's strings load and SKIN_DEFAULT is kept.
            Run();
            var language = new Language(new Dictionary<string, string> { ["SKIN_DEFAULT"] = "Default" });
            language.LoadStrings();
            Assert.Equal(("Archer", "Default"), (language.GetString("QUABEZA_SKIN_ARCHERSKIN_NAME"), language.GetString("SKIN_DEFAULT")));
        }

        [Fact]
        public void HuntressBodyGetsArcherSkin()
        {
            var unlockable = new UnlockableDef { cachedName = "Archer" };
            // The first def has no name, so the skin must get the def whose cachedName matches.
            ContentManager.unlockableDefs = new[] { new UnlockableDef(), unlockable };
            GameObject body = Program.MakeBody("HuntressBody", 12);

            // An empty log means nothing was warned. Commando is index 0 and Huntress is index 1.
            Assert.Empty(Run(Program.MakeBody("CommandoBody", 12), body));

            GameObject model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            SkinDef skin = skins[1];
            // The arrays compare by reference, so the catalog must hold the controller's own
            // array, with the skin added before the catalog read it.
            Assert.Equal((2, skins, "ArcherSkin", "QUABEZA_SKIN_ARCHERSKIN_NAME", model, unlockable, @"Assets\SkinMods\Archer\Icons\ArcherSkinIcon.png"),
                (skins.Length, BodyCatalog.skins[1], skin.name, skin.nameToken, skin.rootObject, skin.unlockableDef, skin.icon.name));
            Assert.Equal(new[] { skins[0] }, skin.baseSkins);
            CharacterModel.RendererInfo info = Assert.Single(skin.rendererInfos);
            // The renderers come in hierarchy order, mesh0 to mesh11, so renderers[10] is mesh10.
            Assert.Equal(("Assets/Resources/archer.mat", Shader, ShadowCastingMode.On, false, renderers[10]),
                (info.defaultMaterial.name, info.defaultMaterial.shader.name, info.defaultShadowCastingMode, info.ignoreOverlays, info.renderer));
            Assert.Equal(new[] { (@"Assets\SkinMods\Archer\Meshes\archer.mesh", renderers[10]), (null, renderers[11]) },
                skin.meshReplacements.Select(replacement => (replacement.mesh?.name, replacement.renderer)));
            // Summing the lengths also checks that each array is set, not null.
            Assert.Equal(0, skin.gameObjectActivations.Length + skin.minionSkinReplacements.Length + skin.projectileGhostReplacements.Length);

            // Awake is skipped only while the skin is built: a new, empty skin is woken, and fails.
            Assert.ThrowsAny<Exception>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        [Fact]
        public void FailuresAreLoggedAndLeaveSkins()
        {
            var noController = new GameObject("HuntressBody");
            noController.AddComponent<ModelLocator>().modelTransform = new GameObject("mdl").transform;
            // A body with 10 renderers has no renderers[10], which the skin's renderer infos need.
            var cases = new[]
            {
                (Program.MakeBody("CommandoBody", 12), "doesn't exist"),
                (new GameObject("HuntressBody"), "have \"ModelLocator\""),
                (noController, "have \"ModelSkinController\""),
                (Program.MakeBody("HuntressBody", 10), "[Warning:Archer] Field causing issue: Renderer Infos")
            };
            foreach (var (body, warning) in cases)
            {
                string log = Run(body);
                // The failure warning comes first in the log.
                Assert.StartsWith("[Warning:Archer] Failed to add", log);
                Assert.Contains(warning, log);
                Assert.DoesNotContain(BodyCatalog.skins.SelectMany(skins => skins), skin => skin.name == "ArcherSkin");
            }
        }
    }
}
