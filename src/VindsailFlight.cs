namespace Vindsail;

using HarmonyLib;
using UnityEngine;

/// <summary>
/// One per player: reads the key, shows the cloth, and turns an open sail into gliding for the local
/// player. Remote copies just mirror the flag and tier the owner writes to their own ZDO.
///
/// Substate model:
///   closed    The cloth is packed away. The world is untouched.
///   open      The cloth is caught. We take over airborne motion, drain stamina through
///             <c>Character.UseStamina</c> and land by shutting ourselves.
/// </summary>
public class VindsailFlight : MonoBehaviour
{
    /// <summary>
    /// Owners write these keys and remote copies read them, so both sides must use the same
    /// strings.
    /// </summary>
    private const string ZdoOpen = "VindsailOpen";
    private const string ZdoTier = "VindsailTier";

    private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, Rigidbody> s_body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    /// <summary>
    /// This is a shared hit buffer, so no allocation per ray. Only up to 16 hits are examined.
    /// </summary>
    private static readonly RaycastHit[] s_ground = new RaycastHit[16];

    private Player m_player;
    private VindsailCloth m_cloth;
    private int m_tier = 1;
    private bool m_open;
    private float m_quietUntil;
    private float m_bank;
    /// <summary>
    /// These defaults hold until an equipped kit supplies its tier's values.
    /// </summary>
    private float m_sink = 7.5f;
    private float m_glide = 7f;
    private float m_stamina = 14f;
    private bool m_savedMode;
    private CollisionDetectionMode m_detect;

    internal static VindsailFlight Local { get; private set; }
    internal bool IsOpen => m_open;
    internal int Tier => m_tier;
    internal float WindLeft
    {
        get
        {
            // This gives seconds of level gliding left, because m_stamina is the drain per second.
            // For example, 28 stamina at 14/s gives 2.
            if (m_player == null || m_stamina <= 0.01f) return 0f;
            return Mathf.Max(0f, m_player.GetStamina() / m_stamina);
        }
    }

    private void Awake()
    {
        m_player = GetComponent<Player>();
        if (m_player == null)
        {
            Destroy(this);
            return;
        }
        // The local player may be assigned after Awake, so Update also claims Local.
        if (m_player == Player.m_localPlayer) Local = this;
    }

    private void OnDestroy()
    {
        if (Local == this) Local = null;
        if (m_cloth != null) m_cloth.Hide();
    }

    private void Update()
    {
        if (m_player == null) return;

        // Remote players only mirror what their owner publishes.
        if (m_player != Player.m_localPlayer)
        {
            Mirror();
            return;
        }
        if (Local != this) Local = this;

        if (!VindsailPlugin.Enabled.Value || m_player.IsDead())
        {
            // There is no pin here, so the fall peak keeps its last pinned value.
            Shut(false);
            Show(false);
            Publish();
            return;
        }

        ItemDrop.ItemData kit = VindsailItem.Equipped(m_player);
        if (kit == null)
        {
            if (m_open) Shut(false);
            else if (Pressed() && Airborne() && VindsailItem.Carried(m_player) != null) Say("Equip the Vindsail.");
            Show(false);
            Publish();
            return;
        }

        VindsailPlugin.SailTier tier = VindsailPlugin.TierOf(kit.m_quality);
        // The visual tier is clamped, while TierOf receives the raw quality.
        m_tier = Mathf.Clamp(kit.m_quality, 1, 4);
        m_sink = tier.Sink;
        m_glide = tier.Glide;
        m_stamina = tier.Stamina;

        // Nothing to catch in water, nothing to fly with.
        if (m_player.IsSwimming() || m_player.IsAttached() || m_player.IsDebugFlying() || m_player.IsFlying())
        {
            Shut(false);
            Show(false);
            Publish();
            return;
        }

        // Ground contact closes the sail before the key is read, so a press on the ground cannot
        // reopen it.
        if (m_open && m_player.IsOnGround()) Shut(false);

        // Jump also counts as a press, so jumping mid-air toggles the sail.
        if (Pressed() && !Typing())
        {
            if (m_open) Shut(false);
            else TryOpen();
        }

        if (m_open) Drain();

        Show(m_open);
        // This is published every frame, closed included, so remote copies see the sail close.
        Publish();
    }

    private void Mirror()
    {
        ZNetView view = m_player.GetComponent<ZNetView>();
        bool open = false;
        int tier = 1;
        if (view != null && view.IsValid() && view.GetZDO() != null)
        {
            open = view.GetZDO().GetBool(ZdoOpen, false);
            tier = view.GetZDO().GetInt(ZdoTier, 1);
        }
        if (m_cloth == null) m_cloth = VindsailCloth.Attach(m_player);
        // Remote sails never bank, because the bank angle is not published.
        if (open) m_cloth.Show(tier, 0f);
        else m_cloth.Hide();
    }

