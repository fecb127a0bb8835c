// Stand-in for the village mod's villager (VikingsVillage.VillagerAI): it deposits and stocks goods in the
// nearest chest not in use, and finds the chest beside a kiln. Written from src/Compat's calls.
using System;
using System.Linq;
using UnityEngine;

namespace VikingsVillage
{
    public class VillagerAI : MonoBehaviour
    {
        public float m_range = 10f;

        // Deposits what it carries, then stocks the chest.
        public void StockChest()
        {
            Deposit("Wood", 5);
            Put("Stone", 5);
        }

        public void Deposit(string item, int amount) => Put(item, amount);

        private void Put(string item, int amount)
        {
            Container chest = Nearest(transform.position, m_range, c => !c.IsInUse());
            if (!chest) return;
            chest.GetInventory().AddItem(new ItemDrop.ItemData { m_name = item, m_stack = amount });
            Console.WriteLine($"[villager] {name} puts {item} x{amount} in {chest.m_name}");
        }

        public Container KilnChest(Smelter s) => Nearest(s.transform.position, 6f, c => true);

        private static Container Nearest(Vector3 point, float range, Func<Container, bool> usable)
        {
            return Physics.OverlapSphere(point, range).Select(c => c.GetComponentInParent<Container>())
                .Where(c => c && usable(c)).OrderBy(c => Vector3.Distance(c.transform.position, point)).FirstOrDefault();
        }
    }
}
