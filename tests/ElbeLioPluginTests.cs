/*
 * Tests the plug-in against the stubbed game: the static constructor starts it once, and each test
 * builds fresh bodies with Host.BuildBody and reruns BodyCatalog.Init, whose waiting callbacks add
 * the plug-in's skin. The tests cover the added skin's data, its localized name, the tail that
 * applying it hangs under pelvis, and the warnings logged when a body lacks a part.
 */
using Example;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ElbeLio.Tests
{
    // The plug-in keeps static state and hooks once per process: it starts once, and the tests of
    // this one class run one after another.
    public class ElbeLioPluginTests
    {
        /// <summary>
        /// Runs once for the class, so the plug-in's Awake and Start, and the hooks they make,
        /// happen a single time however many tests run.
        /// </summary>
        static ElbeLioPluginTests()
        {
            new GameObject("BepInEx").AddComponent<ElbeLioPlugin>();
        }

        // Puts a new Bandit2Body into the catalog and returns its model.
        private static GameObject AddBandit()
        {
            GameObject bandit = Host.BuildBody("Bandit2Body");
            // Commando comes first so the Bandit lands at index 1, which the catalog assertions
            // rely on; each call replaces the catalog's bodies.
            BodyCatalog.Init(Host.BuildBody("CommandoBody"), bandit);
            return bandit.GetComponent<ModelLocator>().modelTransform.gameObject;
        }

        [Fact]
        public void CatalogInitAddsTheSkinWithTheGameShader()
        {
            // The model's controller holds the default skin plus the one the catalog callback
            // added.
            SkinDef[] skins = AddBandit().GetComponent<ModelSkinController>().skins;

            Assert.Equal(2, skins.Length);
            Assert.Same(skins, BodyCatalog.skins[1]);
            Assert.Equal("DORMERIO_SKIN_BANDITDEF_NAME", skins[1].nameToken);
            // The added skin builds on the body's default skin as its only base.
            Assert.Same(skins[0], Assert.Single(skins[1].baseSkins));
            Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", Assert.Single(skins[1].rendererInfos).defaultMaterial.shader.name);
        }

        [Fact]
        public void LoadStringsNamesTheSkinAfterTheGameStrings()
        {
            // The game's own value is loaded here, yet the plug-in's name is expected, so its
            // string must be set after LoadStrings fills the table.
            Language language = new Language(new Dictionary<string, string> { ["DORMERIO_SKIN_BANDITDEF_NAME"] = "game's own" });
            language.LoadStrings();

            Assert.Equal("Ralsarel", language.GetLocalizedStringByToken("DORMERIO_SKIN_BANDITDEF_NAME"));
        }

        [Fact]
        public void ApplyingTheSkinHangsOneTailUnderPelvisUntilAnotherSkin()
        {
            GameObject model = AddBandit();
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            // Child 0 because BuildBody parents pelvis to the model before the renderers.
            Transform pelvis = model.transform.GetChild(0);

            skins[1].Apply(model);
            // The second Apply of the same skin keeps the existing tail rather than adding one.
            skins[1].Apply(model);
            DynamicBone bone = Assert.Single(pelvis.gameObject.GetComponentsInChildren<DynamicBone>(true));
            Assert.Equal("Tail", bone.m_Root.name);
            // The DynamicBone sits on the instance and its Tail root is a direct child of it.
            Assert.Same(bone.transform, bone.m_Root.parent);
            Assert.Equal((0.2f, 0.05f, 0.1f, DynamicBone.FreezeAxis.None), (bone.m_Damping, bone.m_Elasticity, bone.m_Stiffness, bone.m_FreezeAxis));

            skins[0].Apply(model);
            // The stub's Destroy unparents the instance at once, so the default skin leaves pelvis
            // empty right away.
            Assert.Equal(0, pelvis.childCount);
        }

        [Theory]
        [InlineData("CommandoBody", "", "skin because \"Bandit2Body\" doesn't exist")]
        [InlineData("Bandit2Body", "ModelLocator", "because it doesn't have \"ModelLocator\" component")]
        [InlineData("Bandit2Body", "ModelSkinController", "because it doesn't have \"ModelSkinController\" component")]
        [InlineData("Bandit2Body", "Renderer", "Field causing issue: Mesh Replacements")]
        public void CatalogCallbackWarnsAndAddsNoSkin(string bodyName, string removedComponent, string warning)
        {
            GameObject body = Host.BuildBody(bodyName);
            // Picks the last component of that type name; with "" nothing matches, so the Commando
            // case removes nothing, and for Renderer it takes the seventh.
            Component removed = body.GetComponentsInChildren<Component>(true).LastOrDefault(component => component.GetType().Name == removedComponent);
            if (removed)
            {
                UnityEngine.Object.Destroy(removed);
            }
            // The stub log source writes to the console, so the warnings are read back by swapping
            // Console.Out around Init.
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            BodyCatalog.Init(body);
            Console.SetOut(console);

            Assert.Contains("Failed to add \"BanditDef\" skin", log.ToString());
            Assert.Contains(warning, log.ToString());
            // Each remaining controller keeps only its default skin; with the controller removed,
            // there is none to check.
            Assert.All(body.GetComponentsInChildren<ModelSkinController>(true), controller => Assert.Single(controller.skins));
        }
    }
}
