using System;
using UnityEngine;
using Object = UnityEngine.Object;
namespace CalneNia;

/// <summary>The price category of a commodity.</summary>
public enum PriceProfile {
	/// <summary>
	/// Members keep their implicit values 0 to 4 in this order.
	/// </summary>
	Staple,
	ConsumerGoods,
	Industrial,
	Precious,
	Luxury
}
