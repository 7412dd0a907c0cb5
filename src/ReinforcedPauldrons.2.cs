using System;
using Gungeon;
using UnityEngine;
using Alexandria.Misc;
using Alexandria.ItemAPI;
using Random = UnityEngine.Random;

namespace TemplarItems
{
    public class ReinforcedPauldrons : PassiveItem
    {
        private const float BaseChance = 0.15f;
        private const float ArmoredChance = 0.25f;

        private PlayerController _subscribedPlayer;

        public static void Register()
        {
            string itemName = "Reinforced Pauldrons";
            string resourcePath = "TemplarItems/Resources/ReinforcedPauldronsSprite";

            GameObject gameObject = new GameObject(itemName);
            var behavior = gameObject.AddComponent<ReinforcedPauldrons>();

            ItemBuilder.AddSpriteToObject(itemName, resourcePath, gameObject);

            string shortDescription = "Proper Protection";
            string longDescription = "15% chances of not taking damage upon being hit, 25% if you have armor.\n\nA set of decorated steel pauldrons to protect your shoulders.\nYou cant properly aim a gun if your shoulders are wounded you know?";

            ItemBuilder.SetupItem(behavior, shortDescription, longDescription, "tkc");

            behavior.quality = PickupObject.ItemQuality.B;

            // Unlike the armor, this item is added to the item loot pool with weight 1.
            LootUtility.AddItemToPool(GameManager.Instance.RewardManager.ItemsLootTable, behavior, 1f);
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
            // The empty event args carry no damage to change, so they are skipped.
            if (args == EventArgs.Empty) return;

            // Having at least one point of armor raises the block chance from 0.15 to 0.25. With
            // the Heavy Plating synergy the chances become 0.20 and 0.30.
            float chance = source.Armor >= 1f ? ArmoredChance : BaseChance;

            PlayerController sourcePlayer = source.GetComponent<PlayerController>();
            if (sourcePlayer != null && CustomSynergies.PlayerHasActiveSynergy(sourcePlayer, TemplarArmorSynergies.HeavyPlatingSynergyName))
            {
                chance += 0.05f;
            }
        
            if (UnityEngine.Random.value < chance)
            {
                args.ModifiedDamage = 0f;
                AkSoundEngine.PostEvent("Play_OBJ_metalskin_deflect_01", source.gameObject);
            }
        }

        public override DebrisObject Drop(PlayerController player)
        {
            DebrisObject debrisObject = base.Drop(player);
            if (player != null)
            {
                player.healthHaver.ModifyDamage -= ModifyIncomingDamage;
            }

            // Cleared so OnDestroy does not unsubscribe a second time after a drop.
            _subscribedPlayer = null;
            return debrisObject;
        }

        public override void OnDestroy()
        {
            if (m_pickedUp && _subscribedPlayer != null)
            {
                _subscribedPlayer.healthHaver.ModifyDamage -= ModifyIncomingDamage;
            }

            base.OnDestroy();
        }
    }
}
