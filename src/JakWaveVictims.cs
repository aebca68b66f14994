/*
 * Records the ids a single wave has already hit, using linear probing in a table twice the
 * capacity, so a probe always reaches an empty slot. Zero marks an empty slot, so id 0 is never
 * stored. The table is allocated on the first Add and zeroed by Clear.
 */
namespace JakSurvivor
{
    /// <summary>Small open-addressing victim set for an authoritative Wave.</summary>
    internal sealed class JakWaveVictims
    {
        internal const int Capacity = 2048;
        private int[] ids;
        internal int Count { get; private set; }
        internal bool Full => Count >= Capacity;
        internal bool Contains(int id)
        {
            if (id == 0 || ids == null) return false;
            // Masking the sign bit keeps the start index non-negative for negative ids.
            for (int index = (id & int.MaxValue) % ids.Length; ids[index] != 0; index = (index + 1) % ids.Length)
                if (ids[index] == id) return true;
            return false;
        }
        internal bool Add(int id)
        {
            if (id == 0) return false;
            if (ids == null) ids = new int[Capacity * 2];
            int index = (id & int.MaxValue) % ids.Length;
            for (; ids[index] != 0; index = (index + 1) % ids.Length)
                if (ids[index] == id) return false;
            // Duplicates are found before the capacity test, so a full set returns false both for
            // repeats and for new ids.
            if (Count >= Capacity) return false;
            ids[index] = id;
            Count++;
            return true;
        }
        internal void Clear()
        {
            if (Count == 0) return;
            Count = 0;
            System.Array.Clear(ids, 0, ids.Length);
        }
    }
}
