/*
 * Checks in one pass that Start registered the four items by id and the four synergies by name,
 * logged its success line and no Harmony failure, and patched each listed game method. Finally it
 * checks that the heavy-boots flag is set for a player only once the armor is held.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace TemplarItems.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersItemsAndSynergiesAndAppliesEveryPatch()
        {
            Host.Start();

            foreach (string id in new[] { "tkc:templar_armor", "selrotec:templar_helmet", "selrotec:templar's_rosary", "tkc:reinforced_pauldrons" })
            {
                Assert.True(Gungeon.Game.Items.ContainsID(id), id);
            }
            Assert.Equal(new[] { "A Familiar Weapon", "Armored Advance", "Heavy Plating", "Holy Metal" },
                Host.Game.synergies.Select(s => s.NameKey).OrderBy(n => n));
            Assert.Contains("<color=#00FFFF>Templar Items v1.0.0 started successfully.</color>", Host.Log);
            Assert.DoesNotContain("Harmony patching failed", Host.Log);

            // Names are built as declaring type, a dot, then method name; a constructor's name is
            // .ctor, which gives the double dot in the target list.
            string[] patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
            foreach (string target in new[] { "PlayerItem.Use", "PlayerItem.Update", "ActiveShieldItem.NoMotionModifier", "PassiveItem.IsFlagSetForCharacter", "MidGameSaveData..ctor", "MidGameSaveData.GetPlayerOnePrefab", "Dungeon.GeneratePlayerIfNecessary" })
            {
                Assert.Contains(target, patched);
            }

            // The game's heavy-boots check sees the armor's footing once the armor is held.
            PlayerController player = Host.NewPlayer();
            Assert.False(PassiveItem.IsFlagSetForCharacter(player, typeof(HeavyBootsItem)));
            Host.Spawn<TemplarArmor>("tkc:templar_armor").Pickup(player);
            Assert.True(PassiveItem.IsFlagSetForCharacter(player, typeof(HeavyBootsItem)));
        }
    }
}
