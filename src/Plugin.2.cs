/*
 * Reads the rod resize keys from the settings and builds their labels, swaps a pole's or plank's
 * mesh for a held look, draws a floating readout of the held rod, and passes the held pole to
 * another plugin found by its GUID. The two look components add their item to a shared live list
 * in Awake and remove it on destroy. PoleText runs per pointer each frame, builds its text object
 * once from the game's hint text, and rebuilds the string only when a shown value changes.
 * DeftHands looks up the other plugin once, on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// The keys that resize poles and planks, read from the settings with a default for each, and the
/// labels shown for them.
internal static class RodKeys
{
    /// <summary>
    /// Cached labels. Null means the label is rebuilt on the next read, and Forget clears them all
    /// together.
    /// </summary>
    private static string lengthPole, lengthPlank, widthPole, widthPlank, thick, brace;
    /// <summary>
    /// The PoleLongerKey entry the change handlers were attached for. It is compared by reference,
    /// so a new entry object makes Kept attach handlers again.
    /// </summary>
    private static ConfigEntry<KeyboardShortcut> hookedTo;

    /// <summary>
    /// With no settings entry, the binding is the fallback key with no modifiers. For example, a
    /// null PoleLongerKey gives plain Q.
    /// </summary>
    private static KeyboardShortcut Get( ConfigEntry<KeyboardShortcut> entry, KeyCode fallback )
        => entry?.Value ?? new KeyboardShortcut( fallback );

    /// <summary>
    /// Poles and planks share the defaults Q/E for length and O/L for width. Only planks have a
    /// thickness pair, I/K.
    /// </summary>
    internal static KeyboardShortcut PoleLonger => Get( Settings.PoleLongerKey, KeyCode.Q );
    internal static KeyboardShortcut PoleShorter => Get( Settings.PoleShorterKey, KeyCode.E );
    internal static KeyboardShortcut PoleThicker => Get( Settings.PoleThickerKey, KeyCode.O );
    internal static KeyboardShortcut PoleThinner => Get( Settings.PoleThinnerKey, KeyCode.L );
    internal static KeyboardShortcut PlankLonger => Get( Settings.PlankLongerKey, KeyCode.Q );
    internal static KeyboardShortcut PlankShorter => Get( Settings.PlankShorterKey, KeyCode.E );
    internal static KeyboardShortcut PlankWider => Get( Settings.PlankWiderKey, KeyCode.O );
    internal static KeyboardShortcut PlankNarrower => Get( Settings.PlankNarrowerKey, KeyCode.L );
    internal static KeyboardShortcut PlankThicker => Get( Settings.PlankThickerKey, KeyCode.I );
    internal static KeyboardShortcut PlankThinner => Get( Settings.PlankThinnerKey, KeyCode.K );

    internal static KeyboardShortcut Longer( bool pole ) => pole ? PoleLonger : PlankLonger;
    internal static KeyboardShortcut Shorter( bool pole ) => pole ? PoleShorter : PlankShorter;

    /// <summary>
    /// Down is true only on the frame the main key goes down, and Held is true on every frame it
    /// stays down. A binding whose main key is None never fires. Listed modifiers must also be
    /// held, but keys that are not listed are not checked.
    /// </summary>
    internal static bool Down( KeyboardShortcut k ) => k.MainKey != KeyCode.None && Input.GetKeyDown( k.MainKey ) && Mods( k );
    internal static bool Held( KeyboardShortcut k ) => k.MainKey != KeyCode.None && Input.GetKey( k.MainKey ) && Mods( k );

    private static bool Mods( KeyboardShortcut k )
    {
        // An empty modifier list passes.
        foreach ( var m in k.Modifiers )
            if ( !Input.GetKey( m ) )
                return false;
        return true;
    }

    /// <summary>
    /// An unbound key shows as "-", so a label with its shorter key unbound reads like "Q/-".
    /// </summary>
    internal static string Name( KeyboardShortcut k ) => k.MainKey == KeyCode.None ? "-" : k.ToString();

    /// <summary>
    /// While Kept is false, each call builds the label afresh and nothing is stored. Caching starts
    /// only once every key setting exists.
    /// </summary>
    internal static string LengthPair( bool pole ) => Kept() ? ( pole ? lengthPole ??= MakeLength( true ) : lengthPlank ??= MakeLength( false ) ) : MakeLength( pole );
    internal static string WidthPair( bool pole ) => Kept() ? ( pole ? widthPole ??= MakeWidth( true ) : widthPlank ??= MakeWidth( false ) ) : MakeWidth( pole );
    internal static string ThickPair() => Kept() ? thick ??= MakeThick() : MakeThick();
    internal static string BraceName() => Kept() ? brace ??= MakeBrace() : MakeBrace();

    private static string MakeLength( bool pole ) => Name( Longer( pole ) ) + "/" + Name( Shorter( pole ) );
    private static string MakeWidth( bool pole ) => pole ? Name( PoleThicker ) + "/" + Name( PoleThinner ) : Name( PlankWider ) + "/" + Name( PlankNarrower );
    private static string MakeThick() => Name( PlankThicker ) + "/" + Name( PlankThinner );
    /// <summary>
    /// The brace key has no property of its own and falls back to H here.
    /// </summary>
    private static string MakeBrace() => Name( Settings.BraceKey?.Value ?? new KeyboardShortcut( KeyCode.H ) );

    // The labels are cached once every key setting exists; a change to any of them clears the cache.
    private static bool Kept()
    {
        // This is the fast path: the handlers are already attached for the current set of entries.
        if ( hookedTo is not null && ReferenceEquals( hookedTo, Settings.PoleLongerKey ) )
            return true;
        ConfigEntry<KeyboardShortcut>[] all = { Settings.BraceKey, Settings.PoleLongerKey, Settings.PoleShorterKey,
            Settings.PoleThickerKey, Settings.PoleThinnerKey, Settings.PlankLongerKey, Settings.PlankShorterKey,
            Settings.PlankWiderKey, Settings.PlankNarrowerKey, Settings.PlankThickerKey, Settings.PlankThinnerKey };
        // Until all eleven entries exist, nothing is hooked or cached, so a later call checks
        // again.
        if ( all.Any( e => e is null ) )
            return false;
        // Handlers are attached once per PoleLongerKey object. A change to any one of the keys
        // clears every label, since labels combine several keys.
        foreach ( var e in all )
            e.SettingChanged += ( _, _ ) => Forget();
        hookedTo = Settings.PoleLongerKey;
        // This clears labels that were cached against an earlier set of entries.
        Forget();
        return true;
    }

    private static void Forget() => brace = thick = widthPlank = widthPole = lengthPlank = lengthPole = null;
}

/// Shows a pole's held look instead of its mesh while it is held.
internal sealed class PoleHeldLook : MonoBehaviour
{
    /// <summary>
    /// The shown field holds the last state applied, so the renderer and the child are touched only
    /// when the held state flips.
    /// </summary>
    private ShipItem item;
    private MeshRenderer root;
    private GameObject look;
    private bool shown;

    private void Awake()
    {
        item = GetComponent<ShipItem>();
        root = GetComponent<MeshRenderer>();
        // The held-look child is optional, and without it only the mesh is hidden.
        var child = transform.Find( "wood pole held look" );
        look = child ? child.gameObject : null;
        if ( item )
            WoodPoles.Live.Add( item );
    }

    private void OnDestroy() => WoodPoles.Live.Remove( item );

    private void LateUpdate()
    {
        // A destroyed or missing item counts as not held.
        bool held = item && item.held;
        if ( held == shown )
            return;
        shown = held;
        if ( look )
            look.SetActive( held );
        if ( root )
            root.enabled = !held;
    }
}

/// Shows a plank's held look instead of its mesh while the pole rules say it should be shown.
internal sealed class PlankMark : MonoBehaviour
{
    private ShipItem item;
    private MeshRenderer root;
    private GameObject look;
    private bool shown;

    /// <summary>
    /// This uses the same child name as the pole. Whether the look is on is decided by
    /// WoodPoles.ShowsHeldLook rather than by the item's held flag, and the item is kept in the
    /// plank list.
    /// </summary>
    private void Awake()
    {
        item = GetComponent<ShipItem>();
        root = GetComponent<MeshRenderer>();
        var child = transform.Find( "wood pole held look" );
        look = child ? child.gameObject : null;
        if ( item )
            WoodPlanks.Live.Add( item );
    }

    private void OnDestroy() => WoodPlanks.Live.Remove( item );

    private void LateUpdate()
    {
        bool on = WoodPoles.ShowsHeldLook( item );
        if ( on == shown )
            return;
        shown = on;
        if ( look )
            look.SetActive( on );
        if ( root )
            root.enabled = !on;
    }
}

/// Floating text in front of the camera with the name, size, weight and angle of the held rod.
internal static class PoleText
{
    internal const float Ahead = 0.75f, Down = 0.25f;
    internal const float Below = 0.12f;
    internal static TextMesh Text;

    private static Transform root;
    /// <summary>
    /// This is the pointer that last showed the text. Another pointer that holds no rod does not
    /// hide it.
    /// </summary>
    private static GoPointer owner;
    private static bool degreeSign;

    /// <summary>
    /// These are the values the cached text was last built from, compared each frame to decide
    /// whether to rebuild it.
    /// </summary>
    private static string lineText;
    private static ShipItem lineFor;
    private static float lineHealth;
    private static float lineMass;
    private static char lineKind;
    private static int lineAngle;
    private static bool linePlank;
    private static bool lineWeight;
    private static bool lineAngled;
    private static bool lineDegree;

    private static readonly HarmonyLib.AccessTools.FieldRef<LookUI, TextMesh> hintText
        = HarmonyLib.AccessTools.FieldRefAccess<LookUI, TextMesh>( "hintText" );

    internal static void Update( GoPointer pointer )
    {
        var rod = pointer ? pointer.GetHeldItem() as ShipItem : null;
        var cam = Camera.main;
        if ( !rod || !WoodPoles.IsRod( rod ) || !rod.sold || !cam || !pointer.lookUI || !GameState.playing
             || GameState.inCursorMenu || GameState.sleeping )
        {
            // Only the owning pointer, or any pointer when there is no owner, may hide the text.
            if ( pointer == owner || !owner )
            {
                owner = null;
                if ( root )
                    root.gameObject.SetActive( false );
            }
            return;
        }

        // The text object is built only when missing. If the hint text cannot be read, nothing is
        // shown this frame, and Make is tried again on the next one.
        if ( ( !root || !Text ) && !Make( pointer.lookUI ) )
            return;
        owner = pointer;

        var eye = cam.transform;
        // The text sits 0.75 ahead of the eye and 0.37 below it, and LookAt turns the root toward
        // the camera each frame.
        root.position = eye.position + eye.forward * Ahead - Vector3.up * 0.37f;
        root.LookAt( eye );

        bool plank = WoodPlanks.IsPlank( rod );
        bool weighed = Settings.RodWeightShown;
        bool angled = WoodPoles.Angle( rod, out char kind, out int degrees );

        // The text is rebuilt only when something it shows has changed.
        if ( lineText == null || !ReferenceEquals( rod, lineFor ) || plank != linePlank || rod.health != lineHealth
             || weighed != lineWeight || ( weighed && rod.mass != lineMass ) || angled != lineAngled
             || kind != lineKind || degrees != lineAngle || degreeSign != lineDegree )
        {
            lineText = ( plank ? "wood plank " + WoodPlanks.SizeText( rod ) : "wood pole " + WoodPoles.SizeText( rod ) )
                + WeightText( rod ) + WoodPoles.AngleText( rod, degreeSign );
            lineFor = rod;
            linePlank = plank;
            lineHealth = rod.health;
            lineWeight = weighed;
            lineMass = rod.mass;
            lineAngled = angled;
            lineKind = kind;
            lineAngle = degrees;
            lineDegree = degreeSign;
        }

        // The text is assigned only when it differs, so an unchanged string is not set again every
        // frame.
        if ( Text.text != lineText )
            Text.text = lineText;
        if ( !root.gameObject.activeSelf )
            root.gameObject.SetActive( true );
    }

    /// <summary>
    /// This returns an empty string when weight display is off or there is no rod, so it can always
    /// be appended.
    /// </summary>
    internal static string WeightText( ShipItem rod )
    {
        if ( Settings.RodWeightShown && rod )
            return Rules.WeightText( rod.mass );
        return "";
    }

    // Copies the game's hint text under a root of its own, keeping only what draws the text.
    private static bool Make( LookUI look )
    {
        var hint = hintText( look );
        if ( !hint )
            return false;
        // A rebuild destroys the earlier root first, so only one readout exists. The new root
        // survives scene loads.
        if ( root )
            UnityEngine.Object.Destroy( root.gameObject );
        root = new GameObject( "CalneNia pole length" ).transform;
        UnityEngine.Object.DontDestroyOnLoad( root.gameObject );

        GameObject copy = UnityEngine.Object.Instantiate( hint.gameObject, root, false );
        // The copy's children and every component except the transform, text and mesh parts are
        // removed, so the hint's own scripts do not run on it.
        foreach ( Transform child in copy.transform )
            UnityEngine.Object.Destroy( child.gameObject );
        foreach ( var component in copy.GetComponents<Component>() )
            if ( component is not Transform and not TextMesh and not MeshRenderer and not MeshFilter )
                UnityEngine.Object.Destroy( component );

        copy.transform.localPosition = Vector3.zero;
        // The hint's rotation relative to the LookUI becomes the copy's local rotation, and its
        // world scale becomes the local scale under the new root.
        copy.transform.localRotation = Quaternion.Inverse( look.transform.rotation ) * hint.transform.rotation;
        copy.transform.localScale = hint.transform.lossyScale;

        Text = copy.GetComponent<TextMesh>();
        // The degree sign is used only if the font can draw it.
        degreeSign = Text && Text.font && Text.font.HasCharacter( '°' );
        return Text != null;
    }
}

/// Tells Deft Hands, when it is loaded, which pole is held.
internal static class DeftHands
{
    internal const string Guid = "com.example.defthands";

    /// <summary>
    /// The lookup runs once. A failed or empty lookup is not retried.
    /// </summary>
    private static bool looked;
    private static bool installed;
    private static System.Reflection.MethodInfo setCurrent;

    internal static bool Installed { get { Look(); return installed; } }

    private static void Look()
    {
        if ( looked )
            return;
        looked = true;
        try
        {
            // The plugin counts as installed only if it is listed and has a live instance.
            if ( !BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue( Guid, out var info ) || !info.Instance )
                return;
            installed = true;
            // This resolves a static method by type name and by the parameter types
            // (PickupableItem, bool), and a null result only logs a warning.
            setCurrent = HarmonyLib.AccessTools.Method(
                info.Instance.GetType().Assembly.GetType( "DeftHands.Patches.HeldItemTracker" ),
                "SetCurrentItem", new[] { typeof( PickupableItem ), typeof( bool ) } );
            if ( setCurrent == null )
                Plugin.Log?.LogWarning( "Deft Hands: its HeldItemTracker.SetCurrentItem is gone; the braced pole is not handed back to it after a push." );
        }
        catch ( Exception e )
        {
            Plugin.Log?.LogWarning( "Deft Hands could not be looked up: " + e.Message );
        }
    }

    internal static void Hold( ShipItem pole )
    {
        // This does nothing unless the pole is held, the plugin is installed and the method
        // resolved.
        if ( !pole || !pole.held || !Installed || setCurrent == null )
            return;
        try
        {
            setCurrent.Invoke( null, new object[] { pole, false } );
        }
        catch ( Exception e )
        {
            // After one failed call the method is dropped, so later calls return early.
            // InnerException is reported because Invoke wraps the thrown exception.
            setCurrent = null;
            Plugin.Log?.LogWarning( "The pole could not be handed to Deft Hands: " + ( e.InnerException ?? e ).Message );
        }
    }
}
