// The hosts' part: starts the plugin as the loader would, then loads a language and the body
// catalog as the game would, and prints HuntressBody's skins.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace Archer.Example
{
    public static class Program
    {
        public static void Main()
        {
            new GameObject("BepInEx_Manager").AddComponent<ArcherPlugin>();

            var language = new Language(new Dictionary<string, string> { ["SKIN_DEFAULT"] = "Default" });
            language.LoadStrings();
            GameObject huntressBody = MakeBody("HuntressBody", 12);
            BodyCatalog.SetBodyPrefabs(MakeBody("CommandoBody", 12), huntressBody);

            foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(huntressBody)])
            {
                Material material = skin.rendererInfos[0].defaultMaterial;
                Console.WriteLine($"{skin.name}: {language.GetString(skin.nameToken)}, {material.name} ({material.shader.name})");
            }
        }

        // A body prefab as the game has it: a ModelLocator whose model holds a ModelSkinController
        // with the body's default skin, and the renderers beneath the model.
        public static GameObject MakeBody(string bodyName, int rendererCount)
        {
            var body = new GameObject(bodyName);
            var model = new GameObject("mdl" + bodyName);
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            for (int i = 0; i < rendererCount; i++)
            {
                var part = new GameObject("mesh" + i);
                part.transform.SetParent(model.transform);
                part.AddComponent<Renderer>();
            }

            // Made as a loaded asset is: its fields set, and not woken.
            var material = new Material { name = "mat" + bodyName, shader = new Shader { name = "HGStandard" } };
            var defaultSkin = new SkinDef { name = "skin" + bodyName + "Default", nameToken = "SKIN_DEFAULT", rootObject = model };
            defaultSkin.rendererInfos = new[] { new CharacterModel.RendererInfo { defaultMaterial = material } };
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }
    }
}
