/*
 * Adds one extra skin to the Bandit2Body character and attaches a tail with dynamic-bone physics
 * to it. Start loads an embedded asset bundle and moves a bundle material onto the game's
 * HGStandard shader. It also hooks language loading to register the skin's display name and defers
 * skin creation until the body catalog is available. Each phase runs a before/after delegate pair,
 * and the nested DynamicSkinExtension subscribes to each pair. The extension hooks SkinDef.Apply,
 * builds the tail modification and hands the new SkinDef to the DynamicSkinManager through the
 * skin-added event, so that event must be subscribed before the skin is built.
 */
using BepInEx;
using System;
using System.IO;
using System.Collections.Generic;
using RoR2;
using RuneFoxMods.DynamicSkins;
using UnityEngine;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using System.Reflection;
using UnityEngine.AddressableAssets;

namespace ElbeLio
{
    [BepInPlugin("com.Dormerio.ElbeLio", "ElbeLio", "1.0.0")]
    public class ElbeLioPlugin : BaseUnityPlugin
    {
        public delegate void VoidDelegate();
        /// <summary>
        /// Holds every material whose shader LoadMaterialsWithReplacedShader swapped.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// These delegate fields start null. Each Before/After method adds the matching
        /// DynamicSkinExtension handler and then invokes the field.
        /// </summary>
        private static VoidDelegate BeforeStartDelegate;
        private static VoidDelegate AfterStartDelegate;
        private static VoidDelegate BeforeBodyCatalogDelegate;
        private static VoidDelegate AfterBodyCatalogDelegate;
        /// <summary>
        /// Set in Start before anything reads it. LoadMaterialsWithReplacedShader,
        /// AddBandit2BodyBanditDefSkin and InitializeModifications all load assets from it.
        /// </summary>
        private static AssetBundle assetBundle;
        /// <summary>
        /// Static so the nested DynamicSkinExtension and the static catalog methods share one
        /// extension and one manager.
        /// </summary>
        private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();
        private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

        // skin added args
        private static event EventHandler<SkinAddedArgs> Bandit2BodyBanditDefSkinAddedEvent;

        internal static ElbeLioPlugin Instance { get; private set; }
        /// <summary>
        /// Returns null until Start has set Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        private void Start()
        {
            // Must come first, because DynamicSkinExtension.BeforeStart reads Instance.Logger.
            Instance = this;

            // executing before Start functions
            BeforeStart();

            // loading assetbundle
            using (Stream assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ElbeLio.vivielbelio"))
            {
                // The manifest resource name is the assembly's default namespace followed by the
                // embedded file name.
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }

            // catalog hooks
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // language hook
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)), (Action<Action<Language>, Language>)LanguageLoadStrings);

            // replacing all materials using RoR2's internal standard shaders
            ReplaceShaders();

