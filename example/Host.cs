// The example host: does the loader's and the game's part around ElbeLioPlugin.
using ElbeLio;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        public static void Main()
        {
            // the loader's part: the plug-in starts once it is added to a GameObject
            new GameObject("BepInEx").AddComponent<ElbeLioPlugin>();

            // the game's part: its content loads, then its strings
            GameObject bandit = BuildBody("Bandit2Body");
            BodyCatalog.Init(BuildBody("CommandoBody"), bandit);
            Language language = new Language(new Dictionary<string, string> { ["DEFAULT_SKIN_NAME"] = "Default" });
            language.LoadStrings();

            GameObject model = bandit.GetComponent<ModelLocator>().modelTransform.gameObject;
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            foreach (SkinDef skin in new[] { skins[1], skins[0] })
            {
                skin.Apply(model);
                Console.WriteLine("Skin: " + language.GetLocalizedStringByToken(skin.nameToken));
                Print(model.transform, "  ");
            }
        }

        // A body as the game has it: a ModelLocator whose model has a ModelSkinController with one
        // default skin, a "pelvis" bone and seven renderers.
        public static GameObject BuildBody(string name)
        {
            GameObject body = new GameObject(name);
            GameObject model = new GameObject("mdl" + name);
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            new GameObject("pelvis").transform.SetParent(model.transform);

            Material material = new Material { name = "matDefault", shader = new Shader { name = "HGStandard" } };
            SkinDef skin = new SkinDef { name = "skinDefault", nameToken = "DEFAULT_SKIN_NAME", rootObject = model, rendererInfos = new CharacterModel.RendererInfo[7], meshReplacements = new SkinDef.MeshReplacement[7] };
            for (int i = 0; i < 7; i++)
            {
                GameObject rendererObject = new GameObject("Renderer" + i);
                rendererObject.transform.SetParent(model.transform);
                Renderer renderer = rendererObject.AddComponent<Renderer>();
                skin.rendererInfos[i] = new CharacterModel.RendererInfo { defaultMaterial = material, renderer = renderer };
                skin.meshReplacements[i] = new SkinDef.MeshReplacement { mesh = new Mesh { name = "mesh" + i }, renderer = renderer };
            }
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            skin.Apply(model);
            return body;
        }

        // the model's tree: each renderer's material, shader and mesh; any DynamicBone's root and settings
        private static void Print(Transform transform, string indent)
        {
            Renderer renderer = transform.gameObject.GetComponent<Renderer>();
            DynamicBone bone = transform.gameObject.GetComponent<DynamicBone>();
            Console.WriteLine(indent + transform.name
                + (renderer ? ": " + renderer.material.name + ", " + renderer.material.shader.name + ", mesh " + (renderer.mesh ? renderer.mesh.name : "none") : "")
                + (bone ? ": DynamicBone root " + bone.m_Root.name + ", damping/elasticity/stiffness/freeze axis " + (bone.m_Damping, bone.m_Elasticity, bone.m_Stiffness, bone.m_FreezeAxis) : ""));
            for (int i = 0; i < transform.childCount; i++)
            {
                Print(transform.GetChild(i), indent + "  ");
            }
        }
    }
}
