// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: the prefab directory, saveable prefabs and objects, their save records, the save manager
// and the start menu.
//
// Host-facing (set-ups S1 and S4):
//   PrefabsDirectory: a component whose `directory` GameObject[] the host fills; Start() (run by
//     the engine, or called) makes it the instance and numbers each prefab's SaveablePrefab.
//   SaveLoadManager: one per scene, SaveLoadManager.instance once awake. Every live SaveablePrefab
//     and SaveableObject registers with it (in Start) and leaves it when destroyed, so
//     GetCurrentPrefabs()/GetCurrentObjects() list what is in the scene.
//   SaveablePrefab.PrepareSaveData() writes a record; Load(record) puts a (new) copy back: id,
//     place (relative to its parent object, or real world position), the item's health, amount,
//     sold, nailed and attached state; an item saved on a boat is boarded onto it again.
//   Mod data lives in GameState.modData; SaveModData/LoadModData keep it with the save.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory = new GameObject[0];
    public Color[] sailColors = new Color[0];

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
        for (int i = 0; i < directory.Length; i++)
        {
            SaveablePrefab save = directory[i] ? directory[i].GetComponent<SaveablePrefab>() : null;
            if (save) save.prefabIndex = i;
        }
    }
}

[Serializable]
public partial struct SerializableVector3
{
    public float x, y, z;

    public static implicit operator SerializableVector3(Vector3 v) => new SerializableVector3 { x = v.x, y = v.y, z = v.z };

    public static implicit operator Vector3(SerializableVector3 v) => new Vector3(v.x, v.y, v.z);
}

[Serializable]
public partial struct SerializableQuaternion
{
    public float x, y, z, w;

    public static implicit operator SerializableQuaternion(Quaternion q) => new SerializableQuaternion { x = q.x, y = q.y, z = q.z, w = q.w };

    public static implicit operator Quaternion(SerializableQuaternion q) => new Quaternion(q.x, q.y, q.z, q.w);
}

/// <summary>One saved prefab: which prefab, its id, its parent object and place, the item's
/// state and five spare values.</summary>
[Serializable]
public partial class SavePrefabData
{
    public int prefabIndex;
    public int instanceId;
    public int parent;
    public SerializableVector3 position;
    public SerializableQuaternion rotation;
    public float health;
    public float amount;
    public bool sold;
    public bool nailed;
    public bool attached;
    public float extraValue0, extraValue1, extraValue2, extraValue3, extraValue4;
}

/// <summary>A prefab instance the save system keeps: its directory index and its unique id.</summary>
public partial class SaveablePrefab : MonoBehaviour
{
    public static HashSet<int> existingInstanceIds = new HashSet<int>();
    public int prefabIndex;
    public int instanceId;
    private bool registered;

    private void Start()
    {
        if (instanceId == 0) AssignRandomInstanceId();
        RegisterToSave();
    }

