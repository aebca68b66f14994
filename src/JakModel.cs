/*
 * Swaps a body prefab's model for an instance of another prefab and rewires the body's components
 * to it. Install places the instance where the old model was, links CharacterModel, the core
 * transform, hurtboxes, direction and aim components to the body, points ModelLocator at it,
 * converts its materials' shaders, and only then destroys the old model. MaterialTemplate must be
 * set before Install or PrepareMaterials, because both read its shader.
 */
using System;
using UnityEngine;
using RoR2;

namespace JakSurvivor
{
    internal static class JakModel
    {
        // Commando material whose shader the model's materials adopt.
        public const string MaterialTemplateKey = "RoR2/Base/Commando/matCommandoDualies.mat";
        /// <summary>
        /// A null template makes PrepareMaterials throw when it reads the shader.
        /// </summary>
        public static Material MaterialTemplate { get; set; }

        public static void Install(GameObject bodyPrefab, GameObject prefab, ItemDisplayRuleSet itemDisplays)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            var instance = UnityEngine.Object.Instantiate(prefab, oldModel.parent);
            instance.name = "mdlJak";
            instance.transform.localPosition = oldModel.localPosition;
            instance.transform.localRotation = oldModel.localRotation;
            instance.transform.localScale = oldModel.localScale;
            var model = instance.GetComponent<CharacterModel>();
            var body = bodyPrefab.GetComponent<CharacterBody>();
            model.body = body;
            model.itemDisplayRuleSet = itemDisplays;
            // Requires a child registered as "Core" in the instance's ChildLocator.
            body.overrideCoreTransform = instance.GetComponent<ChildLocator>().FindChild("Core");
            // Hurtboxes report to the body's health component.
            foreach (var hurtbox in instance.GetComponent<HurtBoxGroup>().hurtBoxes)
                hurtbox.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            locator.modelTransform = instance.transform;

            var direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction)
            {
                direction.modelAnimator = instance.GetComponent<Animator>();
                // Direction targets that pointed into the old model move to the new root, since
                // the old one is destroyed below; other targets are left alone.
                if (direction.targetTransform && (direction.targetTransform == oldModel || direction.targetTransform.IsChildOf(oldModel)))
                    direction.targetTransform = instance.transform;
                if (direction.overrideAnimatorForwardTransform && direction.overrideAnimatorForwardTransform.IsChildOf(oldModel))
                    direction.overrideAnimatorForwardTransform = instance.transform;
            }
            // Every AimAnimator on the instance root gets the body's input bank and direction
            // component.
            foreach (var aim in instance.GetComponents<AimAnimator>())
            {
                aim.inputBank = bodyPrefab.GetComponent<InputBankTest>();
                aim.directionComponent = direction;
            }
            PrepareMaterials(instance);
            // DestroyImmediate removes the old model at once rather than at frame end, so the
            // prefab never carries both models.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
        }

        public static void PrepareMaterials(GameObject model)
        {
            // Needs a JakVisuals somewhere under the model, inactive objects included; its armed
            // and dark material lists are edited in place.
            var visuals = model.GetComponentInChildren<JakVisuals>(true);
            foreach (var material in visuals.armedMaterials)
                if (material) material.shader = MaterialTemplate.shader;
            foreach (var material in visuals.darkMaterials)
                if (material) material.shader = MaterialTemplate.shader;
        }

        // CharacterModel batching keeps a cached RendererInfo.defaultMaterial. Changing the cached
        // value in place lets the model's change callback write the same handful of material
        // instances to every mesh, instead of recreating that body-wide state for each renderer.
        public static void SetMaterial(CharacterModel.RendererInfo[] infos, Renderer renderer, Material material)
        {
            renderer.sharedMaterial = material;
            // Every cached entry for this renderer is updated, not just the first.
            for (var i = 0; i < infos.Length; i++)
                if (infos[i].renderer == renderer) infos[i].defaultMaterial = material;
        }
    }
}
