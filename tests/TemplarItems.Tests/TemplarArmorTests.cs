/*
 * Tests the templar armor passive and its Familiar Weapon synergy with bows. Holding the armor
 * removes contact damage, grants one armor only on the first pickup, sets dodge-roll damage and
 * sets the heavy-boots flag for its holder alone. With bows held, their base maximum ammo rises by
 * half, and damage, projectile speed, ammo capacity and accuracy modifiers apply while a bow is in
 * hand. Losing a bow or the armor restores the ammo limits, and ammo is clamped where needed.
 */
using UnityEngine;
using Xunit;

namespace TemplarItems.Tests
{
    public class TemplarArmorTests
    {
        private static Gun AddGun(PlayerController player, string id, int maxAmmo, int ammo)
        {
            // A null id builds a bare gun with id 9000 as a non-bow; any other id spawns that gun
            // from the database.
            Gun gun = id == null
                ? new GameObject("pistol").AddComponent<Gun>()
                : Host.Spawn<Gun>(id);
            if (id == null) gun.PickupObjectId = 9000;
            gun.SetBaseMaxAmmo(maxAmmo);
            gun.ammo = ammo;
            player.inventory.AddGun(gun);
            return gun;
        }

        [Fact]
        public void ArmorWorksWhileHeldAndFamiliarWeaponBuffsBows()
        {
            PlayerController player = Host.NewPlayer();
            PlayerController other = new GameObject("PlayerMarine(Clone)").AddComponent<PlayerController>();
            TemplarArmor armor = Host.Spawn<TemplarArmor>("tkc:templar_armor");

            armor.Pickup(player);
            Assert.False(player.ReceivesTouchDamage);
            Assert.Equal(1f, player.healthHaver.Armor);
            Assert.Equal(7f, player.stats.GetStatValue(PlayerStats.StatType.DodgeRollDamage));
            Assert.True(PassiveItem.IsFlagSetForCharacter(player, typeof(HeavyBootsItem)));
            // The flag belongs only to the holder, so the other marine does not get it.
            Assert.False(PassiveItem.IsFlagSetForCharacter(other, typeof(HeavyBootsItem)));

            Gun bow = AddGun(player, "bow", 100, 100);
            Gun crossbow = AddGun(player, "crossbow", 100, 100);
            Host.RunFrames(3);
            // A base maximum of 100 becomes 150 for each bow.
            Assert.Equal(150, bow.GetBaseMaxAmmo());
            Assert.Equal(150, crossbow.GetBaseMaxAmmo());
            Assert.Equal(1.25f, player.stats.GetStatValue(PlayerStats.StatType.Damage));
            Assert.Equal(1.5f, player.stats.GetStatValue(PlayerStats.StatType.ProjectileSpeed));
            Assert.Equal(1.5f, player.stats.GetStatValue(PlayerStats.StatType.AmmoCapacityMultiplier));
            Assert.Equal(0.75f, player.stats.GetStatValue(PlayerStats.StatType.Accuracy));

            armor.Drop(player);
            Assert.True(player.ReceivesTouchDamage);
            // Dropping the armor restores each bow's limit and removes the damage modifier at
            // once, without waiting for a frame.
            Assert.Equal(100, bow.GetBaseMaxAmmo());
            Assert.Equal(100, crossbow.GetBaseMaxAmmo());
            Assert.Equal(1f, player.stats.GetStatValue(PlayerStats.StatType.Damage));
            Assert.False(PassiveItem.IsFlagSetForCharacter(player, typeof(HeavyBootsItem)));
        }

        [Fact]
        public void ArmorIsGrantedOnTheFirstPickupOnly()
        {
            PlayerController player = Host.NewPlayer();
            TemplarArmor armor = Host.Spawn<TemplarArmor>("tkc:templar_armor");
            armor.Pickup(player);
            armor.Pickup(player);
            // A second pickup of the same armor grants nothing more, and neither does picking it
            // up again after the drop.
            Assert.Equal(1f, player.healthHaver.Armor);
            armor.Drop(player).GetComponent<TemplarArmor>().Pickup(player);
            Assert.Equal(1f, player.healthHaver.Armor);
            Assert.False(player.ReceivesTouchDamage);
        }

