/*
 * Registers three custom synergies for the templar armor, builds a custom shield animation and
 * inventory icon for the shield synergy, and applies them through Harmony patches. RegisterAll
 * must run once at startup, because it fills the bow ID set, the prefab and the icon sprite ids
 * that the helpers and patches read later. When a shield item is used with the synergy active, the
 * Use postfix hides the vanilla shield sprite and spawns a copy of the custom prefab, and a
 * cleanup component destroys that copy once the shield ends. Other patches swap the shield icon
 * every frame, scale voluntary movement while shielding, and make the armor count as heavy boots
 * for flag checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Alexandria.ItemAPI;
using Alexandria.VisualAPI;
using Gungeon;

namespace TemplarItems
{
    public static class TemplarArmorSynergies
    {
        public const string SteadyBulwarkSynergyName = "Armored Advance";
        public const string CrossbowSynergyName = "A Familiar Weapon";
        public const string HeavyPlatingSynergyName = "Heavy Plating";
        /// <summary>
        /// Multiplier the NoMotionModifier prefix applies to voluntary velocity while the shield
        /// synergy is active, so an input velocity of (4, 0) becomes (2, 0).
        /// </summary>
        public const float ShieldMovementFraction = 0.5f;

        private const string CustomUpClipName = "templar_shield_up";
        private const string CustomOnClipName = "templar_shield_on";
        private const string CustomIconSpritePath = "TemplarItems/Resources/TemplarShield/shield_idle_001";
        /// <summary>
        /// Item id used to fetch the shield prototype whose sprite collection receives the custom
        /// icon.
        /// </summary>
        private const int ShieldOfTheMaidenId = 447;

        /// <summary>
        /// Both ids stay at -1 until BuildCustomShieldIcon succeeds, and the icon swap patch does
        /// nothing while OriginalIconSpriteId is below zero.
        /// </summary>
        internal static int OriginalIconSpriteId = -1;
        internal static int CustomIconSpriteId = -1;
        private static GameObject _customShieldVisualPrefab;
        /// <summary>
        /// Null until RegisterCrossbowSynergy runs, and IsBowTypeGun returns false while it is
        /// null.
        /// </summary>
        private static HashSet<int> _bowTypeGunIds;

        /// <summary>
        /// Call once, since each call adds the synergies again and builds a new prefab and icon
        /// sprite.
        /// </summary>
        public static void RegisterAll()
        {
            CustomSynergies.Add(
                SteadyBulwarkSynergyName,
                new List<string>
                {
                    "tkc:templar_armor",
                    "shield_of_the_maiden"
                },
                null,
                true
            );

            CustomSynergies.Add(
                HeavyPlatingSynergyName,
                new List<string>
                {
                    "tkc:templar_armor",
                    "tkc:reinforced_pauldrons"
                },
                null,
                true
            );

            RegisterCrossbowSynergy();
            BuildCustomShieldVisualPrefab();
            BuildCustomShieldIcon();
        }

        private static void RegisterCrossbowSynergy()
        {
            // Names missing from the item database are left out of the ID set, but the full name
            // list is still passed to CustomSynergies.Add.
            var bowTypeGuns = new List<string>
            {
                "bow",
                "charmed_bow",
                "crossbow",
                "sticky_crossbow",
                "shotbow",
                "triple_crossbow",
                "crescent_crossbow",
                "gunbow",
                "wristbow",
                "real_cool_bow",
            };

            _bowTypeGunIds = new HashSet<int>();
            foreach (string name in bowTypeGuns)
            {
                if (Game.Items.ContainsID(name))
                {
                    _bowTypeGunIds.Add(Game.Items[name].PickupObjectId);
                }
            }

            AdvancedSynergyEntry entry = CustomSynergies.Add(
                CrossbowSynergyName,
                new List<string>
                {
                    "tkc:templar_armor",
                },
                bowTypeGuns,
                true
            );

            // A null entry is only logged, and the ID set built above is kept, so IsBowTypeGun
            // still works.
            if (entry == null)
            {
                Plugin.Log("[A familiar weapon] Failed to register synergy.", "#FF0000");
            }
        }

        internal static bool IsBowTypeGun(Gun gun)
        {
            return gun != null && _bowTypeGunIds != null && _bowTypeGunIds.Contains(gun.PickupObjectId);
        }

        /// <summary>
        /// Returns new instances on each call, so every caller can add and later remove its own
        /// modifiers; all four are additive, for example damage gets +0.25 and accuracy gets -0.25.
        /// </summary>
        internal static StatModifier[] CreateCrossbowSynergyModifiers()
        {
            return new[]
            {
                new StatModifier { statToBoost = PlayerStats.StatType.Damage, amount = 0.25f, modifyType = StatModifier.ModifyMethod.ADDITIVE },
                new StatModifier { statToBoost = PlayerStats.StatType.ProjectileSpeed, amount = 0.5f,  modifyType = StatModifier.ModifyMethod.ADDITIVE },
                new StatModifier { statToBoost = PlayerStats.StatType.AmmoCapacityMultiplier, amount = 0.5f, modifyType = StatModifier.ModifyMethod.ADDITIVE },
                new StatModifier { statToBoost = PlayerStats.StatType.Accuracy, amount = -0.25f, modifyType = StatModifier.ModifyMethod.ADDITIVE },
            };
        }

        /// <summary>
        /// The icon is added to the prototype's own sprite collection, so the icon swap patch can
        /// switch between the two sprites with SetSprite by id alone; the original id is read
        /// before anything is added.
        /// </summary>
        private static void BuildCustomShieldIcon()
        {
            PickupObject proto = PickupObjectDatabase.GetById(ShieldOfTheMaidenId);
            var shieldProto = proto as ActiveShieldItem;
            if (shieldProto == null || shieldProto.sprite == null)
            {
                Plugin.Log("[Steady Bulwark] Could not find shield prototype/sprite for icon swap.", "#FF0000");
                return;
            }

            OriginalIconSpriteId = shieldProto.sprite.spriteId;
            Assembly assembly = typeof(TemplarArmorSynergies).Assembly;

            CustomIconSpriteId = SpriteBuilder.AddSpriteToCollection(
                CustomIconSpritePath,
                shieldProto.sprite.Collection,
                assembly
            );

            Plugin.Log("[Steady Bulwark] Custom shield icon registered.");
        }

        /// <summary>
        /// Builds one template object holding both clips in the same animator library: "up" from
        /// the first frame's sprite object, and "on" appended by AddClip.
        /// </summary>
        private static void BuildCustomShieldVisualPrefab()
        {
            Assembly assembly = typeof(TemplarArmorSynergies).Assembly;

            var upSprites = new List<string>
            {
                "TemplarItems/Resources/TemplarShield/shield_up_001",
                "TemplarItems/Resources/TemplarShield/shield_up_002",
                "TemplarItems/Resources/TemplarShield/shield_up_003",
                "TemplarItems/Resources/TemplarShield/shield_up_004",
                "TemplarItems/Resources/TemplarShield/shield_up_005",
                "TemplarItems/Resources/TemplarShield/shield_up_006",
            };

            var onSprites = new List<string>
            {
                "TemplarItems/Resources/TemplarShield/shield_on_001",
                "TemplarItems/Resources/TemplarShield/shield_on_002",
                "TemplarItems/Resources/TemplarShield/shield_on_003",
                "TemplarItems/Resources/TemplarShield/shield_on_004",
                "TemplarItems/Resources/TemplarShield/shield_on_005",
                "TemplarItems/Resources/TemplarShield/shield_on_006",
            };

            // The first "up" frame creates the GameObject and its tk2dSprite, and
            // ConstructCollection then builds the collection the clips use.
            GameObject shieldGO = SpriteBuilder.SpriteFromResource(upSprites[0], null, assembly);
            shieldGO.name = "TemplarShieldVisual";

            tk2dSpriteCollectionData collection = SpriteBuilder.ConstructCollection(shieldGO, "TemplarShieldVisual_Collection");

            // The "up" clip plays once at 12 fps. When it finishes, the handler that
            // ShowCustomShieldVisual gives each copy starts the looping "on" clip.
            AnimationBuilder.AddAnimationToObject(
                shieldGO,
                collection,
                CustomUpClipName,
                upSprites,
                12,
                new Vector2(20f, 18f),
                Vector2.zero,
                tk2dBaseSprite.Anchor.MiddleCenter,
                tk2dSpriteAnimationClip.WrapMode.Once
            );

            var shieldSprite = shieldGO.GetComponent<tk2dSprite>();
            // The "on" frames get a smaller collider box (16 by 15 pixels) than the 20 by 18 given
            // to the "up" clip.
            AddClip(collection, shieldSprite.spriteAnimator, CustomOnClipName, tk2dSpriteAnimationClip.WrapMode.Loop, onSprites, 12, new Vector2(16f, 15f));

            // The template is stored for later Instantiate calls, and ShowCustomShieldVisual
            // activates each copy explicitly.
            shieldGO.MakeFakePrefab();
            _customShieldVisualPrefab = shieldGO;

            Plugin.Log("[Steady Bulwark] Custom shield visual prefab built.");
        }

        internal static void ShowCustomShieldVisual(PlayerController user, ActiveShieldItem shieldItem, tk2dSprite vanillaShieldSprite)
        {
            // A hidden vanilla sprite means a copy is already showing, because the cleanup
            // component keeps it hidden while the copy lives, so this check stops a second copy
            // from spawning.
            if (_customShieldVisualPrefab == null || !vanillaShieldSprite.renderer.enabled)
            {
                return;
            }

            vanillaShieldSprite.renderer.enabled = false;

            // Parented to the player so the copy follows them, at a fixed local offset from the
            // player's origin.
            GameObject copy = UnityEngine.Object.Instantiate(_customShieldVisualPrefab, user.transform);
            copy.transform.localPosition = new Vector3(0.5f, 0.5625f, 0f);
            copy.SetActive(true);

            var customSprite = copy.GetComponent<tk2dSprite>();
            // Taking the player's sorting layer and order makes the shield draw in the same layer
            // as the player.
            if (user.sprite != null && user.sprite.renderer != null && customSprite.renderer != null)
            {
                customSprite.renderer.sortingLayerName = user.sprite.renderer.sortingLayerName;
                customSprite.renderer.sortingOrder = user.sprite.renderer.sortingOrder;
            }

            var cleanup = copy.AddComponent<TemplarShieldVisualCleanup>();
            cleanup.ShieldItem = shieldItem;
            cleanup.VanillaSprite = vanillaShieldSprite;

            // The cleanup component applies the same height again in every Update, keeping the
            // depth consistent as the player moves.
            customSprite.HeightOffGround = 1.0625f;
            customSprite.UpdateZDepth();

            // Instantiating copies no event handlers, so each copy gets its own.
            customSprite.spriteAnimator.AnimationCompleted += delegate (tk2dSpriteAnimator a, tk2dSpriteAnimationClip clip)
            {
                if (clip.name == CustomUpClipName)
                {
                    a.Play(CustomOnClipName);
                }
            };
            customSprite.spriteAnimator.Play(CustomUpClipName);
        }

        /// <summary>
        /// Adds every sprite path to the collection, sets each definition's collider box from pixel
        /// sizes divided by 16 (16 by 15 becomes a corner at (1, 0.9375)) and anchors it at the
        /// middle center, then appends a clip of those frames to the animator's library.
        /// </summary>
        private static void AddClip(
            tk2dSpriteCollectionData collection,
            tk2dSpriteAnimator animator,
            string clipName,
            tk2dSpriteAnimationClip.WrapMode wrapMode,
            List<string> spritePaths,
            int fps,
            Vector2 colliderDimensions)
        {
            Assembly assembly = typeof(TemplarArmorSynergies).Assembly;
            var frames = new tk2dSpriteAnimationFrame[spritePaths.Count];

            for (int i = 0; i < spritePaths.Count; i++)
            {
                int spriteId = SpriteBuilder.AddSpriteToCollection(spritePaths[i], collection, assembly);
                tk2dSpriteDefinition definition = collection.spriteDefinitions[spriteId];

                definition.colliderVertices = new[]
                {
                    new Vector3(0f, 0f, 0f),
                    new Vector3(colliderDimensions.x / 16f, colliderDimensions.y / 16f, 0f)
                };
                GunTools.ConstructOffsetsFromAnchor(definition, tk2dBaseSprite.Anchor.MiddleCenter);

                frames[i] = new tk2dSpriteAnimationFrame
                {
                    spriteId = spriteId,
                    spriteCollection = collection
                };
            }

            var clip = new tk2dSpriteAnimationClip
            {
                name = clipName,
                fps = fps,
                frames = frames,
                wrapMode = wrapMode
            };

            // Grows the clips array by one and writes the new clip into the last slot, so existing
            // clips keep their indices.
            int oldLength = animator.Library.clips.Length;
            Array.Resize(ref animator.Library.clips, oldLength + 1);
            animator.Library.clips[oldLength] = clip;
        }
    }

    /// <summary>
    /// Lives on each spawned shield copy and ties its lifetime, depth, flicker and the hiding of
    /// the vanilla sprite to the shield item it was given.
    /// </summary>
    internal class TemplarShieldVisualCleanup : MonoBehaviour
    {
        public ActiveShieldItem ShieldItem;
        public tk2dSprite VanillaSprite;

        private tk2dSprite _sprite;

        private void Awake()
        {
            _sprite = GetComponent<tk2dSprite>();
        }

        private void Update()
        {
            // Destroying the copy once the shield is inactive or gone stops LateUpdate from hiding
            // the vanilla sprite, and ShowCustomShieldVisual can then pass its guard on the next
            // use.
            if (ShieldItem == null || !ShieldItem.IsCurrentlyActive)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            if (_sprite != null)
            {
                _sprite.HeightOffGround = 1.0625f;
                _sprite.UpdateZDepth();
            }

            // Example: MaxShieldTime 6, DurationPortionToFlicker 1 and ActivePercentage 0.9 give
            // remaining 5.4, which is above 5, so flickering is true; 5.4 times 6 is 32.4, its
            // fractional part 0.4 is not above 0.5, so the sprite is hidden on that frame.
            float remaining = ShieldItem.ActivePercentage * ShieldItem.MaxShieldTime;
            bool flickering = remaining > ShieldItem.MaxShieldTime - ShieldItem.DurationPortionToFlicker;

            if (_sprite != null)
            {
                // Outside the flicker window the sprite is always shown; inside it, the sprite
                // toggles six times per unit of remaining.
                _sprite.renderer.enabled = !flickering || ((remaining * 6f) % 1f > 0.5f);
            }
        }

        private void LateUpdate()
        {
            // Runs after the Update calls of the frame and hides the vanilla shield again if
            // anything turned it back on.
            if (VanillaSprite != null && VanillaSprite.renderer.enabled)
            {
                VanillaSprite.renderer.enabled = false;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "Use")]
    internal static class TemplarArmor_SteadyBulwarkShieldSkin_Patch
    {
        /// <summary>
        /// Runs after Use; only when the item is an active shield and its user has the synergy does
        /// it read the private instanceShieldSprite field through Traverse and show the custom
        /// visual.
        /// </summary>
        private static void Postfix(PlayerItem __instance, PlayerController user)
        {
            if (!(__instance is ActiveShieldItem shieldItem) || !__instance.IsCurrentlyActive)
            {
                return;
            }

            if (user == null
                || !CustomSynergies.PlayerHasActiveSynergy(user, TemplarArmorSynergies.SteadyBulwarkSynergyName))
            {
                return;
            }

            var shieldSprite = Traverse.Create(__instance).Field("instanceShieldSprite").GetValue<tk2dSprite>();
            if (shieldSprite != null)
            {
                TemplarArmorSynergies.ShowCustomShieldVisual(user, shieldItem, shieldSprite);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerItem), "Update")]
    internal static class TemplarArmor_SteadyBulwarkIconSwap_Patch
    {
        /// <summary>
        /// Checks every frame so the icon follows the owner's synergy state; with no owner it shows
        /// the original sprite.
        /// </summary>
        private static void Postfix(PlayerItem __instance)
        {
            if (!(__instance is ActiveShieldItem) || __instance.sprite == null || TemplarArmorSynergies.OriginalIconSpriteId < 0)
            {
                return;
            }

            bool synergyActive = __instance.LastOwner != null
                && CustomSynergies.PlayerHasActiveSynergy(__instance.LastOwner, TemplarArmorSynergies.SteadyBulwarkSynergyName);

            int desiredSpriteId = synergyActive
                ? TemplarArmorSynergies.CustomIconSpriteId
                : TemplarArmorSynergies.OriginalIconSpriteId;

            // Comparing first avoids calling SetSprite on frames where the icon already matches.
            if (__instance.sprite.spriteId != desiredSpriteId)
            {
                __instance.sprite.SetSprite(desiredSpriteId);
            }
        }
    }

    [HarmonyPatch(typeof(ActiveShieldItem), "NoMotionModifier")]
    internal static class TemplarArmor_SteadyBulwark_Patch
    {
        /// <summary>
        /// Returning false skips the original method and keeps only the scaled voluntary velocity;
        /// returning true lets the original run with its arguments unchanged.
        /// </summary>
        private static bool Prefix(
            ActiveShieldItem __instance,
            ref Vector2 voluntaryVel,
            ref Vector2 involuntaryVel)
        {
            PlayerController player = __instance.LastOwner;
            if (player != null
                && CustomSynergies.PlayerHasActiveSynergy(player, TemplarArmorSynergies.SteadyBulwarkSynergyName))
            {
                voluntaryVel = voluntaryVel * TemplarArmorSynergies.ShieldMovementFraction;
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PassiveItem), "IsFlagSetForCharacter")]
    internal static class TemplarArmor_GrantsHeavyBootsFooting_Patch
    {
        /// <summary>
        /// Only ever changes a false result to true, and only for heavy-boots flag queries on a
        /// player who holds the templar armor; all other queries pass through untouched.
        /// </summary>
        private static void Postfix(PlayerController player, Type flagType, ref bool __result)
        {
            if (__result || flagType != typeof(HeavyBootsItem) || player == null) return;
            if (player.HasPickupID(TemplarArmor.TemplarArmorId)) __result = true;
        }
    }

}
