namespace Vindsail.Example;

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Plays the loader's and the game's part: loads the plugin, builds a small world with a 40 m cliff and the
/// local player at its edge, and runs one command a line.
/// </summary>
public class Host
{
    /// <summary>50 frames a second.</summary>
    private const float Frame = 0.02f;
    private static readonly List<GameObject> s_world = new List<GameObject>();
    private static GameObject s_loader;

    public Host()
    {
        // The loader loads the plugin once per process, since a second PatchAll would double every patch.
        if (s_loader == null)
        {
            Shader.Load("Custom/Creature");
            s_loader = new GameObject("BepInEx_Manager");
            s_loader.AddComponent<VindsailPlugin>();
        }
        foreach (GameObject old in s_world) UnityEngine.Object.Destroy(old);
        s_world.Clear();
        Input.ReleaseAll();
        Cursor.lockState = CursorLockMode.Locked;
        Make("ZoneSystem").AddComponent<ZoneSystem>();
        Make("Chat").AddComponent<Chat>();
        // The cliff's edge runs along z = 0, and its top is 40 m above the terrain.
        BoxCollider cliff = Make("Cliff").AddComponent<BoxCollider>();
        cliff.center = new Vector3(0f, 20f, -50f);
        cliff.size = new Vector3(100f, 40f, 100f);

        // The item database wakes with the game's items already in it, as its prefab has them.
        GameObject db = Make("ObjectDB");
        db.SetActive(false);
        ObjectDB items = db.AddComponent<ObjectDB>();
        items.m_items.Add(Item("LinenThread"));
        items.m_items.Add(Item("FineWood"));
        db.SetActive(true);

        Player = Spawn("Player", null);
        Player.transform.position = new Vector3(0f, 40f, -1f);
        Player.m_localPlayer = Player;
        // One frame sets the player down on the cliff.
        Engine.Step(Frame);
    }

    public Player Player { get; }
    public Player Remote { get; private set; }

    public static void Main()
    {
        Host host = new Host();
        for (string line = System.Console.ReadLine(); line != null; line = System.Console.ReadLine())
        {
            System.Console.WriteLine("> " + line);
            try
            {
                host.Do(line);
            }
            catch (Exception error) when (error is FormatException or ArgumentException)
            {
                // A command without its number, or equip with nothing to equip.
                System.Console.WriteLine(error.Message);
            }
        }
    }

    public void Do(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string arg = words.Length > 1 ? words[1] : "";
        List<ItemDrop.ItemData> carried = Player.GetInventory().GetAllItems();
        switch (words.Length > 0 ? words[0] : "")
        {
            case "give":
                // As crafting and upgrading would: a copy of the registered item, at that quality.
                ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab("Vindsail").GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_quality = int.Parse(arg);
                Player.GetInventory().AddItem(item);
                break;
            case "equip":
                Player.EquipItem(carried[^1]);
                break;
            case "unequip":
                carried.ForEach(Player.UnequipItem);
                break;
            case "press":
                Input.Press(arg);
                Engine.Step(Frame);
                break;
            case "hold":
                Input.Hold(arg);
                break;
            case "release":
                Input.Release(arg);
                break;
            case "look":
                // The pitch is the sine of the view's angle above the facing.
                float pitch = Number(arg);
                Player.SetLookDir(Player.transform.forward * MathF.Sqrt(1f - pitch * pitch) + Vector3.up * pitch);
                break;
            case "wait":
                int frames = (int)MathF.Round(Number(arg) / Frame);
                for (int i = 1; i <= frames; i++)
                {
                    Engine.Step(Frame);
                    // A state line each half second, and at the end.
                    if (i % 25 == 0 || i == frames) Print();
                }
                break;
            case "stamina":
                Player.m_stamina = Number(arg);
                break;
            case "attack":
                System.Console.WriteLine(Player.StartAttack(null, false) ? "attack started" : "attack held back");
                break;
            case "chat":
                Chat.instance.m_open = arg == "open";
                break;
            case "remote":
                Remote = Spawn("Remote", Player.GetComponent<ZNetView>());
                Remote.transform.position = new Vector3(3f, 40f, -3f);
                break;
            default:
                System.Console.WriteLine("unknown command; see the README");
                break;
        }
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static GameObject Make(string name)
    {
        GameObject obj = new GameObject(name);
        s_world.Add(obj);
        return obj;
    }

    private static GameObject Item(string name)
    {
        GameObject prefab = Make(name);
        prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        return prefab;
    }

    /// <summary>A player as the game spawns one; a remote copy shares the owner's ZDO.</summary>
    private static Player Spawn(string name, ZNetView owner)
    {
        GameObject body = Make(name);
        body.AddComponent<Rigidbody>();
        ZNetView view = body.AddComponent<ZNetView>();
        if (owner != null) view.CopyOf(owner);
        return body.AddComponent<Player>();
    }

    private void Print()
    {
        AudioSource sound = Player.GetComponentInChildren<AudioSource>(true);
        string line = FormattableString.Invariant(
            $"t={Time.time:0.00} pos={Player.transform.position} vel={Player.GetComponent<Rigidbody>().linearVelocity} stamina={Player.GetStamina():0.0} health={Player.m_health:0.0}")
            + $" open={Player.GetComponent<ZNetView>().GetZDO().GetBool("VindsailOpen", false)} shown={Canopy(Player)}"
            + $" sound={(sound != null && sound.isPlaying ? sound.clip.name : "-")} label=\"{string.Join(" | ", GUI.Drawn)}\"";
        System.Console.WriteLine(Remote == null ? line : line + " remote=" + Canopy(Remote));
    }

    /// <summary>The canopy that a copy of a player shows: no, or its tint and its up, which leans into a bank.</summary>
    private static string Canopy(Player player)
    {
        VindsailCloth cloth = player.GetComponentInChildren<VindsailCloth>(true);
        if (cloth == null || !cloth.gameObject.activeSelf) return "no";
        return $"{cloth.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.color} up={cloth.transform.up}";
    }
}
