/*
 * Hangs extra prefabs with dynamic-bone settings onto a character model whenever a registered skin
 * is applied to it. Callers file modifications per skin name token and number with AddModification
 * and register the skin with AddSkinDef. SkinDefApply has the shape of a hook around
 * SkinDef.Apply: it runs the original through orig, then drops what another skin had hung on the
 * same model and builds the new skin's modifications in number order. The three dictionaries are
 * the shared state, and both registrations must come before the skin is applied or nothing is
 * hung.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneFoxMods.DynamicSkins
{
    // this mod's bones have no colliders
    public class DynamicBoneColliderData { }

    public class DynamicBoneData
    {
        public string name;
        public float damping;
        public float elasticity;
        public float stiffness;
        public List<string> exclusions;
        public DynamicBone.FreezeAxis freezeAxis;

        public DynamicBoneData(string name, float damping, float elasticity, float stiffness, List<DynamicBoneColliderData> colliderData, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
        {
            this.name = name;
            this.damping = damping;
            this.elasticity = elasticity;
            this.stiffness = stiffness;
            this.exclusions = exclusions;
            this.freezeAxis = freezeAxis;
        }
    }

    public class Modification
    {
        public GameObject prefab;
        public string parentName;
        /// <summary>
        /// Not set by the constructor; it must be filled in before the skin is applied, since
        /// Instantiate reads its bone name, exclusions and settings.
        /// </summary>
        public DynamicBoneData dynamicBoneData;

        // The manager files it under the token and number given to AddModification; inMainSkeleton,
        // the only case here, puts the prefab into the model's own skeleton under parentName.
        public Modification(string prefabPath, string parentName, string bodyName, string affectedSkinName, int id, bool inMainSkeleton, AssetBundle assetBundle)
        {
            // A name the bundle lacks gives a null prefab; instantiating it later throws inside
            // SkinDefApply's try, which logs the failure.
            prefab = assetBundle.LoadAsset<GameObject>(prefabPath);
            this.parentName = parentName;
        }
    }

    public class DynamicSkinManager
    {
        public ManualLogSource InstanceLogger;

        // skin name token -> its modifications in the order of their number
        private readonly Dictionary<string, SortedDictionary<int, Modification>> modifications = new Dictionary<string, SortedDictionary<int, Modification>>();
        // skin name token -> the skin, once it is in the game
        private readonly Dictionary<string, SkinDef> skinDefs = new Dictionary<string, SkinDef>();
        // model -> the skin it wears and the modifications hung on it
        private readonly Dictionary<GameObject, (SkinDef skin, List<GameObject> instances)> appliedModifications = new Dictionary<GameObject, (SkinDef, List<GameObject>)>();

        public void AddModification(string skinNameToken, int id, Modification modification)
        {
            // The first modification for a token creates its sorted map, so numbers added as 2
            // then 1 are still built as 1, 2.
            if (!modifications.TryGetValue(skinNameToken, out SortedDictionary<int, Modification> skinModifications))
            {
                modifications[skinNameToken] = skinModifications = new SortedDictionary<int, Modification>();
            }
            // A repeated number for the same token replaces the earlier modification.
            skinModifications[id] = modification;
        }

        public void AddSkinDef(SkinDef skinDef)
        {
            // Keyed by token, so a second skin with the same token replaces the first, which then
            // fails the ContainsValue check in SkinDefApply.
            skinDefs[skinDef.nameToken] = skinDef;
        }

        public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            // The skin's own materials and meshes are set first, and this runs even if the hanging
            // below fails.
            orig(self, modelObject);

            try
            {
                // destroyed models are forgotten
                foreach (GameObject model in appliedModifications.Keys.Where(model => !model).ToList())
                {
                    appliedModifications.Remove(model);
                }

                if (appliedModifications.TryGetValue(modelObject, out var applied))
                {
                    // Applying the same skin again keeps its instances, so repeated Apply calls
                    // hang only one set.
                    if (applied.skin == self)
                    {
                        return;
                    }
                    // Another skin on this model: its instances are destroyed and the entry
                    // forgotten before the new skin's are built.
                    foreach (GameObject instance in applied.instances)
                    {
                        Object.Destroy(instance);
                    }
                    appliedModifications.Remove(modelObject);
                }

                // Only a skin passed to AddSkinDef whose token has modifications gets any;
                // otherwise the model is left without an entry.
                if (!skinDefs.ContainsValue(self) || !modifications.TryGetValue(self.nameToken, out SortedDictionary<int, Modification> skinModifications))
                {
                    return;
                }
                // Gathered once, inactive bones included, and shared by every modification of the
                // skin.
                Transform[] modelBones = modelObject.GetComponentsInChildren<Transform>(true);
                // ToList builds every instance now, inside the try; if one throws, no entry for
                // the model is stored.
                appliedModifications[modelObject] = (self, skinModifications.Values.Select(modification => Instantiate(modification, modelBones)).ToList());
            }
            catch (Exception e)
            {
                // InstanceLogger has to be set by the owner before any failure reaches here.
                InstanceLogger.LogWarning("Failed to apply the modifications of \"" + self.nameToken + "\"");
                InstanceLogger.LogError(e);
            }
        }

        // Puts the prefab under its bone and gives it a dynamic bone rooted inside it.
        private static GameObject Instantiate(Modification modification, Transform[] modelBones)
        {
            // The parent is the first transform named parentName in depth-first order, the model
            // itself included; First throws when none matches.
            GameObject instance = Object.Instantiate(modification.prefab, modelBones.First(bone => bone.name == modification.parentName));
            Transform[] bones = instance.GetComponentsInChildren<Transform>(true);
            DynamicBoneData data = modification.dynamicBoneData;
            DynamicBone dynamicBone = instance.AddComponent<DynamicBone>();
            // The root is searched among the instance's own transforms, the instance included.
            dynamicBone.m_Root = bones.First(bone => bone.name == data.name);
            dynamicBone.m_Damping = data.damping;
            dynamicBone.m_Elasticity = data.elasticity;
            dynamicBone.m_Stiffness = data.stiffness;
            // Every bone whose name is listed is excluded, so duplicate names are all excluded.
            dynamicBone.m_Exclusions = bones.Where(bone => data.exclusions.Contains(bone.name)).ToList();
            dynamicBone.m_FreezeAxis = data.freezeAxis;
            return instance;
        }
    }
}
