/*
 * Replacement for the Alexandria modding library, which is not here, written from what the
 * plug-in calls: items built from embedded PNG sprites and registered in the game's database,
 * stat modifiers, cooldowns, custom synergies, sprite collections and animations, loot pools and
 * contact-damage immunity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Alexandria.ItemAPI
{
    public static class ItemBuilder
    {
        public enum CooldownType
        {
            Timed,
            Damage,
            PerRoom,
            None
        }

        /// <summary>
        /// Gives the object a sprite made from the calling assembly's embedded PNG and the item's
        /// name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject AddSpriteToObject(string name, string resourcePath, GameObject obj)
        {
            SpriteBuilder.SpriteFromResource(resourcePath, obj, Assembly.GetCallingAssembly());
            obj.name = name;
            return obj;
        }

        /// <summary>
        /// Registers the item in the game's database and as "prefix:lower_case_name", keeps its
        /// descriptions and makes its object a hidden prefab.
        /// </summary>
        public static void SetupItem(PickupObject item, string shortDesc, string longDesc, string idPool)
        {
            string id = idPool + ":" + item.name.ToLowerInvariant().Replace(" ", "_");
            PickupObjectDatabase.Add(item);
            Gungeon.Game.Items.Add(id, item);
            item.shortDescription = shortDesc;
            item.longDescription = longDesc;
            item.gameObject.MakeFakePrefab();
        }

        public static StatModifier AddPassiveStatModifier(PassiveItem item, PlayerStats.StatType statType, float amount, StatModifier.ModifyMethod method = StatModifier.ModifyMethod.ADDITIVE)
        {
            var modifier = new StatModifier { statToBoost = statType, amount = amount, modifyType = method };
            StatModifier[] modifiers = item.passiveStatModifiers ?? new StatModifier[0];
            item.passiveStatModifiers = modifiers.Concat(new[] { modifier }).ToArray();
            return modifier;
        }

        public static void SetCooldownType(PlayerItem item, CooldownType cooldownType, float value)
        {
            item.damageCooldown = cooldownType == CooldownType.Damage ? value : 0f;
            item.roomCooldown = cooldownType == CooldownType.PerRoom ? (int)value : 0;
            item.timeCooldown = cooldownType == CooldownType.Timed ? value : 0f;
        }
    }

    public static class FakePrefab
    {
        /// <summary>
        /// Turns the object into a template: inactive, so it neither shows nor runs, and kept
        /// across scenes. Copies are made with Instantiate and switched on.
        /// </summary>
        public static GameObject MakeFakePrefab(this GameObject obj)
        {
            obj.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(obj);
            return obj;
        }
    }

    public static class CustomSynergies
    {
        /// <summary>
        /// Adds a synergy over game ids such as "bow" or "tkc:templar_armor"; null when an id is
        /// unknown.
        /// </summary>
        public static AdvancedSynergyEntry Add(string name, List<string> mandatoryConsoleIDs, List<string> optionalConsoleIDs = null, bool ignoreLichEyeBullets = true)
        {
            List<string> optional = optionalConsoleIDs ?? new List<string>();
            if (!mandatoryConsoleIDs.Concat(optional).All(Gungeon.Game.Items.ContainsID)) return null;
            var entry = new AdvancedSynergyEntry
            {
                NameKey = name,
                MandatoryItemIDs = mandatoryConsoleIDs.Select(id => Gungeon.Game.Items[id].PickupObjectId).ToList(),
                OptionalItemIDs = optional.Select(id => Gungeon.Game.Items[id].PickupObjectId).ToList(),
                IgnoreLichEyeBullets = ignoreLichEyeBullets
            };
            GameManager.Instance.synergies.Add(entry);
            return entry;
        }

        public static bool PlayerHasActiveSynergy(PlayerController player, string synergyNameToCheck)
        {
            return GameManager.Instance.synergies.Any(s => s.NameKey == synergyNameToCheck && s.SynergyIsActive(player));
        }
    }

    public static class SpriteBuilder
    {
        private const float PixelsPerUnit = 16f;
        private static tk2dSpriteCollectionData _itemCollection;

        /// <summary>
        /// A sprite showing the embedded PNG, on the given object or a new one; the image goes
        /// into a shared item collection.
        /// </summary>
        public static GameObject SpriteFromResource(string spriteName, GameObject obj = null, Assembly assembly = null)
        {
            if (_itemCollection == null)
            {
                var holder = new GameObject("ItemAPI_Collection");
                holder.MakeFakePrefab();
                _itemCollection = ConstructCollection(holder, "ItemAPI_Collection");
            }
            int id = AddSpriteToCollection(spriteName, _itemCollection, assembly ?? Assembly.GetCallingAssembly());
            GameObject target = obj ?? new GameObject(spriteName.Substring(spriteName.LastIndexOf('/') + 1));
            tk2dSprite sprite = target.GetComponent<tk2dSprite>() ?? target.AddComponent<tk2dSprite>();
            sprite.Collection = _itemCollection;
            sprite.SetSprite(id);
            return target;
        }

        public static tk2dSpriteCollectionData ConstructCollection(GameObject obj, string name)
        {
            var collection = obj.AddComponent<tk2dSpriteCollectionData>();
            collection.spriteCollectionName = name;
            return collection;
        }

        /// <summary>
        /// Adds a definition for the embedded PNG ("A/B/C" is resource "A.B.C.png"), sized at 16
        /// pixels a unit from its lower left corner; returns its sprite id. A missing PNG is an
        /// error.
        /// </summary>
        public static int AddSpriteToCollection(string resourcePath, tk2dSpriteCollectionData collection, Assembly assembly = null)
        {
            assembly = assembly ?? Assembly.GetCallingAssembly();
            string resourceName = resourcePath.Replace('/', '.').Replace('\\', '.') + ".png";
            byte[] bytes;
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) throw new FileNotFoundException("No embedded sprite " + resourceName + " in " + assembly.GetName().Name);
                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, bytes)) throw new InvalidDataException(resourceName + " is not a PNG");
            string name = resourcePath.Substring(resourcePath.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            texture.name = name;
            var material = new Material { name = name, mainTexture = texture };
            float width = texture.width / PixelsPerUnit;
            float height = texture.height / PixelsPerUnit;
            var definition = new tk2dSpriteDefinition
            {
                name = name,
                material = material,
                materialInst = material,
                uvs = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
                position1 = new Vector3(width, 0f, 0f),
                position2 = new Vector3(0f, height, 0f),
                position3 = new Vector3(width, height, 0f),
                boundsDataCenter = new Vector3(width / 2f, height / 2f, 0f),
                boundsDataExtents = new Vector3(width, height, 0f),
                untrimmedBoundsDataCenter = new Vector3(width / 2f, height / 2f, 0f),
                untrimmedBoundsDataExtents = new Vector3(width, height, 0f),
                colliderVertices = new[] { new Vector3(width / 2f, height / 2f, 0f), new Vector3(width / 2f, height / 2f, 0f) }
            };
            collection.spriteDefinitions = collection.spriteDefinitions.Concat(new[] { definition }).ToArray();
            return collection.spriteDefinitions.Length - 1;
        }
    }

    public static class GunTools
    {
        /// <summary>
        /// Moves the definition so the anchor point sits at its origin; MiddleCenter centres it.
        /// </summary>
        public static void ConstructOffsetsFromAnchor(tk2dSpriteDefinition def, tk2dBaseSprite.Anchor anchor)
        {
            Vector3 size = def.position3 - def.position0;
            Vector3 anchorPoint = anchor == tk2dBaseSprite.Anchor.MiddleCenter
                ? def.position0 + new Vector3(size.x / 2f, size.y / 2f, 0f)
                : def.position0;
            Vector3 shift = Vector3.zero - anchorPoint;
            def.position0 += shift;
            def.position1 += shift;
            def.position2 += shift;
            def.position3 += shift;
            def.boundsDataCenter += shift;
            def.untrimmedBoundsDataCenter += shift;
            if (def.colliderVertices != null && def.colliderVertices.Length > 0) def.colliderVertices[0] += shift;
        }
    }
}

namespace Alexandria.VisualAPI
{
    using Alexandria.ItemAPI;

    public static class AnimationBuilder
    {
        /// <summary>
        /// Adds a clip of the calling assembly's embedded PNGs to the object's animator, creating
        /// the animator and its library on the object when missing. Collider sizes and offsets
        /// are in pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static tk2dSpriteAnimationClip AddAnimationToObject(this GameObject obj, tk2dSpriteCollectionData collection, string name, List<string> spritePaths, int fps, Vector2 colliderDimensions, Vector2 colliderOffsets, tk2dBaseSprite.Anchor anchor, tk2dSpriteAnimationClip.WrapMode wrapMode, bool isDefault = false)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            tk2dSpriteAnimator animator = obj.GetComponent<tk2dSpriteAnimator>() ?? obj.AddComponent<tk2dSpriteAnimator>();
            if (animator.Library == null) animator.Library = obj.GetComponent<tk2dSpriteAnimation>() ?? obj.AddComponent<tk2dSpriteAnimation>();
            var frames = new List<tk2dSpriteAnimationFrame>();
            foreach (string path in spritePaths)
            {
                int id = SpriteBuilder.AddSpriteToCollection(path, collection, assembly);
                tk2dSpriteDefinition def = collection.spriteDefinitions[id];
                def.colliderVertices = new[]
                {
                    new Vector3(colliderOffsets.x / 16f, colliderOffsets.y / 16f, 0f),
                    new Vector3(colliderDimensions.x / 32f, colliderDimensions.y / 32f, 0f)
                };
                GunTools.ConstructOffsetsFromAnchor(def, anchor);
                frames.Add(new tk2dSpriteAnimationFrame { spriteCollection = collection, spriteId = id });
            }
            var clip = new tk2dSpriteAnimationClip { name = name, fps = fps, frames = frames.ToArray(), wrapMode = wrapMode };
            tk2dSpriteAnimation library = animator.Library;
            library.clips = library.clips.Concat(new[] { clip }).ToArray();
            if (isDefault) animator.DefaultClipId = library.clips.Length - 1;
            return clip;
        }
    }
}

namespace Alexandria.Misc
{
    public static class LootUtility
    {
        public static void AddItemToPool(GenericLootTable table, PickupObject item, float weight = 1f)
        {
            table.entries.Add(new KeyValuePair<PickupObject, float>(item, weight));
        }
    }

    public static class PlayerOverrides
    {
        private static readonly ConditionalWeakTable<PlayerController, HashSet<string>> ImmunityKeys =
            new ConditionalWeakTable<PlayerController, HashSet<string>>();

        /// <summary>
        /// Each key turns the immunity on for its own reason; the player takes contact damage
        /// again once no key is left.
        /// </summary>
        public static void SetImmuneToContactDamage(PlayerController player, bool immune, string key)
        {
            HashSet<string> keys = ImmunityKeys.GetValue(player, _ => new HashSet<string>());
            if (immune)
            {
                keys.Add(key);
            }
            else
            {
                keys.Remove(key);
            }
            player.ReceivesTouchDamage = keys.Count == 0;
        }
    }
}
