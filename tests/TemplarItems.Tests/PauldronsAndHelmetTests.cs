/*
 * Tests the pauldrons' chance to cancel a hit and the helmet's armor-granting active. The pauldron
 * odds are measured over a seeded run of hits, with ranges that separate a base chance, a bonus
 * while the holder has armor and a further bonus from the templar armor. The helmet tests step
 * frames to follow the equip windup, in which the player is held in place and replaced by an equip
 * animation until armor is granted. They also follow how the helmet's charge is spent and regained
 * through health damage, hits on armor and room clears.
 */
using System.Linq;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class PauldronsAndHelmetTests
    {
        /// <summary>
        /// The sound event posted by a cancelled hit, used by the share count as the only sign that
        /// a cancel happened.
        /// </summary>
        private const string Deflect = "Play_OBJ_metalskin_deflect_01";

        /// <summary>
        /// The share of 4000 seeded hits that the pauldrons cancel, the holder's armor set to the
        /// given value before each hit. A cancelled hit posts the deflect sound and costs nothing.
        /// </summary>
        private static float CancelledShare(PlayerController player, float armor)
        {
            // A fixed seed makes the 4000 rolls repeat exactly, so the narrow ranges below cannot
            // fail by chance.
            Random.InitState(7);
            int cancelled = 0;
            for (int i = 0; i < 4000; i++)
            {
                player.healthHaver.Armor = armor;
                float health = player.healthHaver.GetCurrentHealth();
                int sounds = AkSoundEngine.PostedEvents.Count;
                player.healthHaver.ApplyDamage(0.5f);
                // No new sound event means the hit went through, and it is not counted.
                if (AkSoundEngine.PostedEvents.Count == sounds) continue;
                Assert.Equal(Deflect, AkSoundEngine.PostedEvents.Last());
                // A cancelled hit must leave both armor and health exactly as they were.
                Assert.Equal(armor, player.healthHaver.Armor);
                Assert.Equal(health, player.healthHaver.GetCurrentHealth());
                cancelled++;
            }
            // For example, 600 cancels out of 4000 hits give 0.15.
            return cancelled / 4000f;
        }

        [Fact]
        public void PauldronsCancelHitsByChance()
        {
            PlayerController player = Host.NewPlayer();
            ReinforcedPauldrons pauldrons = Host.Spawn<ReinforcedPauldrons>("tkc:reinforced_pauldrons");
            // The pauldrons must sit in the item loot table with a weight of exactly 1.
            Assert.Contains(Host.Game.RewardManager.ItemsLootTable.entries,
                e => e.Key == Gungeon.Game.Items["tkc:reinforced_pauldrons"] && e.Value == 1f);
            pauldrons.Pickup(player);

            // About 15% with no armor and 25% with armor; holding the templar armor adds about
            // five points to each, giving 20% and 30%.
            Assert.InRange(CancelledShare(player, 0f), 0.13f, 0.17f);
            Assert.InRange(CancelledShare(player, 1f), 0.23f, 0.27f);
            TemplarArmor armor = Host.Spawn<TemplarArmor>("tkc:templar_armor");
            armor.Pickup(player);
            Assert.InRange(CancelledShare(player, 0f), 0.18f, 0.22f);
            Assert.InRange(CancelledShare(player, 1f), 0.28f, 0.32f);

            pauldrons.Drop(player);
            // Once the pauldrons are dropped, no hit is cancelled, even with armor.
            Assert.Equal(0f, CancelledShare(player, 1f));
        }

        [Fact]
        public void HelmetGrantsArmorAfterTheEquipWindup()
        {
            PlayerController player = Host.NewPlayer("PlayerTemplar(Clone)");
            TemplarHelmet helmet = Host.Spawn<TemplarHelmet>("selrotec:templar_helmet");
            helmet.Pickup(player);
            Host.RunFrames(1);

            player.healthHaver.Armor = 1f;
            // Use is refused while the holder has any armor and accepted at zero.
            Assert.False(helmet.Use(player));
            player.healthHaver.Armor = 0f;
            Assert.True(helmet.Use(player));
            Host.RunFrames(1);

            // During the windup the player is stationary, horizontal voluntary movement is zeroed,
            // and the player's own sprite is hidden behind a child animator that plays the equip
            // clip.
            Assert.True(player.IsStationary);
            Vector2 voluntary = new Vector2(3f, 4f), involuntary = new Vector2(1f, 1f);
            player.ApplyMovementModifiers(ref voluntary, ref involuntary);
            Assert.Equal(0f, voluntary.x);
            tk2dSpriteAnimator visual = player.GetComponentsInChildren<tk2dSpriteAnimator>().Single();
            Assert.Equal(player.transform, visual.transform.parent);
            Assert.Equal("templar_helmet_equip", visual.CurrentClip.name);
            Assert.False(player.sprite.renderer.enabled);
            Assert.True(visual.GetComponent<Renderer>().enabled);

            // Forty-five frames at 1/60 s finish the windup; armor is granted, control and the
            // player's sprite come back, and the animator is removed.
            Host.RunFrames(45);
            Assert.Equal(1f, player.healthHaver.Armor);
            Assert.False(player.IsStationary);
            Assert.True(player.sprite.renderer.enabled);
            Assert.Empty(player.GetComponentsInChildren<tk2dSpriteAnimator>());
            player.healthHaver.Armor = 0f;
            // The charge is spent, so even with armor back at zero the helmet cannot be used.
            Assert.False(helmet.CanBeUsed(player));
        }

        [Fact]
        public void HelmetChargeFollowsHealthDamageAndRoomClears()
        {
            PlayerController player = Host.NewPlayer();
            // Gives the player a room so ClearAllEnemies can be raised on it later.
            player.CurrentRoom = new RoomHandler();
            TemplarHelmet helmet = Host.Spawn<TemplarHelmet>("selrotec:templar_helmet");
            helmet.Pickup(player);
            Host.RunFrames(1);

            // Health damage during the windup ends it with no armor and leaves it charged.
            Assert.True(helmet.Use(player));
            Host.RunFrames(10);
            player.healthHaver.ApplyDamage(1f);
            Host.RunFrames(2);
            Assert.Equal(0f, player.healthHaver.Armor);
            Assert.False(player.IsStationary);
            Assert.True(helmet.CanBeUsed(player));

            // A finished equip spends the charge; a hit on armor does not give it back.
            helmet.Use(player);
            Host.RunFrames(50);
            Assert.Equal(1f, player.healthHaver.Armor);
            player.healthHaver.ApplyDamage(1f);
            Assert.False(helmet.CanBeUsed(player));

            // A cleared room recharges it only when the holder has no armor.
            player.healthHaver.Armor = 1f;
            // A clear while the holder has armor does not recharge; the second clear at zero armor
            // does.
            player.CurrentRoom.ClearAllEnemies();
            player.healthHaver.Armor = 0f;
            Assert.False(helmet.CanBeUsed(player));
            player.CurrentRoom.ClearAllEnemies();
            Assert.True(helmet.CanBeUsed(player));

            // Health lost after a heal recharges it, even when it falls no lower than before.
            helmet.Use(player);
            Host.RunFrames(50);
            player.healthHaver.Armor = 0f;
            // Setting the private health field directly and running a frame lets the helmet see a
            // higher health, so the next hit counts as health lost.
            Traverse.Create(player.healthHaver).Field("currentHealth").SetValue(3f);
            Host.RunFrames(1);
            player.healthHaver.ApplyDamage(1f);
            Assert.True(helmet.CanBeUsed(player));
        }

        [Fact]
        public void HeavyPlatingMakesTheHelmetGrantTwoArmor()
        {
            PlayerController player = Host.NewPlayer();
            // Holding the armor and the pauldrons together forms Heavy Plating, which makes the
            // helmet grant two armor.
            Host.Spawn<TemplarArmor>("tkc:templar_armor").Pickup(player);
            Host.Spawn<ReinforcedPauldrons>("tkc:reinforced_pauldrons").Pickup(player);
            TemplarHelmet helmet = Host.Spawn<TemplarHelmet>("selrotec:templar_helmet");
            helmet.Pickup(player);
            player.healthHaver.Armor = 0f;
            Host.RunFrames(1);
            Assert.True(helmet.Use(player));
            Host.RunFrames(50);
            Assert.Equal(2f, player.healthHaver.Armor);
        }
    }
}
