using Alexandria.ItemAPI;
using Alexandria.Misc;
using UnityEngine;

namespace TemplarItems
{
    public class TemplarArmor : PassiveItem
    {
        private Gun _syncedGun;

        public static int TemplarArmorId { get; private set; }

        public static void Register()
        {
            string itemName = "Templar Armor";
            string resourcePath = "TemplarItems/Resources/TemplarArmorSprite";

            GameObject gameObject = new GameObject(itemName);
            var behavior = gameObject.AddComponent<TemplarArmor>();

            ItemBuilder.AddSpriteToObject(itemName, resourcePath, gameObject);

            string shortDescription = "Sanctified Steel";
            string longDescription = "Despite being worn and battered this armor still provides good protection, after all, you are covered in metal.\n\nGrants immunity to enemy contact damage, and multiplies dodge roll damage by 7.Also grants a piece of armor on pickup and the steady footing of Heavy Boots.";

            ItemBuilder.SetupItem(behavior, shortDescription, longDescription, "tkc");

            // The id is stored for the heavy-boots footing patch, which checks for it by pickup
            // id.
            TemplarArmorId = behavior.PickupObjectId;

            ItemBuilder.AddPassiveStatModifier(behavior, PlayerStats.StatType.DodgeRollDamage, 7f, StatModifier.ModifyMethod.MULTIPLICATIVE);

            behavior.quality = PickupObject.ItemQuality.B;
        }

        public override void Pickup(PlayerController player)
        {
            if (m_pickedUp) return;

            PlayerOverrides.SetImmuneToContactDamage(player, true, "TemplarArmor");

            // The free armor point is given only on the first pickup. Drop marks the dropped copy,
            // so dropping and picking it up again does not keep adding armor.
            if (!m_pickedUpThisRun)
            {
                player.healthHaver.Armor += 1;
            }

            base.Pickup(player);
        }

        public override DebrisObject Drop(PlayerController player)
        {
            DebrisObject droppedObject = base.Drop(player);

            PlayerOverrides.SetImmuneToContactDamage(player, false, "TemplarArmor");

            // The mark is set on the dropped debris object's component, which becomes the instance
            // picked up next time.
            droppedObject.GetComponent<TemplarArmor>().m_pickedUpThisRun = true;

            // Gun modifiers are removed before recalculating so the dropped armor leaves no bow
            // bonus behind.
            RemoveSyncedModifiers();

            if (player != null && player.stats != null)
            {
                player.stats.RecalculateStats(player, exterior: false, isInitialPickup: false);
            }

            return droppedObject;
        }

        public override void OnDestroy()
        {
            RemoveSyncedModifiers();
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

            PlayerController player = m_owner;
            Gun currentGun = player.inventory?.CurrentGun;
            bool synergyActive = currentGun != null
                && TemplarArmorSynergies.IsBowTypeGun(currentGun)
                && CustomSynergies.PlayerHasActiveSynergy(player, TemplarArmorSynergies.CrossbowSynergyName);

            if (synergyActive)
            {
                if (_syncedGun != currentGun)
                {
                    RemoveSyncedModifiers();
                    // This overwrites any modifiers the gun already had in
                    // currentGunStatModifiers. RemoveSyncedModifiers later sets the field to null.
                    currentGun.currentGunStatModifiers = TemplarArmorSynergies.CreateCrossbowSynergyModifiers();
                    _syncedGun = currentGun;
                    player.stats.RecalculateStats(player, exterior: false, isInitialPickup: false);
                }
            }
            else if (_syncedGun != null)
            {
                RemoveSyncedModifiers();
                player.stats.RecalculateStats(player, exterior: false, isInitialPickup: false);
            }
        }

        private void RemoveSyncedModifiers()
        {
            if (_syncedGun != null)
            {
                _syncedGun.currentGunStatModifiers = null;
                _syncedGun = null;
            }
        }
    }
}