    private void OnDestroy()
    {
        if (registered && SaveLoadManager.instance) SaveLoadManager.instance.Unregister(this);
        existingInstanceIds.Remove(instanceId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterToSave()
    {
        if (registered || !SaveLoadManager.instance) return;
        registered = true;
        SaveLoadManager.instance.Register(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AssignRandomInstanceId()
    {
        do instanceId = UnityEngine.Random.Range(1, int.MaxValue);
        while (existingInstanceIds.Contains(instanceId));
        existingInstanceIds.Add(instanceId);
    }

    /// <summary>The scene index of the object (boat) the item is on, or -1 when loose.</summary>
    public int GetParentObject()
    {
        ShipItem item = GetComponent<ShipItem>();
        SaveableObject owner = item && item.currentActualBoat ? item.currentActualBoat.GetComponentInParent<SaveableObject>() : null;
        return owner ? owner.sceneIndex : -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SavePrefabData PrepareSaveData()
    {
        var data = new SavePrefabData { prefabIndex = prefabIndex, instanceId = instanceId, parent = GetParentObject() };
        SaveableObject owner = data.parent > 0 && SaveLoadManager.instance ? SaveLoadManager.instance.GetObject(data.parent) : null;
        data.position = owner ? owner.transform.InverseTransformPoint(transform.position)
            : FloatingOriginManager.instance ? FloatingOriginManager.instance.ShiftingPosToRealPos(transform.position) : transform.position;
        data.rotation = transform.rotation;
        ShipItem item = GetComponent<ShipItem>();
        if (item)
        {
            data.health = item.health;
            data.amount = item.amount;
            data.sold = item.sold;
            data.nailed = item.nailed;
            data.attached = item.itemRigidbodyC && item.itemRigidbodyC.attached;
        }
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SavePrefabData data)
    {
        existingInstanceIds.Remove(instanceId);
        instanceId = data.instanceId;
        existingInstanceIds.Add(instanceId);
        SaveableObject owner = data.parent > 0 && SaveLoadManager.instance ? SaveLoadManager.instance.GetObject(data.parent) : null;
        Vector3 position = data.position;
        transform.SetPositionAndRotation(owner ? owner.transform.TransformPoint(position)
            : FloatingOriginManager.instance ? FloatingOriginManager.instance.RealPosToShiftingPos(position) : position, data.rotation);
        ShipItem item = GetComponent<ShipItem>();
        if (!item) return;
        item.health = data.health;
        item.amount = data.amount;
        item.sold = data.sold;
        item.nailed = data.nailed;
        BoatEmbarkCollider embark = owner ? owner.GetComponentInChildren<BoatEmbarkCollider>(true) : null;
        if (embark && item.currentActualBoat != embark.transform.parent) item.EnterBoat(embark.GetComponent<Collider>());
        if (!item.itemRigidbodyC) return;
        item.itemRigidbodyC.attached = data.attached;
        item.itemRigidbodyC.Snap();
    }
}

/// <summary>A saveable scene object such as a boat, known by its scene index.</summary>
public partial class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    public BoatLocalItems localItems;

    private void Start()
    {
        if (SaveLoadManager.instance) SaveLoadManager.instance.Register(this);
    }

    private void OnDestroy()
    {
        if (SaveLoadManager.instance) SaveLoadManager.instance.Unregister(this);
    }
}

/// <summary>The saved items kept with a boat while they are not in the scene.</summary>
public partial class BoatLocalItems : MonoBehaviour
{
    public List<SavePrefabData> cachedItems = new List<SavePrefabData>();

    public List<SavePrefabData> GetCachedItems() => cachedItems;
}

public partial class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    private readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    private readonly List<SaveableObject> currentObjects = new List<SaveableObject>();

    private void Awake() => instance = this;

    internal void Register(SaveablePrefab prefab)
    {
        if (!currentPrefabs.Contains(prefab)) currentPrefabs.Add(prefab);
    }

    internal void Unregister(SaveablePrefab prefab) => currentPrefabs.Remove(prefab);

    internal void Register(SaveableObject obj)
    {
        if (!currentObjects.Contains(obj)) currentObjects.Add(obj);
    }

    internal void Unregister(SaveableObject obj) => currentObjects.Remove(obj);

    public List<SaveablePrefab> GetCurrentPrefabs() => currentPrefabs;

    public List<SaveableObject> GetCurrentObjects() => currentObjects;

    public SaveableObject GetObject(int sceneIndex) => currentObjects.Find(o => o && o.sceneIndex == sceneIndex);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
    }

    /// <summary>Loads the save: the world is loading until the mod data is read back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        GameState.currentlyLoading = true;
        LoadModData();
        GameState.currentlyLoading = false;
    }
}

public partial class StartMenu : MonoBehaviour
{
    /// <summary>A new game starts with no mod data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        GameState.modData = new Dictionary<string, string>();
        GameState.day = 0;
    }
}

/// <summary>The scene's floating origin: the world is shifted by outCurrentOffset so the player
/// stays near the origin; real positions leave the shift out.</summary>
public partial class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;
    public Vector3 outCurrentOffset;

    private void Awake() => instance = this;

    public Vector3 ShiftingPosToRealPos(Vector3 shifting) => shifting - outCurrentOffset;

    public Vector3 RealPosToShiftingPos(Vector3 real) => real + outCurrentOffset;
}
