using System.Collections.Generic;
using System.Linq;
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
        public void GrowingWithoutMovingKeepsEverySlotAndRefusesWhatCannotStay()
        {
            using var game = new Game();
            var wood = Game.Item("Wood", 20, 4, 1);
            var inv = With(5, 2, wood, Game.Item("Stone", 5, 0, 0));
            Assert.True(InventorySizer.TrySetSizeWithoutMovingItems(inv, 8, 5, out _));
            Assert.Equal((8, 5), (inv.GetWidth(), inv.GetHeight()));
            Assert.Equal(new Vector2i(4, 1), wood.m_gridPos);

            Assert.False(InventorySizer.TrySetSizeWithoutMovingItems(inv, 3, 3, out string outOfBounds));
            Assert.Contains("existing stack at 4,1 would not fit 3x3", outOfBounds);
            var overlapping = With(5, 2, Game.Item("Wood", 1, 1, 1), Game.Item("Stone", 1, 1, 1));
            Assert.False(InventorySizer.TrySetSizeWithoutMovingItems(overlapping, 6, 3, out string overlap));
            Assert.Contains("overlapping stacks at 1,1", overlap);
            Assert.Equal(5, overlapping.GetWidth());
        }

        [Fact]
        public void PreservingResizeMovesOverlappingAndOutOfBoundsStacksToFreeSlots()
        {
            using var game = new Game();
            var a = Game.Item("Wood", 1, 0, 0);
            var b = Game.Item("Stone", 1, 0, 0);
            var c = Game.Item("Resin", 1, 7, 4);
            var inv = With(8, 5, a, b, c);
            Assert.True(InventorySizer.SetSizePreserveItems(inv, 2, 2, "test", out int moved));
            Assert.Equal(2, moved);
            Assert.Equal(new[] { new Vector2i(0, 0), new Vector2i(1, 0), new Vector2i(0, 1) }, new[] { a.m_gridPos, b.m_gridPos, c.m_gridPos });
            Assert.False(InventorySizer.SetSizePreserveItems(inv, 1, 2, "test", out _));
            Assert.Equal((2, 2), (inv.GetWidth(), inv.GetHeight()));
        }
    }
}
