/*
 * Checks that the lost-all-armor effect is swapped only on players whose object is named as a
 * Templar clone, while other players keep the game's own effect. Each test first resets the
 * swapper's static state. It then builds players, runs frames so the swapper can act, and reads
 * each player's private effect field back through Harmony's Traverse. The first test inspects the
 * frames of the built effect. The second supplies an effect with no matching frames and checks
 * that the swapper logs the miss, leaves that effect in place and makes no later attempt.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class ArmorLostVfxTests
    {
        /// <summary>
        /// Reads the player's private lostAllArmorVFX field by reflection, so the assertions see
        /// the object the player would actually play.
        /// </summary>
        private static GameObject Vfx(PlayerController player)
        {
            return Traverse.Create(player).Field("lostAllArmorVFX").GetValue<GameObject>();
        }

        /// <summary>
        /// Maps the first clip's frames, in playback order, to the sprite definitions they point at
        /// in their own collections; it needs an animator with at least one clip on the effect.
        /// </summary>
        private static tk2dSpriteDefinition[] Frames(GameObject vfx)
        {
            return vfx.GetComponent<tk2dSpriteAnimator>().Library.clips[0].frames
                .Select(f => f.spriteCollection.spriteDefinitions[f.spriteId]).ToArray();
        }

        /// <summary>
        /// The swapper keeps its built effect and its failure for the whole session; each test
        /// starts it afresh.
        /// </summary>
        private static void ResetSwapper()
        {
            // Start runs first so the game and plug-in exist before the static fields are cleared;
            // without the reset, a built effect or failure flag from an earlier test would carry
            // over.
            Host.Start();
            Traverse swapper = Traverse.Create(typeof(TemplarArmorLostVfxSwapper));
            swapper.Field("_templarVfx").SetValue(null);
            swapper.Field("_buildFailed").SetValue(false);
        }

        [Fact]
        public void TemplarPlayersGetTheEffectWithTheEmbeddedFrames()
        {
            ResetSwapper();
            PlayerController templar = Host.NewPlayer("PlayerTemplar(Clone)");
            // Taken before any frames run, so the marine's effect can later be compared with the
            // game's original object.
            GameObject gameVfx = Vfx(templar);
            PlayerController marine = new GameObject("PlayerMarine(Clone)").AddComponent<PlayerController>();
            PlayerController second = new GameObject("PlayerTemplar(Clone)").AddComponent<PlayerController>();
            Host.Game.AllPlayers = new[] { templar, marine, second };
            // Twenty frames give the swapper time to build the effect and assign it to every
            // matching player in AllPlayers.
            Host.RunFrames(20);

            GameObject vfx = Vfx(templar);
            Assert.Equal("TemplarArmorLostVfx", vfx.name);
            // Both Templar-named players hold the very same built object, not a copy each.
            Assert.Same(vfx, Vfx(second));
            Assert.Same(gameVfx, Vfx(marine));

            tk2dSpriteDefinition[] frames = Frames(vfx);
            // Each embedded frame has its own texture named after the frame, 32 pixels wide, and a
            // quad whose fourth corner lies 2 by 3 units from its first.
            foreach (tk2dSpriteDefinition def in frames.Where(d => d.name.StartsWith("marine_helmet_off")))
            {
                Assert.Equal(def.name, def.material.mainTexture.name);
                Assert.Equal(32, def.material.mainTexture.width);
                Assert.Equal(new Vector3(2f, 3f, 0f), def.position3 - def.position0);
            }
            // Exactly two frames are embedded; the one other frame is expected to stay on the
            // game's atlas.
            Assert.Equal(2, frames.Count(d => d.name.StartsWith("marine_helmet_off")));
            Assert.Equal("PlayerAtlas", frames.Single(d => !d.name.StartsWith("marine_helmet_off")).material.name);
            // The game's effect is left untouched: all its frames stay on the atlas with their
            // fourth corner at (1, 1).
            Assert.All(Frames(gameVfx), d => Assert.Equal("PlayerAtlas", d.material.name));
            Assert.All(Frames(gameVfx), d => Assert.Equal(new Vector3(1f, 1f, 0f), d.position3));
        }

        [Fact]
        public void AnEffectWithoutMatchingFramesKeepsTheDefaultAndStopsTrying()
        {
            ResetSwapper();
            // This effect's only frame comes from a collection whose only sprite lacks the
            // marine_helmet_off prefix, so the swapper has nothing to replace.
            var collection = new GameObject("OtherCollection").AddComponent<tk2dSpriteCollectionData>();
            collection.spriteDefinitions = new[] { new tk2dSpriteDefinition { name = "helmet_gone_001" } };
            GameObject other = new GameObject("OtherArmorLostVfx");
            other.SetActive(false);
            other.AddComponent<tk2dSprite>().Collection = collection;
            other.AddComponent<tk2dSpriteAnimator>().Library = other.AddComponent<tk2dSpriteAnimation>();
            other.GetComponent<tk2dSpriteAnimation>().clips = new[]
            {
                new tk2dSpriteAnimationClip { name = "off", fps = 8f, frames = new[] { new tk2dSpriteAnimationFrame { spriteCollection = collection } } }
            };

            PlayerController templar = Host.NewPlayer("PlayerTemplar(Clone)");
            // Installed before any frames run, so the swapper meets this effect instead of the
            // game's.
            Traverse.Create(templar).Field("lostAllArmorVFX").SetValue(other);
            Host.RunFrames(20);
            Assert.Same(other, Vfx(templar));
            Assert.Contains("no \"marine_helmet_off\" frames found", Host.Log);

            // A later Templar player still ends up with the effect it was created with, which
            // shows the failure is remembered and no new build is tried.
            PlayerController second = new GameObject("PlayerTemplar(Clone)").AddComponent<PlayerController>();
            GameObject gameVfx = Vfx(second);
            Host.Game.AllPlayers = new[] { second };
            Host.RunFrames(20);
            Assert.Same(gameVfx, Vfx(second));
        }
    }
}