        [Fact]
        public void CrossbowModifiersFollowTheBowInHandOnly()
        {
            PlayerController player = Host.NewPlayer();
            Host.Spawn<TemplarArmor>("tkc:templar_armor").Pickup(player);
            Gun bow = AddGun(player, "bow", 100, 100);
            Gun crossbow = AddGun(player, "crossbow", 100, 100);
            Gun pistol = AddGun(player, null, 200, 200);
            StatModifier[] bowOwn = { new StatModifier { statToBoost = PlayerStats.StatType.Coolness, amount = 1f, modifyType = StatModifier.ModifyMethod.ADDITIVE } };
            // The bow's own Coolness modifier must survive alongside the synergy's damage bonus.
            bow.currentGunStatModifiers = bowOwn;
            Host.RunFrames(1);
            Assert.Equal(1.25f, player.stats.GetStatValue(PlayerStats.StatType.Damage));
            Assert.Equal(1f, player.stats.GetStatValue(PlayerStats.StatType.Coolness));

            player.inventory.ChangeGun(crossbow);
            Host.RunFrames(1);
            // Moving to the crossbow gives the crossbow its own modifier array and leaves the
            // bow's array as the very same object.
            Assert.Same(bowOwn, bow.currentGunStatModifiers);
            Assert.NotNull(crossbow.currentGunStatModifiers);
            Assert.Equal(1.25f, player.stats.GetStatValue(PlayerStats.StatType.Damage));

            player.inventory.ChangeGun(pistol);
            Host.RunFrames(1);
            // With a non-bow in hand, the crossbow's modifiers are cleared and damage returns to
            // 1, while the pistol's maximum stays 200.
            Assert.Null(crossbow.currentGunStatModifiers);
            Assert.Equal(1f, player.stats.GetStatValue(PlayerStats.StatType.Damage));
            Assert.Equal(200, pistol.GetBaseMaxAmmo());
        }

        [Fact]
        public void BowAmmoIsRestoredAndClampedWhenTheSynergyEnds()
        {
            PlayerController player = Host.NewPlayer();
            TemplarArmor armor = Host.Spawn<TemplarArmor>("tkc:templar_armor");
            armor.Pickup(player);
            Gun bow = AddGun(player, "bow", 100, 100);
            Gun shotbow = AddGun(player, "shotbow", 40, 40);
            Gun empty = AddGun(player, "gunbow", 0, 0);
            Host.RunFrames(2);
            Assert.Equal(60, shotbow.GetBaseMaxAmmo());
            // Half of zero is zero, so the empty gunbow stays at 0.
            Assert.Equal(0, empty.GetBaseMaxAmmo());
            // The bow's 140 lies above its old maximum of 100 but within the raised 150; the
            // shotbow's 30 lies below its old 40.
            bow.ammo = 140;
            shotbow.ammo = 30;

            // A bow that leaves the inventory is restored on the next frame, keeping ammo below
            // its maximum; dropping the armor restores the rest and clamps ammo above it.
            player.inventory.AllGuns.Remove(shotbow);
            Host.RunFrames(1);
            // The removed shotbow is restored on the next frame to 40, and its 30 ammo is kept
            // because it is under the limit.
            Assert.Equal(40, shotbow.GetBaseMaxAmmo());
            Assert.Equal(30, shotbow.ammo);
            Assert.Equal(150, bow.GetBaseMaxAmmo());
            armor.Drop(player);
            Assert.Equal(100, bow.GetBaseMaxAmmo());
            // Dropping the armor restores the bow to 100 and clamps its 140 ammo down to 100.
            Assert.Equal(100, bow.ammo);
            Assert.Equal(0, empty.GetBaseMaxAmmo());
        }
    }
}
