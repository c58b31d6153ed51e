// Stand-in for the Deft Hands companion plug-in, written from Tent and Plank's calls only: the
// plug-in under its GUID (a soft partner: Tent and Plank finds it in Chainloader.PluginInfos) and,
// in the same assembly, DeftHands.Patches.HeldItemTracker, whose SetCurrentItem(item, flag) makes
// an item the one the hand tracks. A host loads it with Chainloader.Load<DeftHands.Plugin>().
using BepInEx;

namespace DeftHands
{
    [BepInPlugin("com.melterio.defthands", "Deft Hands", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
    {
    }
}

namespace DeftHands.Patches
{
    /// <summary>The item the hand tracks, with the flag it was handed over with.</summary>
    public static partial class HeldItemTracker
    {
        public static PickupableItem CurrentItem { get; private set; }
        public static bool CurrentFlag { get; private set; }

        public static void SetCurrentItem(PickupableItem item, bool flag)
        {
            CurrentItem = item;
            CurrentFlag = flag;
        }
    }
}
