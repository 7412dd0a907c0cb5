/*
 * Tests that the rosary registers with its stat modifiers, a loot-table weight of 1 and a Holy
 * Metal synergy with silver bullets. They then check that holding it raises the damage multiplier
 * of bullets and beams against jammed enemies, and its blank stun time. The synergy doubles those
 * effects, and dropping the items undoes them. Two helpers push a fresh projectile or beam through
 * the player's post-processing hooks and read back the resulting multiplier.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class TemplarRosaryTests
    {
        /// <summary>
        /// Runs a bare projectile through the player's post-processing, so the returned multiplier
        /// comes only from the items held at that moment.
        /// </summary>
        private static float Fire(PlayerController player)
        {
            Projectile projectile = new GameObject("Bullet").AddComponent<Projectile>();
            player.DoPostProcessProjectile(projectile);
            return projectile.BlackPhantomDamageMultiplier;
        }

        private static float FireBeam(PlayerController player)
        {
            BeamController beam = new GameObject("Beam").AddComponent<BeamController>();
            // The beam carries its own projectile, and the multiplier is read from that
            // projectile.
            beam.projectile = beam.gameObject.AddComponent<Projectile>();
            player.DoPostProcessBeam(beam);
            return beam.projectile.BlackPhantomDamageMultiplier;
        }

        [Fact]
        public void RosaryIsRegisteredWithItsStatsAndHolyMetal()
        {
            Host.Start();
            PickupObject rosary = Gungeon.Game.Items["selrotec:templar's_rosary"];
            var modifiers = ((PassiveItem)rosary).passiveStatModifiers.Select(m => (m.statToBoost, m.amount)).ToArray();
            Assert.Contains((PlayerStats.StatType.Coolness, 2f), modifiers);
            Assert.Contains((PlayerStats.StatType.Curse, -2f), modifiers);
            Assert.Contains((PlayerStats.StatType.DamageToBosses, 0.25f), modifiers);
            Assert.Contains((PlayerStats.StatType.AdditionalBlanksPerFloor, 1f), modifiers);
            Assert.Contains(Host.Game.RewardManager.ItemsLootTable.entries, e => e.Key == rosary && e.Value == 1f);

            AdvancedSynergyEntry holyMetal = Host.Game.synergies.Single(s => s.NameKey == TemplarRosary.HolyMetalSynergyName);
            Assert.Equal(new[] { rosary.PickupObjectId, Gungeon.Game.Items["silver_bullets"].PickupObjectId }, holyMetal.MandatoryItemIDs);
            Assert.Equal(0.25f, holyMetal.statModifiers.Single(m => m.statToBoost == PlayerStats.StatType.DamageToBosses).amount);
        }

        [Fact]
        public void RosaryStrengthensShotsAgainstTheJammedAndHolyMetalDoublesIt()
        {
            PlayerController player = Host.NewPlayer();
            TemplarRosary rosary = Host.Spawn<TemplarRosary>("selrotec:templar's_rosary");
            rosary.Pickup(player);
            Host.RunFrames(1);
            // Expected multipliers are 1.5 with the rosary alone, 2 once Holy Metal is active, and
            // 1 after both items are dropped.
            Assert.Equal(1.5f, Fire(player));
            Assert.Equal(1.5f, FireBeam(player));
            Assert.Equal(2f, rosary.BlankStunTime);

            PassiveItem silver = Host.Spawn<PassiveItem>("silver_bullets");
            silver.Pickup(player);
            Host.RunFrames(1);
            Assert.Equal(2f, Fire(player));
            Assert.Equal(2f, FireBeam(player));
            Assert.Equal(4f, rosary.BlankStunTime);
            // The rosary's 0.25 and the synergy's 0.25 boss-damage modifiers together give the
            // asserted 1.5.
            Assert.Equal(1.5f, player.stats.GetStatValue(PlayerStats.StatType.DamageToBosses));

            // Dropping silver bullets ends the synergy, so stun time falls back to 2 while the
            // rosary is still held.
            silver.Drop(player);
            Host.RunFrames(1);
            Assert.Equal(2f, rosary.BlankStunTime);
            // No frame runs before firing here, so the multiplier must revert as soon as the
            // rosary is dropped.
            rosary.Drop(player);
            Assert.Equal(1f, Fire(player));
            Assert.Equal(1f, FireBeam(player));
        }
    }
}
