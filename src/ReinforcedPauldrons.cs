/*
 * Implements a passive item that gives its holder a chance to ignore each hit. Pickup subscribes
 * ModifyIncomingDamage to the holder's ModifyDamage event, and Drop or OnDestroy unsubscribe it,
 * with _subscribedPlayer recording whose event holds the handler.
 */
using Alexandria.Misc;
using UnityEngine;


namespace TemplarItems
{
	public class ReinforcedPauldrons : PassiveItem
    {
        /// <summary>
        /// Needed by OnDestroy, which gets no player argument to unsubscribe from.
        /// </summary>
        private PlayerController _subscribedPlayer;

        private const float BaseChance = 0.15f;
        private const float ArmoredChance = 0.25f;

        public static void Register()
        {
            string itemName = "Reinforced Pauldrons";
            string resourceName = "TemplarItems/Resources/ReinforcedPauldronsSprite";

            GameObject obj = new GameObject(itemName);
            var item = obj.AddComponent<ReinforcedPauldrons>();
            Alexandria.ItemAPI.ItemBuilder.AddSpriteToObject(itemName, resourceName, obj);

            string shortDesc = "Proper Protection";
            string longDesc = "15% chances of not taking damage upon being hit, 25% if you have armor.\n\nA set of decorated steel pauldrons to protect your shoulders.\nYou cant properly aim a gun if your shoulders are wounded you know?";

            Alexandria.ItemAPI.ItemBuilder.SetupItem(item, shortDesc, longDesc, "tkc");
            item.quality = PickupObject.ItemQuality.B;
            // Added to the main item loot table with weight 1.0, so it can appear as a random
            // reward. Unlike the armor, this item is added to the item loot pool with weight 1.
            Alexandria.Misc.LootUtility.AddItemToPool(GameManager.Instance.RewardManager.ItemsLootTable, item, 1.0f);
        }

        public override void Pickup(PlayerController player)
        {
            // Guards against subscribing twice, which would roll the block chance twice per hit.
            if (m_pickedUp) return;

            player.healthHaver.ModifyDamage += ModifyIncomingDamage;
            // The owner is kept so OnDestroy can unsubscribe even when Drop never runs.
            _subscribedPlayer = player;

            base.Pickup(player);
        }

        /// <summary>
        /// Runs on every hit the owner takes. Setting ModifiedDamage to zero cancels the whole hit,
        /// not just part of it.
        /// </summary>
        private void ModifyIncomingDamage(HealthHaver source, HealthHaver.ModifyDamageEventArgs args)
        {
            // EventArgs.Empty carries no damage value to change, so it is ignored.
            if (args == System.EventArgs.Empty) return;

            // Chance per hit: 0.15 with no armor, 0.25 with at least one armor; the synergy adds
            // 0.05, giving 0.20 or 0.30.
            float chance = source.Armor >= 1f ? ArmoredChance : BaseChance;
            PlayerController owner = source.GetComponent<PlayerController>();
            if (owner != null && Alexandria.ItemAPI.CustomSynergies.PlayerHasActiveSynergy(owner, TemplarArmorSynergies.HeavyPlatingSynergyName))
            {
                chance += 0.05f;
            }

            // Random.value lies between 0 and 1, so with chance 0.25 about one hit in four is
            // cancelled.
            if (Random.value < chance)
            {
                // Zero damage cancels the hit, and the deflect sound plays on the damaged object.
                args.ModifiedDamage = 0f;
                AkSoundEngine.PostEvent("Play_OBJ_metalskin_deflect_01", source.gameObject);
            }
        }

        public override DebrisObject Drop(PlayerController player)
        {
            DebrisObject result = base.Drop(player);

            if (player != null)
            {
                player.healthHaver.ModifyDamage -= ModifyIncomingDamage;
            }
            // Cleared so OnDestroy does not unsubscribe a second time after a drop.
            _subscribedPlayer = null;

            return result;
        }

        public override void OnDestroy()
        {
            // Unsubscribes only while still held; after a Drop the handler is already gone.
            if (m_pickedUp && _subscribedPlayer != null)
            {
                _subscribedPlayer.healthHaver.ModifyDamage -= ModifyIncomingDamage;
            }

            base.OnDestroy();
        }
    }
}
