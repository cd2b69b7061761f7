/*
 * Checks crafting against an Inventory, and enchanted item ids. Enchants.Make joins a base id and
 * a map of levels into one id, Items.Get reads that id back, and the Inventory sums the armour
 * worn.
 */
using System.Collections.Generic;
using System.Linq;
using Stratum.Core;
using Xunit;

namespace Stratum.Tests
{
    public class ItemsTests
    {
        [Fact]
        public void CraftingTakesTheIngredientsAndRefusesWithoutThemOrWithoutRoom()
        {
            var inv = new Inventory();
            // The torch recipe is looked up by its output. With 1 coal and 2 sticks it uses both
            // up and gives 4 torches.
            var torches = Items.Recipes.First(r => r.Out == "torch");
            Assert.False(inv.Craft(torches));
            inv.Add("coal", 1); inv.Add("stick", 2);
            Assert.True(inv.Craft(torches));
            Assert.Equal((0, 1, 4), (inv.Count("coal"), inv.Count("stick"), inv.Count("torch")));

            // planks left over keep their slot, so a full pack has no room for the sticks
            var full = new Inventory();
            // Three planks go in slot 0 and dirt fills slots 1 to 35, so the planks left after
            // crafting would keep their slot.
            full.Add("oak_planks", 3);
            for (int i = 1; i < 36; i++) full.Slots[i] = new Stack("dirt", 64);
            // Refused, with the planks untouched.
            Assert.False(full.Craft(Items.Recipes.First(r => r.Out == "stick" && r.In[0].Item1 == "oak_planks")));
            Assert.Equal(3, full.Count("oak_planks"));
        }

        [Fact]
        public void AnEnchantedIdKeepsItsEnchantmentsAndTheWornPiecesCount()
        {
            var ench = new Dictionary<char, int> { [Enchants.Warding] = 2, [Enchants.SoftLanding] = 3 };
            string id = Enchants.Make("iron_boots", ench);
            var d = Items.Get(id);
            Assert.Equal(("iron_boots", 1), (d.Base, d.MaxStack));
            Assert.Equal(ench, d.Enchants);
            Assert.Equal("iron_boots", Enchants.BaseOf(id));
            // An empty map of levels gives back the plain base id.
            Assert.Equal("iron_boots", Enchants.Make("iron_boots", new Dictionary<char, int>()));
            Assert.Null(Items.Get(Enchants.Make("iron_sword", ench)));    // armour's enchantments don't fit a sword
            // An unknown base gives null even with an enchantment on it.
            Assert.Null(Items.Get("nothing@w1"));

            var inv = new Inventory();
            // The boots sit in slot 39, which Inventory reads as worn: they give 2 armour points
            // and their two levels.
            inv.Slots[39] = new Stack(id, 1);
            Assert.Equal((2, 2, 3), (inv.ArmourPoints, inv.Warding, inv.SoftLanding));
        }
    }
}
