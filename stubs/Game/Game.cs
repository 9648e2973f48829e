// Stand-in for the game's own classes (Assembly-CSharp) that the plug-in uses: items, their bodies, the prefab directory, the shop spawner, game state and the player.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum TransactionCategory { other }

public static class GameState
{
    public static bool currentlyLoading;
    public static bool justStarted;
    public static bool playing;
}

// Whoever holds an item: the player's hand.
public class ItemHolder : MonoBehaviour { }

// An item's separate physics body, "<item name>:ItemRigidbody".
public class ItemRigidbody : MonoBehaviour
{
    public virtual void EnterBoat()
    {
        Debug.Log(name + " enters the boat");
    }
}

public class ShipItem : MonoBehaviour
{
    public ItemHolder held;
    public bool sold;
    public int value;
    public TransactionCategory category;
    public float mass;
    public float holdDistance = 1f;
    public float holdHeight;
    public float heldRotationOffset;
    public float furniturePlaceHeight;
    public float inventoryScale = 1f;
    public float floaterHeight;
    public bool allowPlacingItems;
    public bool big;
    public string lookText = "";
    public ItemRigidbody itemRigidbodyC;

    private void Start()
    {
        OnLoad();
        var cuerpo = new GameObject(name + ":ItemRigidbody");
        cuerpo.transform.position = transform.position;
        cuerpo.transform.rotation = transform.rotation;
        cuerpo.transform.localScale = transform.lossyScale;
        cuerpo.AddComponent<Rigidbody>().mass = mass;
        MeshFilter malla = GetComponent<MeshFilter>();
        if (malla != null && malla.sharedMesh != null)
        {
            BoxCollider caja = cuerpo.AddComponent<BoxCollider>();
            caja.center = malla.sharedMesh.bounds.center;
            caja.size = malla.sharedMesh.bounds.size;
        }
        itemRigidbodyC = cuerpo.AddComponent<ItemRigidbody>();
    }

    // A held item stands in front of the camera; the use button (Mouse1) held calls OnAltHeld.
    private void LateUpdate()
    {
        Camera cam = Camera.main;
        if (held != null && cam != null)
        {
            Transform c = cam.transform;
            transform.position = c.position + c.forward * holdDistance + c.up * holdHeight;
            transform.rotation = c.rotation * Quaternion.Euler(0f, heldRotationOffset, 0f);
            if (itemRigidbodyC != null)
            {
                itemRigidbodyC.transform.position = transform.position;
                itemRigidbodyC.transform.rotation = transform.rotation;
            }
            if (Input.GetKey(KeyCode.Mouse1))
            {
                OnAltHeld();
            }
        }
        ExtraLateUpdate();
    }

    public virtual void OnLoad() { }
    public virtual void OnBuy() { }
    public virtual void OnAltHeld() { }
    public virtual void ExtraLateUpdate() { }

    public virtual void UpdateLookText()
    {
        lookText = sold ? name : name + "\n" + value + " gold";
    }

    public virtual void EnterBoat()
    {
        Debug.Log(name + " enters the boat");
    }
}

public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory = new GameObject[0];
    public List<ShipItem> shipItems = new List<ShipItem>();

    private void Start()
    {
        instance = this;
        PopulateShipItems();
    }

    private void PopulateShipItems()
    {
        shipItems = directory.Where(g => g != null).Select(g => g.GetComponent<ShipItem>()).Where(s => s != null).ToList();
    }
}

// Puts one unsold copy of its prefab, with the prefab's name, where it stands.
public class ShopItemSpawner : MonoBehaviour
{
    public GameObject itemPrefab;

    private void Start()
    {
        GameObject item = Instantiate(itemPrefab, transform.position, transform.rotation);
        item.name = itemPrefab.name;
        ShipItem shipItem = item.GetComponent<ShipItem>();
        if (shipItem != null)
        {
            shipItem.sold = false;
        }
    }
}

public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
}

public class OVRPlayerController : MonoBehaviour
{
    public bool EnableLinearMovement = true;
}
