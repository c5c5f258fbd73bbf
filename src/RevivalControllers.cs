/*
 * Provides the visuals, HUD and map markers around downing and reviving players.
 * RevivalSparkController plays a timed lightning, light, particle and sound effect above its owner
 * on the RevivalState.Now clock. RescueChannel runs the local player's timed rescue with an
 * on-screen progress ring, then hands off to RescueNetwork.Begin. DownedIndicator floats a soul
 * icon with seconds and distance over remote downed players. DownedSignals spreads downed state
 * over a routed RPC and keeps minimap pins per player ID. RevivalUi holds shared helpers and the
 * red last-death pin, which the Harmony postfix restyles after every Minimap.UpdatePins.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Seelenanker;

/// <summary>
/// Effect component kept on a character: Begin builds every effect object under one unparented
/// holder, Update keeps the holder above the owner and animates it, and Finish destroys the holder
/// so all children go with it.
/// </summary>
public sealed class RevivalSparkController : MonoBehaviour
{
    private readonly List<LineRenderer> bolts = new();
    private GameObject holder;
    private Light aura;
    private ParticleSystem auraParticles;
    /// <summary>
    /// RevivalState.Now time at which the effect stops; 0 means no effect is running.
    /// </summary>
    private double end;
    /// <summary>
    /// Uses Time.time, a different clock from end, because it only paces bolt flicker.
    /// </summary>
    private float nextFlash;
    /// <summary>
    /// Scales bolt count, bolt width, light range and intensity, and particle limits.
    /// </summary>
    private float strength;

    internal void Begin(double seconds, Material material, float effectStrength, float volume,
                        bool fromTotem)
    {
        // Finish runs first so a repeated Begin replaces the running effect instead of leaving the
        // old holder behind.
        Finish();
        end = RevivalState.Now + seconds;
        strength = effectStrength;
        holder = new GameObject("SA_RevivalSparks");
        holder.layer = 0;
        // The holder has no parent, so this 0.9 m offset is reapplied in every Update to follow
        // the owner.
        holder.transform.position = transform.position + Vector3.up * 0.9f;
        // Must come after the holder exists, because the audio object is parented to it.
        PlayRevivalSound(fromTotem, volume);
        // Strength 1 gives 11 bolts and 0.5 gives RoundToInt(5.5) = 6. The Max keeps at least one,
        // but the loop's strength > 0 test still yields none for zero or negative strength.
        int count = Mathf.Max(1, Mathf.RoundToInt(11f * strength));
        for (int i = 0; i < count && strength > 0f; i++)
        {
            var bolt = new GameObject("SA_BodyLightning") { layer = 0 };
            bolt.transform.SetParent(holder.transform, false);
            var line = bolt.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.positionCount = 5;
            line.alignment = LineAlignment.View;
            line.numCapVertices = 2;
            // Width grows from 0.007 to 0.018 as strength goes from 0 to 3; strength 1.5 gives t =
            // 0.5 and a width of 0.0125.
            line.widthMultiplier = Mathf.Lerp(0.007f, 0.018f,
                Mathf.Clamp01(strength / 3f));
            line.textureMode = LineTextureMode.Stretch;
            if (material)
            {
                line.sharedMaterial = material;
            }

            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.65f, 0.40f, 1f), 0f),
                    new GradientColorKey(new Color(0.96f, 0.88f, 1.0f), 0.4f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.35f, 0f),
                    new GradientAlphaKey(1f, 0.12f),
                    new GradientAlphaKey(1f, 0.86f),
                    new GradientAlphaKey(0.1f, 1f)
                });
            line.colorGradient = gradient;
            bolts.Add(line);
        }
        // Draws the bolts at once and schedules the first flicker, so no line is shown with unset
        // points.
        RefreshBolts();
        aura = holder.AddComponent<Light>();
        aura.type = LightType.Point;
        aura.color = new Color(0.68f, 0.42f, 1.0f);
        // Range and intensity grow linearly with strength; Update overwrites intensity every frame
        // with a pulsing value.
        aura.range = 2.9f * strength;
        aura.intensity = 1.8f * strength;
        aura.shadows = LightShadows.None;

        var particleObject = new GameObject("SA_RevivalAura");
        particleObject.transform.SetParent(holder.transform, false);
        auraParticles = particleObject.AddComponent<ParticleSystem>();
        var main = auraParticles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.55f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.045f, 0.15f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.085f, 0.19f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.6f, 0.34f, 1.0f, 0.24f), new Color(1f, 0.92f, 1f, 0.58f));
        // Strength 1 allows 42 particles; weaker effects still keep at least 18.
        main.maxParticles = Mathf.Max(18, Mathf.RoundToInt(42f * strength));
        // Local simulation makes the particles move with the holder as Update moves it.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var emission = auraParticles.emission;
        // Strength 1 emits 23 particles a second, with a floor of 9.
        emission.rateOverTime = Mathf.Max(9f, 23f * strength);
        var shape = auraParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.72f;
        shape.radiusThickness = 0.12f;
        // Emits from a thin outer shell of a sphere stretched 1.48 times vertically, a tall
        // ellipsoid around the body.
        shape.scale = new Vector3(0.82f, 1.48f, 0.72f);
        var velocity = auraParticles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        // Random upward drift between 0.11 and 0.28 per second in local space.
        velocity.y = new ParticleSystem.MinMaxCurve(0.11f, 0.28f);
        var colour = auraParticles.colorOverLifetime;
        colour.enabled = true;
        var colourGradient = new Gradient();
        colourGradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.62f, 0.38f, 1f), 0f),
                new GradientColorKey(new Color(0.96f, 0.88f, 1f), 0.55f),
                new GradientColorKey(new Color(0.58f, 0.30f, 1f), 1f)
            },
            new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.62f, 0.18f),
                new GradientAlphaKey(0.38f, 0.72f), new GradientAlphaKey(0f, 1f)
            });
        colour.color = colourGradient;
        var particleRenderer = auraParticles.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Billboard;
        particleRenderer.sortingOrder = 2;
        if (material)
        {
            particleRenderer.sharedMaterial = material;
        }
        auraParticles.Play();
    }

    private void PlayRevivalSound(bool fromTotem, float volume)
    {
        // A volume of zero or less plays no sound; the visual effect still runs.
        if (volume <= 0f)
        {
            return;
        }
        // The clip may not be loaded yet; the effect then continues silently and logs the fact.
        if (!RevivalEffects.RevivalAudioClip)
        {
            Plugin.Log("Revival sound is not loaded yet.");
            return;
        }

        var audioObject = new GameObject("SA_RevivalAudio");
        audioObject.transform.SetParent(holder.transform, false);
        var source = audioObject.AddComponent<AudioSource>();
        source.clip = RevivalEffects.RevivalAudioClip;
        // Mostly 3D sound that fades linearly between 1.5 m and 24 m.
        source.spatialBlend = 0.82f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1.5f;
        source.maxDistance = 24f;
        // The setting is halved and then clamped: 1 gives 0.5, and any value of 2 or more gives
        // full volume.
        source.volume = Mathf.Clamp01(0.5f * volume);
        source.Play();
    }

    /// <summary>
    /// Random point in a vertical cylinder around the holder, 0.12–0.62 m from its axis and −0.98
    /// to 1.02 m in height. With the holder 0.9 m up, that spans roughly the owner's feet to just
    /// above the head.
    /// </summary>
    private static Vector3 BodyPoint()
    {
        float angle = Random.Range(0f, Mathf.PI * 2f);
        float radius = Random.Range(0.12f, 0.62f);
        return new Vector3(Mathf.Cos(angle) * radius, Random.Range(-0.98f, 1.02f),
            Mathf.Sin(angle) * radius);
    }

    /// <summary>
    /// Schedules the next redraw 45–110 ms ahead, then redraws each bolt as a jagged line between
    /// two random body points.
    /// </summary>
    private void RefreshBolts()
    {
        nextFlash = Time.time + Random.Range(0.045f, 0.11f);
        foreach (var line in bolts)
        {
            // About 18% of bolts are hidden on each refresh, which makes the lightning flicker.
            bool visible = Random.value > 0.18f;
            line.enabled = visible;
            if (!visible)
            {
                continue;
            }
            var a = BodyPoint();
            var b = BodyPoint();
            for (int point = 0; point < line.positionCount; point++)
            {
                // With 5 points, t steps through 0, 0.25, 0.5, 0.75 and 1.
                float t = (float)point / (line.positionCount - 1);
                var value = Vector3.Lerp(a, b, t);
                // Endpoints stay on the body points; only the three inner points get up to 0.13 m
                // of random jitter.
                if (point > 0 && point < line.positionCount - 1)
                {
                    value += Random.insideUnitSphere * 0.13f;
                }
                line.SetPosition(point, value);
            }
        }
    }

    private void Update()
    {
        // The end > 0 test keeps an idle component, never begun or already finished, from calling
        // Finish every frame.
        if (end > 0d && RevivalState.Now >= end)
        {
            Finish();
            return;
        }
        if (holder)
        {
            holder.transform.position = transform.position + Vector3.up * 0.9f;
        }
        if (Time.time >= nextFlash)
        {
            RefreshBolts();
        }
        if (aura)
        {
            // |sin(18t)| repeats about every 0.175 s, so intensity swings between 1.15 and 2.4
            // times strength.
            aura.intensity = (1.15f + Mathf.Abs(Mathf.Sin(Time.time * 18f)) * 1.25f) * strength;
        }
    }

    /// <summary>
    /// Destroying the holder removes the bolts, light, particles and audio together. With nothing
    /// running, a call only resets the fields.
    /// </summary>
    internal void Finish()
    {
        end = 0d;
        // Only the list is cleared; the LineRenderers themselves die with the holder.
        bolts.Clear();
        aura = null;
        auraParticles = null;
        if (holder)
        {
            Object.Destroy(holder);
        }
        holder = null;
    }

    /// <summary>
    /// The holder is not a child of this object, so it has to be destroyed explicitly here.
    /// </summary>
    private void OnDestroy()
    {
        Finish();
    }
}

/// <summary>
/// Static UI helpers shared by the components below. The mod's own last-death pin is recognised
/// throughout by its name "$sa_last_death".
/// </summary>
internal static class RevivalUi
{
    internal static Sprite SoulIcon { get; private set; }
    private static Sprite circleSprite;

    /// <summary>
    /// Player custom-data key holding the day number of the last death, later used to label the
    /// converted pin.
    /// </summary>
    private const string LastDeathDayKey = "SA_last_death_day_v1";

    internal static void Register(Sprite soulIcon)
    {
        SoulIcon = soulIcon;
    }

    /// <summary>
    /// Puts the key bound to JoyButtonY into the localized "$sa_giveup_hint" template. If no key is
    /// bound, or there is no ZInput instance, it uses the localized "$settings_none" instead.
    /// </summary>
    internal static string GiveUpHint()
    {
        string key = ZInput.instance != null
            ? ZInput.instance.GetBoundKeyString("JoyButtonY", false) : "";
        if (string.IsNullOrWhiteSpace(key))
        {
            key = Localization.instance.Localize("$settings_none");
        }
        return string.Format(Localization.instance.Localize("$sa_giveup_hint"), key);
    }

    /// <summary>
    /// Builds the ring texture once and returns the cached sprite after that.
    /// </summary>
    internal static Sprite CircleSprite()
    {
        // Runtime sprites avoid shipping an asset for this simple ring.
        if (circleSprite)
        {
            return circleSprite;
        }
        const int size = 96;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "SA_ProgressCircle"
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centres onto −1..1; with size 96, pixel 0 maps to about −0.99 and
                // pixel 95 to about 0.99.
                float dx = (x + 0.5f) / size * 2f - 1f;
                float dy = (y + 0.5f) / size * 2f - 1f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Opaque only where 0.68 ≤ distance ≤ 1. That gives a ring from about 32.6 px to
                // 48 px in radius, white so that Image.color tints it.
                byte alpha = distance <= 1f && distance >= 0.68f ? (byte)255 : (byte)0;
                pixels[y * size + x] = new Color32(255, 255, 255, alpha);
            }
        }
        texture.SetPixels32(pixels);
        // No mipmaps, and the CPU-side pixel copy is released because the texture is never written
        // again.
        texture.Apply(false, true);
        circleSprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        return circleSprite;
    }

    /// <summary>
    /// Only the local player gets the centre-screen countdown; seconds fills the "$sa_warning"
    /// template.
    /// </summary>
    internal static void Warning(Player player, int seconds)
    {
        if (!player || player != Player.m_localPlayer)
        {
            return;
        }
        player.Message(MessageHud.MessageType.Center,
            string.Format(Localization.instance.Localize("$sa_warning"), seconds),
            0, null, false);
    }

    /// <summary>
    /// Keeps one red last-death pin per local player. Older ones become ordinary day-labelled death
    /// pins, a new one is added at the current position, and today's day is stored for the next
    /// conversion.
    /// </summary>
    internal static void MarkLastDeath(Player player)
    {
        if (!player || player != Player.m_localPlayer || !Minimap.instance)
        {
            return;
        }
        try
        {
            // m_pins is read by reflection; any failure falls through to the catch and only skips
            // the marker.
            var pins = AccessTools.Field(typeof(Minimap), "m_pins")
                          .GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (pins != null)
            {
                foreach (var old in new List<Minimap.PinData>(pins))
                {
                    if (old.m_name == "$sa_last_death")
                    {
                        // Conversion reads the day stored at the previous death, so it must run
                        // before the new day is written below.
                        ConvertToVanillaDeathPin(old, player);
                    }
                }
            }
            // Arguments are position, type, name, save flag, checked flag and owner, so this pin
            // is saved and owned by the local player's ID.
            var pin = Minimap.instance.AddPin(player.transform.position,
                Minimap.PinType.Death, "$sa_last_death", true, false, player.GetPlayerID());
            pin.m_doubleSize = false;
            pin.m_animate = false;
            StyleLastDeathPin(pin);
            // Falls back to day 0 when the environment or network manager is missing.
            int day = EnvMan.instance && ZNet.instance
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            player.m_customData[LastDeathDayKey] = day.ToString();
        }
        catch (System.Exception exception)
        {
            Plugin.Log("Last-death marker skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// Turns a last-death pin back into a plain death pin. A stored day "12" gives the name
    /// "$hud_mapday 12", and with nothing stored the name is just "$hud_mapday". The owner is reset
    /// to 0 and the red styling is undone.
    /// </summary>
    private static void ConvertToVanillaDeathPin(Minimap.PinData pin, Player player)
    {
        string day = player.m_customData.TryGetValue(LastDeathDayKey, out string stored)
            ? stored : "";
        pin.m_name = string.IsNullOrEmpty(day) ? "$hud_mapday" : "$hud_mapday " + day;
        pin.m_type = Minimap.PinType.Death;
        pin.m_ownerID = 0L;
        pin.m_doubleSize = false;
        pin.m_animate = false;
        if (pin.m_iconElement)
        {
            pin.m_iconElement.color = Color.white;
        }
        var text = pin.m_NamePinData?.PinNameText;
        if (!text)
        {
            return;
        }
        // Localize translates the $ token inside the combined name, so the visible label updates
        // at once.
        text.text = Localization.instance.Localize(pin.m_name);
        text.color = Color.white;
        text.fontStyle = FontStyles.Normal;
        text.outlineColor = Color.black;
        text.outlineWidth = 0.2f;
    }

    /// <summary>
    /// Removes at most one ordinary death pin lying within 1 m of the player, leaving the mod's own
    /// last-death pin in place.
    /// </summary>
    internal static void RemoveVanillaDeathPinAt(Player player)
    {
        if (!player || player != Player.m_localPlayer || !Minimap.instance)
        {
            return;
        }
        try
        {
            var pins = AccessTools.Field(typeof(Minimap), "m_pins")
                          .GetValue(Minimap.instance) as List<Minimap.PinData>;
            if (pins == null)
            {
                return;
            }
            // Scanning from the end checks the most recently added pins first.
            for (int i = pins.Count - 1; i >= 0; i--)
            {
                var candidate = pins[i];
                if (candidate != null && candidate.m_type == Minimap.PinType.Death
                    && candidate.m_name != "$sa_last_death"
                    && Vector3.Distance(candidate.m_pos, player.transform.position) < 1f)
                {
                    Minimap.instance.RemovePin(candidate);
                    break;
                }
            }
        }
        catch (System.Exception exception)
        {
            Plugin.Log("Duplicate vanilla death marker cleanup skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs after every Minimap.UpdatePins through the patch below, so each last-death pin gets the
    /// red style again on every update.
    /// </summary>
    internal static void StyleLastDeathPins(Minimap minimap)
    {
        if (!minimap)
        {
            return;
        }
        try
        {
            var pins = AccessTools.Field(typeof(Minimap), "m_pins")
                          .GetValue(minimap) as List<Minimap.PinData>;
            if (pins == null)
            {
                return;
            }
            foreach (var pin in pins)
            {
                if (pin != null && pin.m_name == "$sa_last_death")
                {
                    StyleLastDeathPin(pin);
                }
            }
        }
        catch (System.Exception exception)
        {
            Plugin.Log("Last-death marker styling skipped: " + exception.Message);
        }
    }

    private static void StyleLastDeathPin(Minimap.PinData pin)
    {
        // Bright red for both icon and label, with a dark red outline on the label.
        var colour = new Color(1f, 0.16f, 0.12f, 1f);
        pin.m_type = Minimap.PinType.Death;
        pin.m_doubleSize = false;
        pin.m_animate = false;
        if (pin.m_iconElement)
        {
            pin.m_iconElement.color = colour;
        }
        var text = pin.m_NamePinData?.PinNameText;
        if (!text)
        {
            return;
        }
        text.color = colour;
        text.fontStyle = FontStyles.Bold;
        text.outlineColor = new Color32(35, 0, 0, 255);
        text.outlineWidth = 0.28f;
    }
}

/// <summary>
/// Harmony postfix on the minimap's private UpdatePins; __instance is the minimap that just
/// updated.
/// </summary>
[HarmonyPatch(typeof(Minimap), "UpdatePins")]
internal static class LastDeathPinAppearance
{
    private static void Postfix(Minimap __instance)
    {
        RevivalUi.StyleLastDeathPins(__instance);
    }
}

/// <summary>
/// Sits on every Player. For remote players with a future rescue deadline it shows a camera-facing
/// soul icon and a countdown label 2.35 m overhead; otherwise the marker is hidden but kept for
/// reuse.
/// </summary>
public sealed class DownedIndicator : MonoBehaviour
{
    private Player player;
    private GameObject marker;
    private SpriteRenderer icon;
    private TextMesh label;

    private void Awake()
    {
        player = GetComponent<Player>();
    }

    private void Update()
    {
        // The local player never sees a marker over themselves.
        if (!player || player == Player.m_localPlayer)
        {
            Hide();
            return;
        }
        double deadline = RevivalState.RemoteDeadline(player);
        if (deadline <= RevivalState.Now)
        {
            Hide();
            return;
        }
        Ensure();
        // SoulIcon may be registered after the marker was built, so a missing sprite is filled in
        // later.
        if (!icon.sprite)
        {
            icon.sprite = RevivalUi.SoulIcon;
        }
        marker.SetActive(true);
        marker.transform.position = player.transform.position + Vector3.up * 2.35f;
        // Forward points from the camera through the marker, so the sprite and text face the
        // viewer without mirroring.
        if (Camera.main)
        {
            marker.transform.rotation = Quaternion.LookRotation(
                marker.transform.position - Camera.main.transform.position);
        }
        // For example, 27 s left at 12.3 m reads "27 s  •  13 m". Only seconds are shown when
        // there is no local player, since distance is then 0.
        int seconds = LifeWindow.Remaining(deadline, RevivalState.Now);
        int distance = Player.m_localPlayer
            ? Mathf.CeilToInt(Vector3.Distance(Player.m_localPlayer.transform.position,
                                               player.transform.position))
            : 0;
        label.text = distance > 0 ? seconds + " s  •  " + distance + " m" : seconds + " s";
        // Icon alpha pulses between 0.78 and 1.0.
        float pulse = 0.78f + Mathf.Abs(Mathf.Sin(Time.time * 4.5f)) * 0.22f;
        icon.color = new Color(0.78f, 0.52f, 1f, pulse);
    }

    /// <summary>
    /// Builds the marker once: soul sprite 0.26 m above its centre and label 0.16 m below, with no
    /// parent, so OnDestroy must remove it.
    /// </summary>
    private void Ensure()
    {
        if (marker)
        {
            return;
        }
        marker = new GameObject("SA_DownedSoulMarker");
        var soul = new GameObject("Soul");
        soul.transform.SetParent(marker.transform, false);
        soul.transform.localPosition = Vector3.up * 0.26f;
        soul.transform.localScale = Vector3.one * 0.34f;
        icon = soul.AddComponent<SpriteRenderer>();
        icon.sprite = RevivalUi.SoulIcon;
        icon.sortingOrder = 80;
        var text = new GameObject("RescueTimeDistance");
        text.transform.SetParent(marker.transform, false);
        text.transform.localPosition = Vector3.down * 0.16f;
        label = text.AddComponent<TextMesh>();
        label.anchor = TextAnchor.MiddleCenter;
        label.alignment = TextAlignment.Center;
        // A large font size drawn at a tiny character size keeps the 3D text sharp.
        label.characterSize = 0.027f;
        label.fontSize = 42;
        label.color = new Color(0.84f, 0.72f, 1f, 1f);
        label.text = "";
    }

    private void Hide()
    {
        if (marker)
        {
            marker.SetActive(false);
        }
    }

    private void OnDestroy()
    {
        if (marker)
        {
            Object.Destroy(marker);
        }
    }
}

/// <summary>
/// Runs the local player's rescue channel. Begin records the target, potion and inventory; Update
/// checks every condition each frame and fills the ring over ModSettings.RevivalDuration seconds;
/// on completion it hands off to RescueNetwork.Begin. A non-null target marks a channel in
/// progress.
/// </summary>
public sealed class RescueChannel : MonoBehaviour
{
    private Player user;
    private Player target;
    private ItemDrop.ItemData item;
    private Inventory inventory;
    private double started;
    private GameObject canvasObject;
    private Image fill;

    private void Awake()
    {
        user = GetComponent<Player>();
    }

    internal void Begin(Player rescueTarget, ItemDrop.ItemData potion, Inventory source)
    {
        // Ignored for anyone but the local player, or while a channel is already running.
        if (!user || user != Player.m_localPlayer || target)
        {
            return;
        }
        target = rescueTarget;
        item = potion;
        inventory = source;
        started = RevivalState.Now;
        // The application effect plays at the start, whether or not the channel later completes.
        RevivalEffects.PlayApplication(user, target);
        ShowProgress();
    }

    private void Update()
    {
        if (!target)
        {
            // A target that logged out or was destroyed mid-channel leaves no circle behind.
            if (canvasObject)
            {
                Cancel();
            }
            return;
        }
        double deadline = RevivalState.RemoteDeadline(target);
        // Any of these ends the channel without a rescue: user dead or downed, inventory swapped,
        // potion gone, rescue window or range failing LifeWindow.CanRescue, or Escape pressed.
        // Cancel does not touch the inventory.
        if (!user || user.IsDead() || RevivalState.IsDown(user)
            || inventory != user.GetInventory()
            || !inventory.ContainsItem(item)
            || !LifeWindow.CanRescue(deadline, RevivalState.Now,
                                     Vector3.Distance(user.transform.position,
                                                      target.transform.position), true)
            || ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            Cancel();
            return;
        }
        // Elapsed time divided by the configured duration; with a 5 s duration and 2 s elapsed,
        // the ring is 40% full.
        float progress = Mathf.Clamp01((float)((RevivalState.Now - started)
            / ModSettings.RevivalDuration.Value));
        if (fill)
        {
            fill.fillAmount = progress;
        }
        if (progress < 1f)
        {
            return;
        }
        // Copies are taken because Cancel clears target and item before the hand-off.
        var rescued = target;
        var used = item;
        Cancel();
        RescueNetwork.Begin(user, rescued, used);
    }

    /// <summary>
    /// Overlay canvas at sorting order 400. The progress ring is created after the dark background
    /// ring, so it draws on top.
    /// </summary>
    private void ShowProgress()
    {
        canvasObject = new GameObject("SA_RevivalProgress");
        var canvas = canvasObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 400;
        canvasObject.AddComponent<CanvasScaler>();
        CreateCircle("Background", new Color(0.05f, 0.03f, 0.09f, 0.72f));
        fill = CreateCircle("Progress", new Color(0.76f, 0.48f, 1f, 0.95f));
        fill.type = Image.Type.Filled;
        fill.fillMethod = Image.FillMethod.Radial360;
        // The ring fills clockwise from the top.
        fill.fillOrigin = (int)Image.Origin360.Top;
        fill.fillClockwise = true;
        fill.fillAmount = 0f;
    }

    private Image CreateCircle(string name, Color color)
    {
        var circle = new GameObject(name);
        circle.transform.SetParent(canvasObject.transform, false);
        var image = circle.AddComponent<Image>();
        image.sprite = RevivalUi.CircleSprite();
        image.color = color;
        var rect = image.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(84f, 84f);
        // Both rings are 84 px wide, centred 72 px below the middle of the screen.
        rect.anchoredPosition = new Vector2(0f, -72f);
        return image;
    }

    /// <summary>
    /// Clearing target returns the component to the idle state that Begin and Update check.
    /// </summary>
    private void Cancel()
    {
        target = null;
        item = null;
        inventory = null;
        if (canvasObject)
        {
            Object.Destroy(canvasObject);
        }
        canvasObject = null;
        fill = null;
    }

    private void OnDestroy()
    {
        Cancel();
    }
}

/// <summary>
/// Shares downed state between clients. Broadcast sends this player's ID, active flag, name,
/// position and remaining seconds to everyone. Receive keeps one Signal per other player with a
/// local deadline, and Tick adds minimap pins and removes expired entries.
/// </summary>
internal static class DownedSignals
{
    /// <summary>
    /// RPC name registered and invoked on every client; the same string must be used on all of
    /// them.
    /// </summary>
    private const string Rpc = "SA_DownedSignal_v1";
    private sealed class Signal
    {
        internal string Name;
        internal Vector3 Position;
        internal double Deadline;
        internal Minimap.PinData Pin;
    }
    private static readonly Dictionary<long, Signal> signals = new();
    /// <summary>
    /// The RPC instance the handler is registered on, compared by reference to detect a new
    /// session.
    /// </summary>
    private static ZRoutedRpc registered;

    internal static void EnsureRegistered()
    {
        // Valheim recreates ZRoutedRpc after returning to the main menu.

        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
        {
            return;
        }
        registered = ZRoutedRpc.instance;
        registered.Register<ZPackage>(Rpc, Receive);
        // Signals from the previous session are dropped when registering with a new instance.
        signals.Clear();
    }

    internal static void Broadcast(Player player, bool active, double seconds)
    {
        EnsureRegistered();
        if (registered == null || !player)
        {
            return;
        }
        var package = new ZPackage();
        package.Write(player.GetPlayerID());
        package.Write(active);
        package.Write(player.GetPlayerName());
        package.Write(player.transform.position.x);
        package.Write(player.transform.position.y);
        package.Write(player.transform.position.z);
        package.Write(System.Math.Max(0d, System.Math.Min(seconds, LifeWindow.RescueSeconds)));
        // Everybody includes the sender, which is why Receive ignores its own ID.
        registered.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
    }

    private static void Receive(long sender, ZPackage package)
    {
        try
        {
            // Reads must mirror the write order in Broadcast; a short or malformed package throws
            // and is rejected by the catch.
            long id = package.ReadLong();
            bool active = package.ReadBool();
            string name = package.ReadString();
            var position = new Vector3(package.ReadSingle(), package.ReadSingle(),
                                       package.ReadSingle());
            double seconds = package.ReadDouble();
            if (Player.m_localPlayer && id == Player.m_localPlayer.GetPlayerID())
            {
                return;
            }
            if (!active)
            {
                Remove(id);
                return;
            }
            // Drops times of zero or less, times over the limit plus 1 s of slack, and names
            // longer than 64 characters. Remaining seconds rather than an absolute time are sent,
            // and converted here to a deadline on the local clock.
            if (seconds <= 0d || seconds > LifeWindow.RescueSeconds + 1d
                || name.Length > 64)
            {
                return;
            }
            if (!signals.TryGetValue(id, out var signal))
            {
                // A new entry has no pin yet; Tick adds one later.
                signals[id] = signal = new Signal();
            }
            signal.Name = name;
            signal.Position = position;
            signal.Deadline = RevivalState.Now + seconds;
        }
        catch (System.Exception exception)
        {
            Plugin.Log("Rejected downed-player signal: " + exception.Message);
        }
    }

    /// <summary>
    /// Iterates a copy because Remove deletes entries during the loop. A pin is added only once the
    /// minimap and soul icon both exist.
    /// </summary>
    internal static void Tick()
    {
        foreach (var entry in new List<KeyValuePair<long, Signal>>(signals))
        {
            var signal = entry.Value;
            if (signal.Deadline <= RevivalState.Now)
            {
                Remove(entry.Key);
            }
            else if (Minimap.instance && signal.Pin == null && RevivalUi.SoulIcon)
            {
                // Icon3 pin at the reported position showing the soul icon, not saved, owned by
                // the downed player's ID, enlarged and animated.
                signal.Pin = Minimap.instance.AddPin(signal.Position,
                    Minimap.PinType.Icon3, signal.Name, false, false, entry.Key);
                signal.Pin.m_icon = RevivalUi.SoulIcon;
                signal.Pin.m_doubleSize = true;
                signal.Pin.m_animate = true;
            }
        }
    }

    /// <summary>
    /// Unknown IDs are ignored. The pin is removed only while a minimap exists, and the entry is
    /// dropped either way.
    /// </summary>
    private static void Remove(long id)
    {
        if (!signals.TryGetValue(id, out var signal))
        {
            return;
        }
        if (signal.Pin != null && Minimap.instance)
        {
            Minimap.instance.RemovePin(signal.Pin);
        }
        signals.Remove(id);
    }
}
