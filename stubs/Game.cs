// Stand-in for the game's own classes, which can't be had here, in the global namespace as the game has them:
// only the members that Vindsail, the example and the tests call. The owner's character really falls, walks,
// jumps, lands and takes fall damage; there is no water, seat, camera or menu, and only the chat opens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly RaycastHit[] s_ground = new RaycastHit[8];
    private Rigidbody m_body;
    private float m_maxAirAltitude;
    private bool m_onGround;
    private bool m_jump;
    private Vector3 m_lookDir = Vector3.forward;
    public float m_health = 100f;

    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public bool IsFlying() => false;
    public bool IsDead() => m_health <= 0f;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir;

    protected void BindBody() => m_body = GetComponent<Rigidbody>();

    /// <summary>The local player's Jump is read each frame and taken by the next motion step, as the game does.</summary>
    private void Update() => m_jump |= this == Player.m_localPlayer && ZInput.GetButtonDown("Jump");

    /// <summary>
    /// Only the owner moves its character: ground contact, then motion, then the body moves by its velocity
    /// and stands on the highest ground under it.
    /// </summary>
    private void FixedUpdate()
    {
        if (!GetComponent<ZNetView>().IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateGroundContact(dt);
        UpdateMotion(dt);
        Vector3 from = transform.position;
        Vector3 vel = m_body.linearVelocity;
        Vector3 to = from + vel * dt;
        float ground = GroundUnder(to, Mathf.Max(from.y, to.y));
        m_onGround = to.y <= ground;
        if (m_onGround)
        {
            to.y = ground;
            if (vel.y < 0f) vel.y = 0f;
            m_body.linearVelocity = vel;
        }
        transform.position = to;
    }

    /// <summary>The terrain's height, or the top of the highest box below the given height, if higher.</summary>
    private static float GroundUnder(Vector3 at, float top)
    {
        float ground = float.MinValue;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float height)) ground = height;
        // The ray starts half a metre up, so a foot that sinks into a box top still stands on it.
        Vector3 origin = new Vector3(at.x, top + 0.5f, at.z);
        int hits = Physics.RaycastNonAlloc(origin, Vector3.down, s_ground, 1000f, -1, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++) ground = Mathf.Max(ground, origin.y - s_ground[i].distance);
        return ground;
    }

    /// <summary>Keeps the peak of the fall while airborne; on landing, a drop of more than 4 m costs 2 health a metre past it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        float y = transform.position.y;
        if (!m_onGround)
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float drop = m_maxAirAltitude - y;
        if (drop > 4f) m_health = Mathf.Max(0f, m_health - (drop - 4f) * 2f);
        m_maxAirAltitude = y;
    }

    /// <summary>Gravity in the air; on the ground the local player walks at 5 m/s with the move buttons and jumps at 8 m/s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMotion(float dt)
    {
        Vector3 vel = m_body.linearVelocity;
        if (!m_onGround)
        {
            vel.y -= 9.81f * dt;
        }
        else if (this == Player.m_localPlayer)
        {
            Vector3 forward = transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 walk = Vector3.zero;
            if (ZInput.GetButton("Forward")) walk += forward;
            if (ZInput.GetButton("Backward")) walk -= forward;
            if (ZInput.GetButton("Right")) walk += right;
            if (ZInput.GetButton("Left")) walk -= right;
            vel = walk.normalized * 5f;
            if (m_jump) vel.y = 8f;
        }
        m_jump = false;
        m_body.linearVelocity = vel;
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    public void EquipItem(ItemDrop.ItemData item) => item.m_equipped = true;
    public void UnequipItem(ItemDrop.ItemData item) => item.m_equipped = false;

    /// <summary>Starts an attack, and says whether it started.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => true;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => BindBody();

    public float GetStamina() => m_stamina;
    public void UseStamina(float value) => m_stamina = Mathf.Max(0f, m_stamina - value);
    public bool IsDebugFlying() => false;

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool log) => MessageHud.ShowMessage(type, msg);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_items;
    public void AddItem(ItemDrop.ItemData item) => m_items.Add(item);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_quality = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy that shares the item's SharedData, as every item of a kind does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType { Material, Shoulder }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public int m_maxQuality = 1;
            public Sprite[] m_icons;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new ZDO();
    private bool m_owner = true;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public ZDO GetZDO() => m_zdo;

    /// <summary>The stand-in's own call: makes this a remote copy of the owner's object, sharing its ZDO as the network would.</summary>
    public void CopyOf(ZNetView owner)
    {
        m_zdo = owner.m_zdo;
        m_owner = false;
    }
}

public class ZDO
{
    private readonly Dictionary<string, int> m_values = new Dictionary<string, int>();

    public void Set(string name, bool value) => m_values[name] = value ? 1 : 0;
    public void Set(string name, int value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public int GetInt(string name, int defaultValue) => m_values.GetValueOrDefault(name, defaultValue);
}

public static class ZInput
{
    public static bool GetButton(string name) => Input.GetButton(name);
    public static bool GetButtonDown(string name) => Input.GetButtonDown(name);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance => null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    /// <summary>The terrain is flat at height 0.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }
}

/// <summary>The game's menus and text fields: none is open in this world.</summary>
public static class Menu { public static bool IsVisible() => false; }
public static class Console { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class Minimap { public static bool InTextInput() => false; }

public class Chat : MonoBehaviour
{
    public bool m_open;

    public static Chat instance { get; private set; }

    private void Awake() => instance = this;

    public bool IsChatDialogWindowVisible() => m_open;
}

/// <summary>Shows each message by printing it, and keeps them all.</summary>
public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static List<string> Shown { get; } = new List<string>();

    public static void ShowMessage(MessageType type, string text)
    {
        Shown.Add(text);
        System.Console.WriteLine($"[{type}] {text}");
    }
}
