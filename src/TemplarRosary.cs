/*
 * Passive item that raises several player stats and makes the holder's projectiles and beams deal
 * extra damage to jammed enemies. It hooks the holder's projectile and beam post-processing on
 * pickup and unhooks on drop or destruction. The Holy Metal synergy, registered alongside the
 * item, raises these bonuses: a higher jammed multiplier, a longer blank stun, and extra boss
 * damage.
 */
using System.Collections.Generic;
using Alexandria.ItemAPI;
using UnityEngine;

namespace TemplarItems
{
    public class TemplarRosary : BlankModificationItem
    {
        public const string HolyMetalSynergyName = "Holy Metal";
        private const float NormalJammedMultiplier = 1.5f;
        private const float SynergyJammedMultiplier = 2.0f;
        private const float NormalBlankStunTime = 2.0f;
        private const float SynergyBlankStunTime = 4.0f;

        private PlayerController _subscribedPlayer;
        public static void Register()
        {
            var itemName = "Templar's Rosary";
            var spritePath = "TemplarItems/Resources/TemplarRosarySprite";

            var gameObject = new GameObject(itemName);
            var rosary = gameObject.AddComponent<TemplarRosary>();

            ItemBuilder.AddSpriteToObject(itemName, spritePath, gameObject);

            var shortDesc = "Holy Trinket";
            var longDesc = "Increases coolness by 2, reduces curse by 2 and blanks stuns enemies for 2 seconds. Also increase damage to bosses (25%) and the jammed (50%)\n\nIt is said that certain trinkets can protect you from the wicked and the damned.\nOne thing's for sure, this looks like its worth something at least.\nThe synergy Holy Metal doubles the damage and stun effects.";

            ItemBuilder.SetupItem(rosary, shortDesc, longDesc, "selrotec");

            ItemBuilder.AddPassiveStatModifier(rosary, PlayerStats.StatType.AdditionalBlanksPerFloor, 1f);
            // This base value is overwritten every frame by Update while the item is held.
            rosary.BlankStunTime = NormalBlankStunTime;
            ItemBuilder.AddPassiveStatModifier(rosary, PlayerStats.StatType.DamageToBosses, 0.25f);
            ItemBuilder.AddPassiveStatModifier(rosary, PlayerStats.StatType.Coolness, 2f);
            ItemBuilder.AddPassiveStatModifier(rosary, PlayerStats.StatType.Curse, -2f);
            
            rosary.quality = PickupObject.ItemQuality.B;

            // Adds the item to the reward loot table with weight 1.
            Alexandria.Misc.LootUtility.AddItemToPool(GameManager.Instance.RewardManager.ItemsLootTable, rosary, 1f);

            // Pairs this item, referenced by its prefixed id, with silver bullets. The block below
            // runs only if the synergy was created.
            var synergy = CustomSynergies.Add(HolyMetalSynergyName, new List<string> { "selrotec:templar's_rosary", "silver_bullets" });
            if (synergy != null)
            {
                // Additive on top of the item's own 0.25, giving 0.5 boss damage bonus with the
                // synergy.
                synergy.statModifiers.Add(new StatModifier()
                {
                    statToBoost = PlayerStats.StatType.DamageToBosses,
                    amount = 0.25f,
                    modifyType = StatModifier.ModifyMethod.ADDITIVE
                });
            }
        }

        public override void Pickup(PlayerController player)
        {
            // Guards against hooking the same delegates twice if Pickup runs again.
            if (m_pickedUp)
                return;

            base.Pickup(player);
            _subscribedPlayer = player;
            player.PostProcessProjectile += PostProcessProjectile;
            player.PostProcessBeam += PostProcessBeam;
        }

        public override DebrisObject Drop(PlayerController player)
        {
            DebrisObject debrisObject = base.Drop(player);
            if (player != null)
            {
                player.PostProcessProjectile -= PostProcessProjectile;
                player.PostProcessBeam -= PostProcessBeam;
            }
            _subscribedPlayer = null;
            return debrisObject;
        }

        public override void OnDestroy()
        {
            // Only unhooks when the item is still held; Drop has already unhooked otherwise.
            if (m_pickedUp && _subscribedPlayer != null)
            {
                _subscribedPlayer.PostProcessProjectile -= PostProcessProjectile;
                _subscribedPlayer.PostProcessBeam -= PostProcessBeam;
            }
            base.OnDestroy();
        }

        private void PostProcessProjectile(Projectile obj, float effectChanceScalar)
        {
            if (obj == null)
                return;

            bool holyMetal = m_owner != null
                && CustomSynergies.PlayerHasActiveSynergy(m_owner, HolyMetalSynergyName);
            // Multiplies, so it stacks with other modifiers: a projectile at 1 becomes 1.5, or 2
            // with Holy Metal.
            obj.BlackPhantomDamageMultiplier *= holyMetal ? SynergyJammedMultiplier : NormalJammedMultiplier;
        }

        private void PostProcessBeam(BeamController beam)
        {
            // Beams reuse the projectile path through the beam's projectile.
            if (beam != null && beam.projectile != null)
                PostProcessProjectile(beam.projectile, 1f);
        }

        private void Update()
        {
            if (!m_pickedUp || m_owner == null) return;
            
            bool hasHolyMetal = CustomSynergies.PlayerHasActiveSynergy(m_owner, HolyMetalSynergyName);
            // Recomputed each frame so gaining or losing the synergy changes the stun time, 2
            // seconds or 4.
            BlankStunTime = hasHolyMetal ? SynergyBlankStunTime : NormalBlankStunTime;
        }
    }
}
