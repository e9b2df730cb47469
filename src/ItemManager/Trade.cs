/*
 * Holds an item's trader listing: which trader, price, stack size and an optional required global
 * key.
 */
using JetBrains.Annotations;

namespace ItemManager
{
    [PublicAPI]
    public class Trade
    {
        public Trader Trader = ItemManager.Trader.None;
        public uint Price = 0;
        public uint Stack = 1;
        public string RequiredGlobalKey = null;
    }
}
