// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: shops and shopkeepers, shop item spawners, island markets with their warehouses and
// price reports, the trade book, missions, ports and the player's gold.
//
// Host-facing:
//   Port.ports[i] is the port with that index (a port registers itself on Awake); its GameObject
//   carries the IslandMarket (goodPrices[good], currentPlayerGoods[good], knownPrices[port]).
//   A Shopkeeper prices items for the island economy it belongs to (its IslandEconomy's market
//   price for the item's Good, else the item's value).
//   PlayerGold.currency[(int)Currency] is the player's gold per currency; the host sizes it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Currency { }

public static partial class PlayerGold
{
    public static int[] currency = new int[0];

    internal static void Add(Currency which, int gold)
    {
        if ((int)which >= 0 && (int)which < currency.Length) currency[(int)which] += gold;
    }
}

public partial class Port : MonoBehaviour
{
    public static Port[] ports = new Port[0];
    public int portIndex;

    private void Awake()
    {
        if (portIndex < 0) return;
        if (ports.Length <= portIndex) System.Array.Resize(ref ports, portIndex + 1);
        ports[portIndex] = this;
    }
}

/// <summary>What the player last learnt of a port's prices.</summary>
public partial class PriceReport
{
    public int[] buyPrices = new int[0];
}

/// <summary>An island's economy, on the object that carries its market.</summary>
public partial class IslandEconomy : MonoBehaviour { }

public partial class IslandMarket : MonoBehaviour
{
    public int[] goodPrices = new int[0];
    public int[] currentPlayerGoods = new int[0];
    public PriceReport[] knownPrices = new PriceReport[0];
    private IslandMarketWarehouseArea warehouseArea;

    private void Awake()
    {
        if (!warehouseArea) warehouseArea = GetComponentInChildren<IslandMarketWarehouseArea>();
    }

    public int GetPortIndex()
    {
        Port port = GetComponent<Port>();
        return port ? port.portIndex : -1;
    }

    public int GetGoodPrice(int good) => good >= 0 && good < goodPrices.Length ? goodPrices[good] : 0;
}

/// <summary>The market's warehouse: the goods standing in it, which it may sell for the player.</summary>
public partial class IslandMarketWarehouseArea : MonoBehaviour
{
    private List<Good> goodsInArea = new List<Good>();

    /// <summary>A good counts while it is a sold item that no hand holds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsGoodValid(Good good)
    {
        ShipItem item = good ? good.GetComponent<ShipItem>() : null;
        return item && item.sold && !item.held;
    }

    /// <summary>Drops goods that are gone.</summary>
    private void ValidateList() => goodsInArea.RemoveAll(g => !g);

    private int GetGoodIndex(Good good) => good ? good.index : -1;
}

/// <summary>The trade book: sells the selected good from the warehouse at the market's price.</summary>
public partial class EconomyUI : MonoBehaviour
{
    public int currentSelectedGood;
    private IslandMarket currentIsland;
    private Currency currentPlayerCurrency;

    private int GetSellPrice(int portIndex, int good)
    {
        IslandMarket market = portIndex >= 0 && portIndex < Port.ports.Length && Port.ports[portIndex]
            ? Port.ports[portIndex].GetComponent<IslandMarket>() : currentIsland;
        return market ? market.GetGoodPrice(good) : 0;
    }

    /// <summary>One unit of the selected good leaves the player's stock; its crate leaves the
    /// warehouse, and the price is paid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood()
    {
        IslandMarket m = currentIsland;
        int good = currentSelectedGood;
        if (!m || good < 0 || good >= m.currentPlayerGoods.Length || m.currentPlayerGoods[good] <= 0) return;
        IslandMarketWarehouseArea warehouse = m.GetComponentInChildren<IslandMarketWarehouseArea>();
        if (warehouse) warehouse.Take(good);
        m.currentPlayerGoods[good]--;
        PlayerGold.Add(currentPlayerCurrency, GetSellPrice(m.GetPortIndex(), good));
    }
}

public partial class IslandMarketWarehouseArea
{
    internal void Take(int good)
    {
        ValidateList();
        Good match = goodsInArea.Find(g => GetGoodIndex(g) == good && IsGoodValid(g));
        if (!match) return;
        goodsInArea.Remove(match);
        ShipItem item = match.GetComponent<ShipItem>();
        if (item) item.DestroyItem();
    }
}

/// <summary>A delivery job: the gold and reputation it pays.</summary>
public partial class Mission
{
    public int goldReward;
    public int repReward;
    public Currency currency;
    public int reputationEarned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryPrice() => goldReward;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetDeliveryRep() => repReward;
}

/// <summary>A shop's sale list and the keeper who sells it.</summary>
public partial class ShopArea : MonoBehaviour
{
    public List<ShipItem> itemsForSale;
    private Shopkeeper keeper;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (itemsForSale == null) itemsForSale = new List<ShipItem>();
    }

    public Shopkeeper GetShopkeeper() => keeper;

    internal void Offer(ShipItem item)
    {
        item.shopArea = this;
        if (!itemsForSale.Contains(item)) itemsForSale.Add(item);
    }
}

public partial class Shopkeeper : MonoBehaviour
{
    private IslandEconomy economy;
    private Currency currency;
    private readonly List<ShopArea> shops = new List<ShopArea>();

    private void Awake()
    {
        if (!economy) economy = GetComponentInParent<IslandEconomy>();
    }

    public void RegisterShop(ShopArea shop)
    {
        if (shop && !shops.Contains(shop)) shops.Add(shop);
    }

    /// <summary>What the keeper asks for an item, or pays for a sold one: the island market's
    /// price for the item's good, or the item's own value when it carries no good.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(ShipItem item)
    {
        if (!item) return 0;
        Good good = item.GetComponent<Good>();
        IslandMarket market = economy ? economy.GetComponent<IslandMarket>() : null;
        return good && market ? market.GetGoodPrice(good.index) : item.value;
    }

    /// <summary>Sells an item to the player: the price is taken and the item becomes the player's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellItem(ShipItem item)
    {
        if (!item || item.sold) return;
        PlayerGold.Add(currency, -GetPrice(item));
        item.sold = true;
    }
}

/// <summary>A shop slot: it puts a copy of its prefab up for sale where it stands.</summary>
public partial class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;
    public bool availableAtNight = true;
    public float priceMult = 1f;
    private ShipItem current;

    private void Start()
    {
        if (!itemPrefab) return;
        GameObject made = Instantiate(itemPrefab, transform.position, transform.rotation);
        made.SetActive(true);
        current = made.GetComponent<ShipItem>();
        if (!current) return;
        current.value = Mathf.RoundToInt(current.value * priceMult);
        ShopArea area = GetComponentInParent<ShopArea>();
        if (!area) area = AreaAround(transform.position);
        if (area) area.Offer(current);
    }
}
