/*
 * Tests the Armored Advance pairing of the templar armor with the Shield of the Maiden. While the
 * armor is held, the shield shows another icon. Using it hides the game's shield sprite and plays
 * a one-shot raise clip and then a looping hold clip on an animator parented to the player.
 * Voluntary movement is halved until the shield ends. Without the armor, the shield keeps its look
 * and its own movement rule.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class ArmoredAdvanceTests
    {
        /// <summary>
        /// The icon is the name of the sprite definition at the item's current sprite id in its
        /// collection.
        /// </summary>
        private static string IconName(PlayerItem shield)
        {
            return shield.sprite.Collection.spriteDefinitions[shield.sprite.spriteId].name;
        }

        /// <summary>
        /// Single fails the test if the game's shield sprite is missing or appears twice under the
        /// player.
        /// </summary>
        private static tk2dSprite VanillaShield(PlayerController player)
        {
            return player.GetComponentsInChildren<tk2dSprite>().Single(s => s.name == "ShieldOfTheMaidenShield");
        }

        /// <summary>
        /// Fixed inputs of (4, 2) and (1, 1) make halving visible as (2, 1), with the involuntary
        /// part expected to pass unchanged.
        /// </summary>
        private static (Vector2, Vector2) Move(PlayerController player)
        {
            Vector2 voluntary = new Vector2(4f, 2f), involuntary = new Vector2(1f, 1f);
            player.ApplyMovementModifiers(ref voluntary, ref involuntary);
            return (voluntary, involuntary);
        }

        [Fact]
        public void ShieldWithTheArmorShowsTheTemplarSkinAndHalvesMovement()
        {
            PlayerController player = Host.NewPlayer();
            TemplarArmor armor = Host.Spawn<TemplarArmor>("tkc:templar_armor");
            armor.Pickup(player);
            ActiveShieldItem shield = Host.Spawn<ActiveShieldItem>("shield_of_the_maiden");
            shield.Pickup(player);
            // One frame lets the synergy notice the held armor and swap the icon before it is
            // read.
            Host.RunFrames(1);
            Assert.Equal("shield_idle_001", IconName(shield));

            Assert.True(shield.Use(player));
            Assert.False(VanillaShield(player).renderer.enabled);
            tk2dSpriteAnimator visual = player.GetComponentsInChildren<tk2dSpriteAnimator>().Single();
            Assert.Equal(player.transform, visual.transform.parent);
            Assert.Equal("templar_shield_up", visual.CurrentClip.name);
            Assert.Equal(tk2dSpriteAnimationClip.WrapMode.Once, visual.CurrentClip.wrapMode);
            Assert.Equal(6, visual.CurrentClip.frames.Length);
            Assert.Equal((new Vector2(2f, 1f), new Vector2(1f, 1f)), Move(player));

            // Forty frames are enough for the six-frame raise clip, played once, to finish and
            // hand over to the looping clip.
            Host.RunFrames(40);
            Assert.Equal("templar_shield_on", visual.CurrentClip.name);
            Assert.Equal(tk2dSpriteAnimationClip.WrapMode.Loop, visual.CurrentClip.wrapMode);
            Assert.Equal(6, visual.CurrentClip.frames.Length);
            Assert.False(VanillaShield(player).renderer.enabled);

            // Four hundred frames outlast the shield's active time, after which the added animator
            // is removed and movement is no longer scaled.
            Host.RunFrames(400);
            Assert.False(shield.IsCurrentlyActive);
            Assert.Empty(player.GetComponentsInChildren<tk2dSpriteAnimator>());
            Assert.Equal((new Vector2(4f, 2f), new Vector2(1f, 1f)), Move(player));

            armor.Drop(player);
            // The icon reverts only after a frame has run without the armor held.
            Host.RunFrames(1);
            Assert.Equal("shield_of_the_maiden_001", IconName(shield));
        }

        [Fact]
        public void ShieldWithoutTheArmorStaysVanilla()
        {
            PlayerController player = Host.NewPlayer();
            ActiveShieldItem shield = Host.Spawn<ActiveShieldItem>("shield_of_the_maiden");
            shield.Pickup(player);
            Host.RunFrames(1);
            Assert.True(shield.Use(player));
            Host.RunFrames(1);
            Assert.True(VanillaShield(player).renderer.enabled);
            Assert.Empty(player.GetComponentsInChildren<tk2dSpriteAnimator>());
            // The plain shield stops movement outright, so both vectors come back zero instead of
            // halved.
            Assert.Equal((Vector2.zero, Vector2.zero), Move(player));
            Assert.Equal("shield_of_the_maiden_001", IconName(shield));
        }
    }
}
