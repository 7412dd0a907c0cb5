/*
 * Replaces the armor-lost visual effect of players whose object name contains "PlayerTemplar" with
 * a copy whose "marine_helmet_off" frames show embedded PNG textures. A persistent object made by
 * Create polls the players four times a second and reads each one's private lostAllArmorVFX field
 * by reflection. On first need, BuildTemplarVfx builds the replacement by copying the effect, its
 * animation library and each sprite collection it uses, then patching definitions through
 * LoadTexture and ApplyTexture. The built effect, the texture cache and a hidden holder are static
 * and shared by all players. Any build failure or exception sets _buildFailed, which stops
 * swapping for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TemplarItems
{
    public class TemplarArmorLostVfxSwapper : MonoBehaviour
    {
        private const bool DebugLog = false;
        private const string TemplarCharacterNameMarker = "PlayerTemplar";
        private const string FramePrefix = "marine_helmet_off";
        private const float CheckInterval = 0.25f;

        /// <summary>
        /// Null when PlayerController has no field of that name, in which case Update returns
        /// without doing anything.
        /// </summary>
        private static readonly FieldInfo VfxField =
            HarmonyLib.AccessTools.Field(typeof(PlayerController), "lostAllArmorVFX");

        /// <summary>
        /// Keyed by sprite definition name; also holds null for names with no embedded PNG, so the
        /// resource list is not searched again for them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// The single replacement effect, built once and assigned to every matching player.
        /// </summary>
        private static GameObject _templarVfx;
        private static bool _buildFailed;
        private static bool _loggedSuccess;
        /// <summary>
        /// Inactive parent for all copies, so objects instantiated under it stay inactive in the
        /// hierarchy and never show or run on their own.
        /// </summary>
        private static GameObject _holder;

        private float _nextCheck;

        public static void Create()
        {
            GameObject go = new GameObject("TemplarArmorLostVfxSwapper");
            // Survives scene loads, so this one object keeps polling for the whole session.
            DontDestroyOnLoad(go);
            go.AddComponent<TemplarArmorLostVfxSwapper>();
        }

        private void Update()
        {
            // Unscaled time keeps polling on schedule while the time scale is changed, e.g.
            // paused; a check at 10.0 s sets the next for 10.25 s.
            if (_buildFailed || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckInterval;

            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.AllPlayers == null || VfxField == null) return;

                foreach (PlayerController player in gm.AllPlayers)
                {
                    if (player == null) continue;
                    // Matching is by substring, so a name such as "PlayerTemplar(Clone)" counts.
                    if (!player.gameObject.name.Contains(TemplarCharacterNameMarker)) continue;

                    GameObject vfx = VfxField.GetValue(player) as GameObject;
                    // Players already holding the replacement are skipped, so the field is written
                    // only when it holds some other effect.
                    if (vfx == null || vfx == _templarVfx) continue;

                    // The first matching player's own effect serves as the template; later players
                    // get the same copy without a rebuild.
                    if (_templarVfx == null)
                    {
                        _templarVfx = BuildTemplarVfx(vfx);
                        if (_templarVfx == null)
                        {
                            // A failed build is not retried, and the return leaves any remaining
                            // players with their default effect.
                            _buildFailed = true;
                            return;
                        }
                    }
                    VfxField.SetValue(player, _templarVfx);
                }
            }
            catch (Exception e)
            {
                _buildFailed = true;
                Plugin.Log("Templar armor-lost effect failed: " + e.Message, "#FF0000");
            }
        }

        /// <summary>
        /// Builds a copy of the game's armor-lost effect for Templar: a fresh copy of its sprite
        /// library whose "marine_helmet_off" frames show our own texture. The copies are kept
        /// under a hidden holder that lives as long as the game.
        /// </summary>
        private static GameObject BuildTemplarVfx(GameObject source)
        {
            if (_holder == null)
            {
                _holder = new GameObject("TemplarVfxHolder");
                _holder.SetActive(false);
                DontDestroyOnLoad(_holder);
            }

            GameObject vfx = UnityEngine.Object.Instantiate(source, _holder.transform);
            vfx.name = "TemplarArmorLostVfx";

            tk2dSpriteAnimator animator = vfx.GetComponentInChildren<tk2dSpriteAnimator>(true);
            tk2dBaseSprite sprite = vfx.GetComponentInChildren<tk2dBaseSprite>(true);
            if (animator == null || animator.Library == null || sprite == null)
            {
                Plugin.Log("Templar armor-lost effect: the game's effect has no sprite animator, keeping the default.", "#FF0000");
                UnityEngine.Object.Destroy(vfx);
                return null;
            }

            // tk2dSpriteAnimation is a component, so this clones its GameObject under the holder;
            // frames are then edited on the copy, leaving the game's library as it was.
            tk2dSpriteAnimation libraryCopy = UnityEngine.Object.Instantiate(animator.Library, _holder.transform);
            // One copy per original collection, shared by every frame that points to it, so a
            // collection used by many frames is cloned once.
            Dictionary<tk2dSpriteCollectionData, tk2dSpriteCollectionData> collectionCopies =
                new Dictionary<tk2dSpriteCollectionData, tk2dSpriteCollectionData>();

            int patched = 0;
            foreach (tk2dSpriteAnimationClip clip in libraryCopy.clips)
            {
                if (clip == null || clip.frames == null) continue;
                foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                {
                    if (frame == null || frame.spriteCollection == null) continue;
                    tk2dSpriteCollectionData collectionCopy = GetCollectionCopy(frame.spriteCollection, collectionCopies);
                    frame.spriteCollection = collectionCopy;
                    // Sprite ids outside the copied collection's definition array are skipped
                    // rather than indexed.
                    if (frame.spriteId < 0 || frame.spriteId >= collectionCopy.spriteDefinitions.Length) continue;
                    tk2dSpriteDefinition def = collectionCopy.spriteDefinitions[frame.spriteId];
                    // Only definitions whose name starts with "marine_helmet_off", ignoring case,
                    // get a new image; others keep the game's image.
                    if (def == null || def.name == null || !def.name.StartsWith(FramePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                    Texture2D texture = LoadTexture(def.name);
                    if (texture == null) continue;
                    ApplyTexture(def, texture);
                    patched++;
                }
            }

            // With nothing replaced, both copies are destroyed and null makes Update set
            // _buildFailed and stop trying.
            if (patched == 0)
            {
                Plugin.Log("Templar armor-lost effect: no \"" + FramePrefix + "\" frames found in the game's effect, or your PNGs are not embedded. Keeping the default.", "#FF0000");
                UnityEngine.Object.Destroy(vfx);
                UnityEngine.Object.Destroy(libraryCopy.gameObject);
                return null;
            }

            animator.Library = libraryCopy;
            // The sprite is moved to the copied collection when one was made for its current
            // collection, so sprite and animator use the same patched data.
            if (sprite.Collection != null && collectionCopies.TryGetValue(sprite.Collection, out tk2dSpriteCollectionData ownCopy))
            {
                sprite.Collection = ownCopy;
            }

            return vfx;
        }

        private static tk2dSpriteCollectionData GetCollectionCopy(
            tk2dSpriteCollectionData original,
            Dictionary<tk2dSpriteCollectionData, tk2dSpriteCollectionData> copies)
        {
            if (copies.TryGetValue(original, out tk2dSpriteCollectionData existing)) return existing;

            tk2dSpriteCollectionData copy = UnityEngine.Object.Instantiate(original, _holder.transform);

            // The definitions are shallow-cloned so that patching them leaves the original
            // collection untouched.
            tk2dSpriteDefinition[] clones = new tk2dSpriteDefinition[original.spriteDefinitions.Length];
            // MemberwiseClone is protected on object, so it is called through reflection; each
            // clone shares array and material references with its original until ApplyTexture
            // assigns new ones.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < clones.Length; i++)
            {
                tk2dSpriteDefinition def = original.spriteDefinitions[i];
                clones[i] = def == null ? null : (tk2dSpriteDefinition)clone.Invoke(def, null);
            }
            copy.spriteDefinitions = clones;

            copies[original] = copy;
            return copy;
        }

        private static void ApplyTexture(tk2dSpriteDefinition def, Texture2D texture)
        {
            // Sixteen pixels per world unit: a 32 x 48 texture gives a quad 2 units wide and 3
            // high.
            float width = texture.width / 16f;
            float height = texture.height / 16f;
            // The old first corner stays as the anchor, so the new image extends right and up from
            // where the old one started.
            Vector3 origin = def.position0;

            // A new material built from the old one, so the original material shared by other
            // sprites keeps its texture.
            Material material = new Material(def.material);
            material.mainTexture = texture;
            def.material = material;
            def.materialInst = material;

            def.flipped = tk2dSpriteDefinition.FlipMode.None;
            // Full-texture UVs with flipping off draw the whole PNG upright, in the same corner
            // order as positions 0 to 3: bottom-left, bottom-right, top-left, top-right.
            def.uvs = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            def.position0 = origin;
            def.position1 = origin + new Vector3(width, 0f, 0f);
            def.position2 = origin + new Vector3(0f, height, 0f);
            def.position3 = origin + new Vector3(width, height, 0f);
            // Continuing the 32 x 48 example with origin (0,0,0): center (1, 1.5, 0) and extents
            // (2, 3, 0); the untrimmed bounds take the same values.
            def.boundsDataCenter = origin + new Vector3(width / 2f, height / 2f, 0f);
            def.boundsDataExtents = new Vector3(width, height, 0f);
            def.untrimmedBoundsDataCenter = def.boundsDataCenter;
            def.untrimmedBoundsDataExtents = def.boundsDataExtents;
        }

        private static Texture2D LoadTexture(string spriteName)
        {
            if (TextureCache.TryGetValue(spriteName, out Texture2D cached)) return cached;

            Assembly assembly = typeof(TemplarArmorLostVfxSwapper).Assembly;
            // Matches any resource name ending in "." plus the sprite name plus ".png", ignoring
            // case, so the namespace and folder part of the resource name does not matter.
            string suffix = "." + spriteName + ".png";
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                using (System.IO.Stream stream = assembly.GetManifestResourceStream(resource))
                {
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2 x 2 size is replaced by the PNG's real size when LoadImage decodes
                    // into the texture.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    ImageConversion.LoadImage(texture, bytes);
                    texture.name = spriteName;
                    // Point filtering keeps pixel edges sharp, clamping stops the edges from
                    // wrapping, and HideAndDontSave keeps the texture out of scene saves and out
                    // of unused-asset unloading.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.hideFlags = HideFlags.HideAndDontSave;
                    TextureCache[spriteName] = texture;
                    return texture;
                }
            }
            // A miss is cached as null, so later lookups for this name return at once.
            TextureCache[spriteName] = null;
            return null;
        }
    }
}