            // executing after start functions
            AfterStart();
        }

        private void BeforeStart()
        {
            BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;
            BeforeStartDelegate?.Invoke();
        }

        private void AfterStart()
        {
            AfterStartDelegate += _DynamicSkinExtension.AfterStart;
            AfterStartDelegate?.Invoke();
        }

        private static void BeforeBodyCatalogInit()
        {
            BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;
            BeforeBodyCatalogDelegate?.Invoke();
        }

        private static void AfterBodyCatalogInit()
        {
            AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;
            AfterBodyCatalogDelegate?.Invoke();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", "Assets/Bandit/Bandit.mat");
        }

        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the Addressables load finishes, so the shader is
            // usable on the next line.
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                // If the bundle has no material at this path, LoadAsset returns null and this
                // assignment throws.
                material.shader = shader;

                materialsWithRoRShader.Add(material);
            }
        }

        /// <summary>
        /// Runs through a HookEndpointManager detour on Language.LoadStrings. It calls the original
        /// first, so the token below is set after the game's own strings and is not overwritten by
        /// them.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self);

            // put skin names here
            self.SetStringByToken("DORMERIO_SKIN_BANDITDEF_NAME", "Ralsarel");
        }

        /// <summary>
        /// Replaces SkinDef.Awake without calling orig, so Awake's body is skipped while this hook
        /// is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

        private static void BodyCatalogInit()
        {
            BeforeBodyCatalogInit();

            // ScriptableObject.CreateInstance runs Awake immediately, before any fields are set.
            // The hook therefore makes the SkinDef created below skip SkinDef's own Awake.
            // AddBandit2BodyBanditDefSkin catches every exception itself, so the Remove below is
            // always reached, and other SkinDefs get the normal Awake afterwards.
            MethodInfo awakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);

            // skins
            AddBandit2BodyBanditDefSkin();

            HookEndpointManager.Remove(awakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AfterBodyCatalogInit();
        }

        #region skin added events

        private static void Bandit2BodyBanditDefSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            // The event needs a subscriber at this point, which BodyCatalogInit ensures by running
            // BeforeBodyCatalogInit first. An exception thrown here is caught by the general catch
            // in AddBandit2BodyBanditDefSkin after the skin is already in the controller.
            Bandit2BodyBanditDefSkinAddedEvent.Invoke(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
        }

        #endregion

        /// <summary>
        /// Builds the SkinDef section by section. Each section runs inside TryCatchThrow so a
        /// failure is reported with its section label, and the skin is appended to the body's skin
        /// list only if every section succeeds.
        /// </summary>
        private static void AddBandit2BodyBanditDefSkin()
        {
            string bodyPrefabName = "Bandit2Body";
            string skinName = "BanditDef";

            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyPrefabName);

                // This uses Unity's object truth test, so a destroyed object counts as missing
                // too.
                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin because \"" + bodyPrefabName + "\" doesn't exist");
                    return;
                }

                // ModelLocator
                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // ModelTransform
                GameObject modelObject = modelLocator.modelTransform.gameObject;

                // ModelSkinController
                ModelSkinController skinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                // If modelObject is null, skinController stays null and this guard stops the
                // method.
                if (!skinController)
                {
                    InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // model renderers
                Renderer[] renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                // the skin
                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

                // icon
                TryCatchThrow("Icon", () =>
                {
                    // A missing sprite only leaves the icon null; it does not throw.
                    skin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\ElbeLio\Icons\BanditDefIcon.png");
                });

                // set name
                skin.name = skinName;

                // name token
                skin.nameToken = "DORMERIO_SKIN_BANDITDEF_NAME";

                // root object
                skin.rootObject = modelObject;

                // base skins
                TryCatchThrow("Base Skins", () =>
                {
                    // Uses the controller's first skin as the base. If the controller has no
                    // skins, the index throws and is reported as "Base Skins".
                    skin.baseSkins = new SkinDef[]
                    {
                     skinController.skins[0]
                    };
                });

                // unlockable name
                TryCatchThrow("Unlockable Name", () =>
                {
                    // A null unlockableDef leaves the skin with no unlock requirement.
                    skin.unlockableDef = null;
                });

                // game object activations
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });

                // renderer infos
                TryCatchThrow("Renderer Infos", () =>
                {
                    // Renderer indexes follow the order of GetComponentsInChildren with inactive
                    // renderers included, so the model must have at least seven renderers. Index 2
                    // is the one that receives the new material and the new mesh.
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                    new CharacterModel.RendererInfo
                    {
                        // LoadAsset returns the bundle material already loaded by ReplaceShaders,
                        // so it is already on HGStandard.
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Bandit/Bandit.mat"),
                        defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                        ignoreOverlays = false,
                        renderer = renderers[2]
                    }
                    };
                });

                // mesh replacements
                TryCatchThrow("Mesh Replacements", () =>
                {
                    skin.meshReplacements = new SkinDef.MeshReplacement[]
                    {
                    new SkinDef.MeshReplacement
                    {
                        // Only renderer 2 gets a new mesh. The null entries for renderers 0, 1, 3
                        // and 6 leave those renderers with no mesh under this skin.
                        mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\ElbeLio\Meshes\Body.mesh"),
                        renderer = renderers[2]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh = null,
                        renderer = renderers[0]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh=null,
                        renderer=renderers[1]
                    },
                    new SkinDef.MeshReplacement
                    {
                        mesh=null,
                        renderer=renderers[3]
                    },
                        new SkinDef.MeshReplacement
                    {
                        mesh=null,
                        renderer=renderers[6]
                    }
                    };
                });

                // minion replacements
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>(); // idc about this one
                });

                // projectile ghost replacements
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                // add to game
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Array.Resize allocates a new array, so the BodyCatalog entry for this body must
                // be pointed at it. Otherwise catalog lookups would still see the old list without
                // this skin.
                skinController.skins[skinController.skins.Length - 1] = skin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;

                // added event
                Bandit2BodyBanditDefSkinAdded(skin, bodyPrefab);
            }
            catch (FieldException e)
            {
                // For a FieldException, the message is the section label passed to TryCatchThrow,
                // and the inner exception holds the real error.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\"");
                InstanceLogger.LogWarning("Field causing issue: " + e.Message);
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyPrefabName + "\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Turns any exception from the action into a FieldException carrying the section label, so
        /// the caller can tell which part of the skin failed.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }

        /// <summary>
        /// Supplies the handlers that ElbeLioPlugin's before/after delegates invoke. It connects
        /// the plugin's single skin to the dynamic skin system.
        /// </summary>
        public class DynamicSkinExtension
        {
            // SkinDefModification
            private Modification BanditDefTailRootModification;

            /// <summary>
            /// The Hook is built and applied at once and is never stored, so it stays active for
            /// the whole session. From then on, SkinDef.Apply goes through the manager's
            /// SkinDefApply.
            /// </summary>
            internal void BeforeStart()
            {
                // logger to dynamic skins class
                _DynamicSkinManager.InstanceLogger = Instance.Logger;

                // hook
                new Hook(
                    typeof(SkinDef).GetMethod("Apply"),
                    (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)_DynamicSkinManager.SkinDefApply
                    ).Apply();
            }

            /// <summary>
            /// The order matters: the modification must exist before its dynamic bone data is set,
            /// and both must be in place before it is registered with the manager.
            /// </summary>
            internal void AfterStart()
            {
                InitializeModifications();
                InitializeDynamicBones();
                AddModificationsToList();
            }

            internal void BeforeBodyCatalogInit()
            {
                // events
                Bandit2BodyBanditDefSkinAddedEvent += onSkinAdded;
            }

            internal void AfterBodyCatalogInit() { }

            private void InitializeModifications()
            {
                // Passes, in this order: the tail prefab name, a bone name, the body name, the
                // skin's name token, the same 71 that AddModificationsToList uses, and the
                // plugin's asset bundle. The bundle must already be loaded.
                BanditDefTailRootModification = new Modification(
                    "TailRoot.prefab", "pelvis", "Bandit2Body", "DORMERIO_SKIN_BANDITDEF_NAME", 71, true, ElbeLioPlugin.assetBundle);
            }

            private void InitializeDynamicBones()
            {
                // The empty collider and exclusion lists give the tail bones no colliders and
                // exclude no bones. FreezeAxis.None leaves every axis free.
                BanditDefTailRootModification.dynamicBoneData = new DynamicBoneData(
                    name: "Tail",
                    damping: 0.2f,
                    elasticity: 0.05f,
                    stiffness: 0.1f,
                    colliderData: new List<DynamicBoneColliderData>(),
                    exclusions: new List<string>(),
                    freezeAxis: DynamicBone.FreezeAxis.None);
            }

            private void AddModificationsToList()
            {
                // by name
                _DynamicSkinManager.AddModification("DORMERIO_SKIN_BANDITDEF_NAME", 71, BanditDefTailRootModification);
            }

            #region Event Handling

            // skin added event
            private static void onSkinAdded(object sender, SkinAddedArgs e)
            {
                // Runs once the skin is in the body's skin list and hands the new SkinDef to the
                // manager.
                _DynamicSkinManager.AddSkinDef(e.skinDef);
            }

            #endregion
        }

        // skin added event args
        public class SkinAddedArgs : EventArgs
        {
            /// <summary>
            /// Both properties are set only by the constructor and are read-only afterwards.
            /// </summary>
            public SkinDef skinDef { get; }
            public GameObject bodyPrefab { get; }

            public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
            {
                this.skinDef = newSkinDef;
                this.bodyPrefab = newGameObject;
            }
        }

        /// <summary>
        /// Used only to mark which TryCatchThrow section failed. AddBandit2BodyBanditDefSkin
        /// catches it ahead of the general handler so it can log that section label.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException) { }
        }
    }
}
