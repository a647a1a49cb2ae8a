/*
 * Checks InventorySizer's two resize paths, the in-place one and the item-preserving one. The With
 * helper adds items straight into the list, which allows overlapping stacks and more stacks than a
 * target grid can hold.
 */
using Xunit;

namespace MagicStorageValheim.Tests
{
    public class InventorySizerTests
    {
        static Inventory With(int w, int h, params ItemDrop.ItemData[] items)
        {
            var inv = new Inventory("test", null, w, h);
            foreach (var i in items) inv.GetAllItems().Add(i);
            return inv;
        }

        [Fact]
        public void OverlappingStacksRefuseAPlainResizeAndTooManyStacksRefuseAPreservingOne()
        {
            using var game = new Game();
            var overlapping = With(5, 2, Game.Item("Wood", 1, 1, 1), Game.Item("Stone", 1, 1, 1));
            // Two stacks both at 1,1 make the in-place resize fail, report the clashing position
            // and leave the width at 5.
            Assert.False(InventorySizer.TrySetSizeWithoutMovingItems(overlapping, 6, 3, out string overlap));
            Assert.Contains("overlapping stacks at 1,1", overlap);
            Assert.Equal(5, overlapping.GetWidth());

            var three = With(8, 5, Game.Item("Wood", 1, 0, 0), Game.Item("Stone", 1, 1, 0), Game.Item("Resin", 1, 2, 0));
            // Three stacks cannot fit a 1x2 grid of 2 slots, so the preserving resize fails and
            // the inventory stays 8x5.
            Assert.False(InventorySizer.SetSizePreserveItems(three, 1, 2, "test", out _));
            Assert.Equal((8, 5), (three.GetWidth(), three.GetHeight()));
        }
    }
}
