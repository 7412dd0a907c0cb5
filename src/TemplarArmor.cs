/*
 * Implements a passive item that, while held, makes its owner immune to contact damage, multiplies
 * dodge-roll damage by 7 and grants one armor on its first pickup in a run. Each frame, Update
 * drives two synergy effects. SyncBowAmmo raises the max ammo of every bow-type gun in the
 * inventory and records the originals in _ammoBuffedGuns. The gun in hand, if it is a bow, gets
 * crossbow stat modifiers, and _syncedGun tracks which gun has them. Drop and OnDestroy both undo
 * this shared state through RemoveSyncedModifiers and RestoreAllBowAmmo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alexandria.ItemAPI;
using Alexandria.Misc;
using UnityEngine;

namespace TemplarItems
{
    public class TemplarArmor : PassiveItem
    {
        /// <summary>
        /// Holds the pickup id SetupItem gave the item; stays 0 until Register runs.
        /// </summary>
        public static int TemplarArmorId { get; private set; }

        /// <summary>
        /// The one gun currently carrying the crossbow synergy modifiers, or null; Update clears it
        /// before moving the modifiers to another gun.
        /// </summary>
        private Gun _syncedGun;
        /// <summary>
        /// The synced gun's own modifiers, kept next to the crossbow ones and put back on it when
        /// they are removed.
        /// </summary>
        private StatModifier[] _syncedGunOwnModifiers;
        /// <summary>
        /// Maps each ammo-buffed gun to its base max ammo before the buff; created lazily in
        /// SyncBowAmmo and emptied entry by entry in RestoreBowAmmo.
        /// </summary>
        private Dictionary<Gun, int> _ammoBuffedGuns;

        public static void Register()
        {
            string itemName = "Templar Armor";
            string spritePath = "TemplarItems/Resources/TemplarArmorSprite";

            GameObject obj = new GameObject(itemName);
            TemplarArmor item = obj.AddComponent<TemplarArmor>();
            ItemBuilder.AddSpriteToObject(itemName, spritePath, obj);

            string shortDescription = "Sanctified Steel";
            string longDescription = "Despite being worn and battered this armor still provides good protection, after all, you are covered in metal.\n\nGrants immunity to enemy contact damage, and multiplies dodge roll damage by 7.Also grants a piece of armor on pickup and the steady footing of Heavy Boots.";
            ItemBuilder.SetupItem(item, shortDescription, longDescription, "tkc");
            // The id is stored for the heavy-boots footing patch, which checks for it by pickup
            // id.
            TemplarArmorId = item.PickupObjectId;

            // The DodgeRollDamage stat is multiplied by 7 while the item is held, e.g. 1.0 becomes
            // 7.0.
            ItemBuilder.AddPassiveStatModifier(item, PlayerStats.StatType.DodgeRollDamage, 7.0f, StatModifier.ModifyMethod.MULTIPLICATIVE);
            item.quality = ItemQuality.B;
        }

        public override void Pickup(PlayerController player)
        {
            // Guards against a second Pickup on an item already held, which would otherwise grant
            // armor again.
            if (m_pickedUp) return;
            // Drop passes the same "TemplarArmor" key with false to undo this.
            PlayerOverrides.SetImmuneToContactDamage(player, true, "TemplarArmor");
            // Armor is granted only on the first pickup in a run; Drop sets the flag on the
            // dropped copy, so picking it back up gives no second armor.
            if (!m_pickedUpThisRun)
            {
                player.healthHaver.Armor += 1f;
            }
            base.Pickup(player);
        }

        public override DebrisObject Drop(PlayerController player)
        {
            DebrisObject result = base.Drop(player);
            PlayerOverrides.SetImmuneToContactDamage(player, false, "TemplarArmor");
            // The flag is set on the TemplarArmor component of the returned debris, which is the
            // object a later pickup of it will carry.
            result.GetComponent<TemplarArmor>().m_pickedUpThisRun = true;
            // Gun modifiers are removed before recalculating so the dropped armor leaves no bow
            // bonus behind.
            RemoveSyncedModifiers();
            // Stats are recalculated so the cleared gun modifiers stop counting at once; skipped
            // when the player or its stats are gone.
            if (player != null && player.stats != null)
            {
                player.stats.RecalculateStats(player, false, false);
            }
            // Restored after the recalculation, so the clamp uses the ammo capacity without the
            // crossbow bonus.
            RestoreAllBowAmmo();
            return result;
        }

        public override void OnDestroy()
        {
            // Undoes the buffs when the item is destroyed while still applying them and Drop never
            // ran.
            RemoveSyncedModifiers();
            RestoreAllBowAmmo();
            base.OnDestroy();
        }

        /// <summary>
        /// Each frame the bow modifiers are kept on the held gun only while it is a bow-type gun
        /// and the synergy is active. Switching guns moves the modifiers over and triggers one stat
        /// recalculation, not one per frame.
        /// </summary>
        private void Update()
        {
            if (!m_pickedUp || m_owner == null) return;
            PlayerController owner = m_owner;

            // "A Familiar Weapon": every held bow gun gets 50% more max ammo while the
            // synergy is active. Refreshed every frame so pickups and drops take effect immediately;
            // the original values are put back as soon as the item is gone or the synergy stops.
            SyncBowAmmo(owner);

            Gun currentGun = (owner.inventory != null) ? owner.inventory.CurrentGun : null;
            // The crossbow modifiers apply only when the gun in hand is a bow-type gun and the
            // synergy is active.
            bool wantsSync = currentGun != null
                && TemplarArmorSynergies.IsBowTypeGun(currentGun)
                && CustomSynergies.PlayerHasActiveSynergy(owner, TemplarArmorSynergies.CrossbowSynergyName);

            if (wantsSync)
            {
                // Only a change of gun does work: the old gun's modifiers are cleared first so at
                // most one gun carries them, and stats are recalculated once per change rather
                // than every frame.
                if (_syncedGun != currentGun)
                {
                    RemoveSyncedModifiers();
                    // The gun keeps any modifiers it already had in currentGunStatModifiers;
                    // RemoveSyncedModifiers later puts them back alone.
                    _syncedGunOwnModifiers = currentGun.currentGunStatModifiers;
                    StatModifier[] crossbowModifiers = TemplarArmorSynergies.CreateCrossbowSynergyModifiers();
                    currentGun.currentGunStatModifiers = _syncedGunOwnModifiers == null ? crossbowModifiers : _syncedGunOwnModifiers.Concat(crossbowModifiers).ToArray();
                    _syncedGun = currentGun;
                    owner.stats.RecalculateStats(owner, false, false);
                }
            }
            else if (_syncedGun != null)
            {
                // When the condition ends, e.g. on switching to a non-bow gun, the modifiers are
                // removed and stats recalculated once.
                RemoveSyncedModifiers();
                owner.stats.RecalculateStats(owner, false, false);
            }
        }

        /// <summary>
        /// Raises every held bow gun's max ammo by 50% while the synergy is active (remembering the
        /// original), and puts everything back once the synergy is gone or the item is dropped.
        /// </summary>
        private void SyncBowAmmo(PlayerController owner)
        {
            if (_ammoBuffedGuns == null)
            {
                _ammoBuffedGuns = new Dictionary<Gun, int>();
            }

            List<Gun> allGuns = (owner.inventory != null) ? owner.inventory.AllGuns : null;
            bool synergy = allGuns != null
                && CustomSynergies.PlayerHasActiveSynergy(owner, TemplarArmorSynergies.CrossbowSynergyName);

            // First pass: a buffed gun stays buffed only while it is non-null, still in the
            // inventory and the synergy holds; every other entry goes back to its original max
            // ammo.
            if (_ammoBuffedGuns.Count > 0)
            {
                List<Gun> toRestore = null;
                foreach (KeyValuePair<Gun, int> entry in _ammoBuffedGuns)
                {
                    if (entry.Key != null && synergy && allGuns.Contains(entry.Key))
                    {
                        continue;
                    }
                    // Guns are collected before restoring because RestoreBowAmmo removes entries,
                    // and changing a Dictionary inside its foreach throws.
                    if (toRestore == null) toRestore = new List<Gun>();
                    toRestore.Add(entry.Key);
                }
                if (toRestore != null)
                {
                    for (int i = 0; i < toRestore.Count; i++)
                    {
                        RestoreBowAmmo(toRestore[i]);
                    }
                }
            }

            if (!synergy)
            {
                return;
            }

            // Second pass: the ContainsKey check stops the buff compounding, so base max ammo 100
            // becomes 150 once, not 225 on the next frame.
            for (int i = 0; i < allGuns.Count; i++)
            {
                Gun gun = allGuns[i];
                if (gun == null || _ammoBuffedGuns.ContainsKey(gun) || !TemplarArmorSynergies.IsBowTypeGun(gun))
                {
                    continue;
                }
                int baseAmmo = gun.GetBaseMaxAmmo();
                // Guns whose base max ammo is zero or less are left untouched and unrecorded.
                if (baseAmmo <= 0)
                {
                    continue;
                }
                // The original is stored before the change so RestoreBowAmmo can put back exactly
                // that value; e.g. 40 is stored and the gun gets 60.
                _ammoBuffedGuns[gun] = baseAmmo;
                gun.SetBaseMaxAmmo(Mathf.RoundToInt(baseAmmo * 1.5f));
            }
        }

        private void RestoreBowAmmo(Gun gun)
        {
            if (_ammoBuffedGuns == null)
            {
                return;
            }

            int original;
            if (!_ammoBuffedGuns.TryGetValue(gun, out original))
            {
                return;
            }

            // The entry is removed even when the gun is null, so destroyed guns drop out of the
            // dictionary.
            _ammoBuffedGuns.Remove(gun);
            if (gun == null)
            {
                return;
            }

            gun.SetBaseMaxAmmo(original);

            // Without the synergy the gun must not keep the extra ammo it was loaded with.
            int adjusted = gun.AdjustedMaxAmmo;
            // Example: original 100 restored, AdjustedMaxAmmo 100, ammo 140 gives ammo 100; a gun
            // holding 90 keeps 90.
            if (adjusted > 0 && gun.ammo > adjusted)
            {
                gun.ammo = adjusted;
            }
        }

        private void RestoreAllBowAmmo()
        {
            if (_ammoBuffedGuns == null || _ammoBuffedGuns.Count == 0)
            {
                return;
            }
            // Keys are copied into a list because RestoreBowAmmo removes each one from the
            // dictionary during the loop.
            List<Gun> guns = new List<Gun>(_ammoBuffedGuns.Keys);
            for (int i = 0; i < guns.Count; i++)
            {
                RestoreBowAmmo(guns[i]);
            }
        }

        private void RemoveSyncedModifiers()
        {
            if (_syncedGun != null)
            {
                _syncedGun.currentGunStatModifiers = _syncedGunOwnModifiers;
                _syncedGun = null;
                _syncedGunOwnModifiers = null;
            }
        }
    }
}
