// Stand-in for the game's own classes (namespace RoR2), which can't be had here: only the members
// that the plug-in, the DynamicSkins code and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class ResourceAvailability
    {
        internal Action onAvailable;

        /// <summary>
        /// Only queues the callback, even after Init has run; the game's ResourceAvailability calls
        /// it at once when already available.
        /// </summary>
        public void CallWhenAvailable(Action callback) => onAvailable += callback;
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins;
        private static GameObject[] bodyPrefabs;

        // What the game does once its content has loaded: takes the body prefabs, sets each body's
        // skins from its model's ModelSkinController, then calls back whoever waits for it.
        public static void Init(params GameObject[] bodyPrefabs)
        {
            BodyCatalog.bodyPrefabs = bodyPrefabs;
            skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            // Every call runs all queued callbacks again, so each Init here repeats what waiting
            // code does.
            availability.onAvailable?.Invoke();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public enum BodyIndex { None = -1 }

    public class Language
    {
        private readonly Dictionary<string, string> ownStrings;
        private Dictionary<string, string> strings;

        public Language(Dictionary<string, string> ownStrings) => this.ownStrings = ownStrings;

        // loads the game's own strings
        public void LoadStrings() => strings = new Dictionary<string, string>(ownStrings);

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out string localizedString) ? localizedString : token;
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

        // Like the game baking the skin, fails when rootObject is not set.
        private void Awake()
        {
            if (!rootObject)
            {
                throw new InvalidOperationException("SkinDef " + name + " has no rootObject");
            }
        }

        /// <summary>
        /// Sets only each listed renderer's material and mesh; the game's Apply also handles
        /// activations and its other baked parts.
        /// </summary>
        public void Apply(GameObject modelObject)
        {
            foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
            {
                rendererInfo.renderer.material = rendererInfo.defaultMaterial;
            }
            foreach (MeshReplacement meshReplacement in meshReplacements)
            {
                meshReplacement.renderer.mesh = meshReplacement.mesh;
            }
        }

        public struct GameObjectActivation { }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement { }

        public struct ProjectileGhostReplacement { }
    }

    public class UnlockableDef : ScriptableObject { }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }
}