    private void TryOpen()
    {
        if (!Airborne()) return;

        // How far the player has already fallen from the highest point of this jump.
        float dropped = s_maxAirAltitude(m_player) - m_player.transform.position.y;
        if (dropped < VindsailPlugin.MinDrop.Value)
        {
            // The message only appears from a 0.75 drop on, so a press right after a jump stays
            // quiet.
            if (dropped >= 0.75f) Say("The cloth needs open air.");
            return;
        }

        float cost = Mathf.Max(0f, VindsailPlugin.OpenStamina.Value);
        // Opening must leave at least 1 stamina after paying the cost.
        if (m_player.GetStamina() < cost + 1f)
        {
            Say("Not enough stamina to catch the wind.");
            return;
        }
        if (cost > 0f) m_player.UseStamina(cost);

        Rigidbody body = s_body(m_player);
        if (body != null && !body.isKinematic)
        {
            // The original mode is saved for Shut to restore. Continuous detection catches
            // collisions that discrete steps can miss at speed.
            m_detect = body.collisionDetectionMode;
            m_savedMode = true;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        m_open = true;
        if (m_cloth == null) m_cloth = VindsailCloth.Attach(m_player);
        m_cloth.PlayOpen();
    }

    private void Drain()
    {
        // The drain is the tier's per-second cost times the dive factor. For example, 14/s in a
        // full dive gives 18.9/s.
        float drain = m_stamina * Time.deltaTime * DiveStamina();
        // When one step would empty stamina, the rest is spent and the sail closes with a pin, so
        // the landing counts no fall from before.
        if (m_player.GetStamina() <= drain)
        {
            float rest = m_player.GetStamina();
            if (rest > 0f) m_player.UseStamina(rest);
            Shut(true);
            Say("The cloth goes slack.");
            return;
        }
        m_player.UseStamina(drain);
    }

    private void Shut(bool pin)
    {
        // Shut is idempotent, and every caller may hit it on a closed sail.
        if (!m_open) return;
        m_open = false;
        if (pin) Pin();
        if (m_savedMode && m_player != null)
        {
            Rigidbody body = s_body(m_player);
            // The saved mode is dropped even when the body has become kinematic.
            if (body != null && !body.isKinematic) body.collisionDetectionMode = m_detect;
            m_savedMode = false;
        }
    }

    private void Show(bool open)
    {
        if (m_cloth == null) m_cloth = VindsailCloth.Attach(m_player);
        if (open) m_cloth.Show(m_tier, m_bank);
        else m_cloth.Hide();
    }

    private void Publish()
    {
        ZNetView view = m_player.GetComponent<ZNetView>();
        // Only the owner may write the ZDO.
        if (view == null || !view.IsValid() || !view.IsOwner() || view.GetZDO() == null) return;
        view.GetZDO().Set(ZdoOpen, m_open);
        view.GetZDO().Set(ZdoTier, m_tier);
    }

    /// <summary>
    /// Owns the player's own velocity while the cloth is up: a capped sink, a forward glide steered with
    /// the movement keys, and a hand-back to the game once the ground is close.
    /// </summary>
    internal void ApplyMotion(float dt)
    {
        if (!m_open || m_player == null || dt <= 0f) return;
        Rigidbody body = s_body(m_player);
        if (body == null || body.isKinematic) return;

        Vector3 look = m_player.GetLookDir();
        // Aim with the camera when there is one.
        if (GameCamera.instance != null) look = GameCamera.instance.transform.forward;
        float falling = Mathf.Clamp01(-look.y);
        // Looking down dives; looking up slows both the sink and the glide.
        float climbing = Mathf.Clamp01(look.y);
        // Dive runs from 1 when level, to 2.6 looking straight down, to 0.3 straight up. Reach
        // runs from 1, to 1.4, to 0.55.
        float dive = Mathf.Lerp(1f, 2.6f, falling) * Mathf.Lerp(1f, 0.3f, climbing);
        float reach = Mathf.Lerp(1f, 1.4f, falling) * Mathf.Lerp(1f, 0.55f, climbing);

        Vector3 forward = look;
        forward.y = 0f;
        // When looking nearly straight up or down (horizontal length below 0.2), the body's facing
        // is used instead.
        if (forward.sqrMagnitude < 0.04f)
        {
            forward = m_player.transform.forward;
            forward.y = 0f;
        }
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
        forward.Normalize();
        // Crossing up with forward gives the right-hand side, so Right steers right.
        Vector3 side = Vector3.Cross(Vector3.up, forward);

        float steer = 0f;
        if (ZInput.GetButton("Left")) steer -= 1f;
        if (ZInput.GetButton("Right")) steer += 1f;
        float backward = ZInput.GetButton("Backward") ? 0.35f : 1f;
        // The bank eases toward ±22° at 80° per second.
        m_bank = Mathf.MoveTowards(m_bank, Mathf.Clamp(steer * 22f, -28f, 28f), 80f * dt);

        Vector3 glide = forward * (m_glide * reach * backward) + side * (steer * m_glide * 0.65f);
        float cap = m_glide * reach * 1.05f;
        // For example, with a glide of 7, full steer gives |(7, 4.55)| = 8.35, which is cut to the
        // cap of 7.35.
        if (glide.sqrMagnitude > cap * cap) glide = glide.normalized * cap;

        Vector3 vel = body.linearVelocity;
        float gap = GroundGap();

        // Within 1.25 m of the ground the game takes over. Downward speed is zeroed first so the
        // landing has no impact.
        if (m_player.IsOnGround() || gap < 1.25f)
        {
            // Stop falling before handing the landing back to the game.
            if (vel.y < 0f)
            {
                vel.y = 0f;
                body.linearVelocity = vel;
            }
            Shut(true);
            return;
        }

        float speed = Mathf.Clamp01(new Vector3(vel.x, 0f, vel.z).magnitude / Mathf.Max(1f, m_glide));
        // Slow horizontal speed sinks up to 20% faster.
        float fall = m_sink * dive * Mathf.Lerp(1.2f, 1f, speed);
        // Never sink further in one step than the gap to the ground allows.
        float reachable = gap - 1.25f;
        // The dt floor of 0.02 keeps the cap finite. For example, a gap of 1.5 leaves 0.25 m, so
        // the fall is at most 12.5 m/s.
        fall = Mathf.Min(fall, reachable / Mathf.Max(dt, 0.02f));
        // Downward speed beyond the target, such as when opening mid-fall, turns into forward lift
        // capped at 0.85 × glide. For example, at -20 against 7.5 the lift is min(5.95, 6.88) =
        // 5.95.
        float rise = Mathf.Max(0f, -vel.y - fall);
        float lift = Mathf.Min(m_glide * 0.85f, rise * 0.55f);
        glide += forward * lift;

        float catchRate = VindsailPlugin.CatchRate.Value;
        // Invalid or sub-1 config values fall back to 40 and 28 m/s².
        if (!float.IsFinite(catchRate) || catchRate < 1f) catchRate = 40f;
        float steerRate = VindsailPlugin.SteerRate.Value;
        if (!float.IsFinite(steerRate) || steerRate < 1f) steerRate = 28f;
        // Vertical speed is eased toward the target rather than set, so opening mid-fall does not
        // stop dead.
        vel.y = Mathf.MoveTowards(vel.y, -fall, catchRate * dt);
        Vector3 across = Vector3.MoveTowards(new Vector3(vel.x, 0f, vel.z), glide, steerRate * dt);
        vel.x = across.x;
        vel.z = across.z;
        body.linearVelocity = vel;
        Pin();
    }

    private float GroundGap()
    {
        Vector3 pos = m_player.transform.position;
        // The terrain height first, then anything solid below the player that is closer.
        float best = 80f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float height))
        {
            best = pos.y - height;
        }
        // The ray starts 0.35 m up so it catches ground at the feet, and that offset is subtracted
        // again. Layer 2 and triggers are skipped.
        int hits = Physics.RaycastNonAlloc(pos + Vector3.up * 0.35f, Vector3.down, s_ground, 40f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Collider hit = s_ground[i].collider;
            if (hit == null) continue;
            Transform owner = hit.transform;
            // The player's own colliders are skipped.
            if (owner == m_player.transform || owner.IsChildOf(m_player.transform)) continue;
            float gap = s_ground[i].distance - 0.35f;
            if (gap < best) best = gap;
        }
        return best;
    }

    /// <summary>
    /// Keeps the player's highest air altitude at the current height, so the landing after a glide
    /// counts no fall from where the jump started.
    /// </summary>
    internal void Pin()
    {
        if (m_player == null) return;
        s_maxAirAltitude(m_player) = m_player.transform.position.y;
    }

    private bool Airborne()
    {
        return m_player != null && !m_player.IsOnGround() && !m_player.IsSwimming() && !m_player.IsAttached();
    }

    private float DiveStamina()
    {
        if (m_player == null) return 1f;
        float falling = Mathf.Clamp01(-m_player.GetLookDir().y);
        // A full dive costs 35% more stamina.
        return 1f + falling * 0.35f;
    }

    private bool Pressed()
    {
        if (ZInput.GetButtonDown("Jump")) return true;
        var key = VindsailPlugin.OpenKey.Value;
        // KeyCode.None means no extra key, which leaves only Jump.
        return key.MainKey != KeyCode.None && key.IsDown();
    }

    /// <summary>
    /// True while the cursor is free or a menu, the console, the inventory, a text input or the chat
    /// has the keyboard, so the key press is not meant for the sail.
    /// </summary>
    private static bool Typing()
    {
        if (Cursor.lockState != CursorLockMode.Locked) return true;
        if (Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible()) return true;
        if (TextInput.IsVisible() || Minimap.InTextInput()) return true;
        return Chat.instance != null && Chat.instance.IsChatDialogWindowVisible();
    }

    private void Say(string text)
    {
        // At most one message shows every 1.6 s.
        if (Time.time < m_quietUntil || m_player == null) return;
        m_quietUntil = Time.time + 1.6f;
        m_player.Message(MessageHud.MessageType.Center, text, 0, null, false);
    }
}
