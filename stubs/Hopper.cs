// Stand-in for the item hopper mod's chest target (ValheimHopper.Logic.ContainerTarget): the part of
// that mod that sees, adds and takes the items of the chest it sits on. Written from src/Compat's calls.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimHopper.Logic
{
    public class ContainerTarget : MonoBehaviour
    {
        private Inventory Inventory => GetComponent<Container>().GetInventory();

        public IEnumerable<ItemDrop.ItemData> GetItems() => Inventory.GetAllItems().ToList();
        public bool CanAddItem(ItemDrop.ItemData item) => true;
        public bool RemoveItem(ItemDrop.ItemData item) => Inventory.RemoveItem(item);

        public bool AddItem(ItemDrop.ItemData item)
        {
            Inventory.AddItem(item);
            return true;
        }
    }
}
