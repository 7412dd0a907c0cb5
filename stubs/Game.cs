/*
 * Stand-in for the game the plug-in is loaded into, which is not here: its items and their
 * pickup, drop and use, the player with health, armor, stats, guns and the events the items hook,
 * synergies, the game manager, mid-run saves and player generation, and the item database holding
 * the game's own entries the plug-in names (ten bows, Shield of the Maiden, Silver Bullets).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Imitates the game's types just far enough for the plug-in to run, with the player's stats as the
/// hub: a passive item's Pickup and Drop and GunInventory.ChangeGun all call
/// PlayerStats.RecalculateStats, which rebuilds every stat from the base values plus the held
/// passives, the gun in hand and each active synergy. A hit goes through HealthHaver.ApplyDamage:
/// first the ModifyDamage handlers, then one armor or health, then the player's OnReceivedDamage
/// event. GameManager.Awake sets Instance, and Start marks the manager started and runs every
/// callback queued with ETGModMainBehaviour.WaitForGameManagerStart. Each PickupObjectDatabase call
/// first forces the Gungeon.Game static constructor, which fills the database and the Items pool
/// with the game's entries before any lookup or addition.
/// </summary>
public class BraveBehaviour : MonoBehaviour
{
    public tk2dBaseSprite sprite
    {
        get { return GetComponent<tk2dBaseSprite>(); }
    }

    public tk2dSpriteAnimator spriteAnimator
    {
        get { return GetComponent<tk2dSpriteAnimator>(); }
    }

    public HealthHaver healthHaver
    {
        get { return GetComponent<HealthHaver>(); }
    }

    public virtual void OnDestroy()
    {
    }
}

public class PickupObject : BraveBehaviour
{
    public enum ItemQuality
    {
        COMMON,
        D,
        C,
        B,
        A,
        S
    }

    public int PickupObjectId = -1;
    public ItemQuality quality;
    public string shortDescription;
    public string longDescription;
}

public class DebrisObject : BraveBehaviour
{
}

public class PassiveItem : PickupObject
{
    protected bool m_pickedUp;
    protected bool m_pickedUpThisRun;
    protected PlayerController m_owner;
    public StatModifier[] passiveStatModifiers;

    public virtual void Pickup(PlayerController player)
    {
        m_owner = player;
        m_pickedUp = true;
        m_pickedUpThisRun = true;
        player.passiveItems.Add(this);
        player.stats.RecalculateStats(player, false, true);
    }

    /// <summary>
    /// Takes the item from the player and leaves it in the world as debris on its own object.
    /// </summary>
    public virtual DebrisObject Drop(PlayerController player)
    {
        m_pickedUp = false;
        m_owner = null;
        player.passiveItems.Remove(this);
        player.stats.RecalculateStats(player, false, false);
        DebrisObject debris = GetComponent<DebrisObject>();
        return debris != null ? debris : gameObject.AddComponent<DebrisObject>();
    }

    /// <summary>
    /// True when the player holds a passive item of the given type.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsFlagSetForCharacter(PlayerController player, Type flagType)
    {
        return player.passiveItems.Any(item => item != null && flagType.IsInstanceOfType(item));
    }
}

public class BlankModificationItem : PassiveItem
{
    public float BlankStunTime = 1f;
}

public class HeavyBootsItem : PassiveItem
{
}

public class PlayerItem : PickupObject
{
    public bool consumable = true;
    public float damageCooldown;
    public int roomCooldown;
    public float timeCooldown;
    public PlayerController LastOwner;

    public bool IsCurrentlyActive { get; protected set; }

    public virtual void Pickup(PlayerController player)
    {
        LastOwner = player;
        player.activeItems.Add(this);
    }

    /// <summary>
    /// The player uses the item: nothing happens unless CanBeUsed; a consumable is gone after
    /// its effect.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Use(PlayerController user)
    {
        if (!CanBeUsed(user)) return false;
        DoEffect(user);
        if (consumable)
        {
            user.activeItems.Remove(this);
            Destroy(gameObject);
        }
        return true;
    }

    public virtual bool CanBeUsed(PlayerController user)
    {
        return !IsCurrentlyActive;
    }

    public virtual void DoEffect(PlayerController user)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
    }
}

public class ActiveShieldItem : PlayerItem
{
    public float MaxShieldTime = 7f;
    public float DurationPortionToFlicker = 2f;
    private tk2dSprite instanceShieldSprite;
    private PlayerController m_activeUser;
    private float m_activeElapsed;

    /// <summary>
    /// The share of MaxShieldTime the current shield has been up.
    /// </summary>
    public float ActivePercentage
    {
        get { return m_activeElapsed / MaxShieldTime; }
    }

    public override void DoEffect(PlayerController user)
    {
        var shieldObject = new GameObject("ShieldOfTheMaidenShield");
        shieldObject.transform.parent = user.transform;
        instanceShieldSprite = shieldObject.AddComponent<tk2dSprite>();
        m_activeUser = user;
        m_activeElapsed = 0f;
        IsCurrentlyActive = true;
        user.MovementModifiers += NoMotionModifier;
    }

    public override void Update()
    {
        base.Update();
        if (!IsCurrentlyActive) return;
        m_activeElapsed += BraveTime.DeltaTime;
        if (m_activeElapsed < MaxShieldTime) return;
        Destroy(instanceShieldSprite.gameObject);
        instanceShieldSprite = null;
        IsCurrentlyActive = false;
        m_activeUser.MovementModifiers -= NoMotionModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NoMotionModifier(ref Vector2 voluntaryVel, ref Vector2 involuntaryVel)
    {
        voluntaryVel = Vector2.zero;
        involuntaryVel = Vector2.zero;
    }
}

public class Gun : PickupObject
{
    public StatModifier[] currentGunStatModifiers;
    public int ammo;
    public int maxAmmo;
    public PlayerController CurrentOwner;

    public int GetBaseMaxAmmo()
    {
        return maxAmmo;
    }

    public void SetBaseMaxAmmo(int value)
    {
        maxAmmo = value;
    }

    /// <summary>
    /// The base max ammo times the owner's ammo capacity multiplier.
    /// </summary>
    public int AdjustedMaxAmmo
    {
        get
        {
            if (CurrentOwner == null) return maxAmmo;
            return Mathf.RoundToInt(maxAmmo * CurrentOwner.stats.GetStatValue(PlayerStats.StatType.AmmoCapacityMultiplier));
        }
    }
}

public class GunInventory
{
    private readonly PlayerController _owner;
    public readonly List<Gun> AllGuns = new List<Gun>();

    public GunInventory(PlayerController owner)
    {
        _owner = owner;
    }

    public Gun CurrentGun { get; private set; }

    public void AddGun(Gun gun, bool makeActive = false)
    {
        gun.CurrentOwner = _owner;
        AllGuns.Add(gun);
        if (makeActive || CurrentGun == null) ChangeGun(gun);
    }

    /// <summary>
    /// Puts the gun in hand; its modifiers count from the recalculation this does.
    /// </summary>
    public void ChangeGun(Gun gun)
    {
        CurrentGun = gun;
        _owner.stats.RecalculateStats(_owner, false, false);
    }
}

public class Projectile : BraveBehaviour
{
    public float BlackPhantomDamageMultiplier = 1f;
}

public class BeamController : BraveBehaviour
{
    public Projectile projectile;
}

public class HealthHaver : BraveBehaviour
{
    public class ModifyDamageEventArgs : EventArgs
    {
        public float InitialDamage;
        public float ModifiedDamage;
    }

    public float Armor;
    private float currentHealth = 3f;

    public event Action<HealthHaver, ModifyDamageEventArgs> ModifyDamage;

    public float GetCurrentHealth()
    {
        return currentHealth;
    }

    /// <summary>
    /// A hit: ModifyDamage may change it, zero damage is no hit; otherwise one armor takes the
    /// hit, or health falls when there is none, and the owner hears of it.
    /// </summary>
    public void ApplyDamage(float damage)
    {
        var args = new ModifyDamageEventArgs { InitialDamage = damage, ModifiedDamage = damage };
        ModifyDamage?.Invoke(this, args);
        if (args.ModifiedDamage <= 0f) return;
        if (Armor > 0f)
        {
            Armor -= 1f;
        }
        else
        {
            currentHealth = Math.Max(0f, currentHealth - args.ModifiedDamage);
        }
        PlayerController player = GetComponent<PlayerController>();
        if (player != null) player.RaiseReceivedDamage();
    }
}

[Serializable]
public class StatModifier
{
    public enum ModifyMethod
    {
        ADDITIVE,
        MULTIPLICATIVE
    }

    public PlayerStats.StatType statToBoost;
    public float amount;
    public ModifyMethod modifyType;
}

public class PlayerStats
{
    public enum StatType
    {
        Damage,
        ProjectileSpeed,
        AmmoCapacityMultiplier,
        Accuracy,
        DodgeRollDamage,
        DamageToBosses,
        Coolness,
        Curse,
        AdditionalBlanksPerFloor
    }

    private static readonly float[] BaseValues = { 1f, 1f, 1f, 1f, 1f, 1f, 0f, 0f, 0f };
    private float[] _values = (float[])BaseValues.Clone();

    public float GetStatValue(StatType stat)
    {
        return _values[(int)stat];
    }

    /// <summary>
    /// Base values with the modifiers of held passives, the gun in hand and the owner's active
    /// synergies: additive ones first, then multiplicative.
    /// </summary>
    public void RecalculateStats(PlayerController owner, bool exterior, bool isInitialPickup)
    {
        var modifiers = new List<StatModifier>();
        foreach (PassiveItem item in owner.passiveItems)
        {
            if (item.passiveStatModifiers != null) modifiers.AddRange(item.passiveStatModifiers);
        }
        Gun gun = owner.inventory.CurrentGun;
        if (gun != null && gun.currentGunStatModifiers != null) modifiers.AddRange(gun.currentGunStatModifiers);
        if (GameManager.Instance != null)
        {
            foreach (AdvancedSynergyEntry synergy in GameManager.Instance.synergies.Where(s => s.SynergyIsActive(owner)))
            {
                modifiers.AddRange(synergy.statModifiers);
            }
        }
        float[] values = (float[])BaseValues.Clone();
        foreach (StatModifier m in modifiers.Where(m => m.modifyType == StatModifier.ModifyMethod.ADDITIVE)) values[(int)m.statToBoost] += m.amount;
        foreach (StatModifier m in modifiers.Where(m => m.modifyType == StatModifier.ModifyMethod.MULTIPLICATIVE)) values[(int)m.statToBoost] *= m.amount;
        _values = values;
    }
}

public class PlayerController : BraveBehaviour
{
    public delegate void MovementModifier(ref Vector2 voluntaryVel, ref Vector2 involuntaryVel);

    private static GameObject _gameArmorLostVfx;

    public PlayerStats stats;
    public GunInventory inventory;
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public int PlayerIDX = -1;
    public string ActorName;
    public bool ReceivesTouchDamage = true;
    public bool IsStationary;
    public RoomHandler CurrentRoom;
    private GameObject lostAllArmorVFX;

    public event Action<PlayerController> OnReceivedDamage;
    public event MovementModifier MovementModifiers;
    public event Action<Projectile, float> PostProcessProjectile;
    public event Action<BeamController> PostProcessBeam;

    private void Awake()
    {
        if (healthHaver == null) gameObject.AddComponent<HealthHaver>();
        if (sprite == null) gameObject.AddComponent<tk2dSprite>();
        stats = new PlayerStats();
        inventory = new GunInventory(this);
        if (lostAllArmorVFX == null) lostAllArmorVFX = GameArmorLostVfx();
    }

    public bool HasPickupID(int pickupId)
    {
        return passiveItems.Any(i => i != null && i.PickupObjectId == pickupId)
            || activeItems.Any(i => i != null && i.PickupObjectId == pickupId)
            || inventory.AllGuns.Any(g => g != null && g.PickupObjectId == pickupId);
    }

    /// <summary>
    /// The velocities of this frame's movement after every movement modifier.
    /// </summary>
    public void ApplyMovementModifiers(ref Vector2 voluntaryVel, ref Vector2 involuntaryVel)
    {
        MovementModifiers?.Invoke(ref voluntaryVel, ref involuntaryVel);
    }

    /// <summary>
    /// The player fired a projectile; its post-processing hooks change it.
    /// </summary>
    public void DoPostProcessProjectile(Projectile projectile)
    {
        PostProcessProjectile?.Invoke(projectile, 1f);
    }

    public void DoPostProcessBeam(BeamController beam)
    {
        PostProcessBeam?.Invoke(beam);
    }

    internal void RaiseReceivedDamage()
    {
        OnReceivedDamage?.Invoke(this);
    }

    /// <summary>
    /// The game's effect for losing the last armor, shared by every player: an animated sprite
    /// whose library and sprite collection live on prefabs of their own.
    /// </summary>
    private static GameObject GameArmorLostVfx()
    {
        if (_gameArmorLostVfx != null) return _gameArmorLostVfx;
        var atlas = new Material { name = "PlayerAtlas", mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) };
        var collection = NewPrefab("PlayerCollection").AddComponent<tk2dSpriteCollectionData>();
        collection.spriteDefinitions = new[] { "marine_helmet_off_001", "marine_helmet_off_002", "armor_shatter_001" }
            .Select(name => new tk2dSpriteDefinition
            {
                name = name,
                material = atlas,
                materialInst = atlas,
                uvs = new Vector2[4],
                position1 = new Vector3(1f, 0f, 0f),
                position2 = new Vector3(0f, 1f, 0f),
                position3 = new Vector3(1f, 1f, 0f)
            }).ToArray();
        var library = NewPrefab("ArmorLostAnimation").AddComponent<tk2dSpriteAnimation>();
        var clip = new tk2dSpriteAnimationClip { name = "helmet_off", fps = 8f, wrapMode = tk2dSpriteAnimationClip.WrapMode.Once };
        clip.frames = Enumerable.Range(0, 3).Select(i => new tk2dSpriteAnimationFrame { spriteCollection = collection, spriteId = i }).ToArray();
        library.clips = new[] { clip };
        GameObject vfx = NewPrefab("VFX_LostAllArmor");
        vfx.AddComponent<tk2dSprite>().Collection = collection;
        vfx.AddComponent<tk2dSpriteAnimator>().Library = library;
        _gameArmorLostVfx = vfx;
        return vfx;
    }

    internal static GameObject NewPrefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }
}

public class AdvancedSynergyEntry
{
    public string NameKey;
    public List<int> MandatoryItemIDs = new List<int>();
    public List<int> OptionalItemIDs = new List<int>();
    public bool IgnoreLichEyeBullets;
    public List<StatModifier> statModifiers = new List<StatModifier>();

    /// <summary>
    /// Every mandatory id held and, when optional ids are given, at least one of them.
    /// </summary>
    public bool SynergyIsActive(PlayerController player)
    {
        return MandatoryItemIDs.All(player.HasPickupID)
            && (OptionalItemIDs.Count == 0 || OptionalItemIDs.Any(player.HasPickupID));
    }
}

public class GenericLootTable
{
    public readonly List<KeyValuePair<PickupObject, float>> entries = new List<KeyValuePair<PickupObject, float>>();
}

public class RewardManager
{
    public GenericLootTable ItemsLootTable = new GenericLootTable();
}

public class GameManager : BraveBehaviour
{
    public enum GameType
    {
        SINGLE_PLAYER,
        COOP_2_PLAYER
    }

    public static GameObject CoopPlayerPrefabForNewGame;
    public static GameObject LastUsedCoopPlayerPrefab;

    public RewardManager RewardManager = new RewardManager();
    public List<AdvancedSynergyEntry> synergies = new List<AdvancedSynergyEntry>();
    public GameType CurrentGameType;
    public PlayerController PrimaryPlayer;
    public PlayerController SecondaryPlayer;
    public PlayerController[] AllPlayers = new PlayerController[0];

    public static GameManager Instance { get; private set; }
    public bool HasStarted { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        HasStarted = true;
        ETGModMainBehaviour.GameManagerStarted(this);
    }

    public void ClearSecondaryPlayer()
    {
        if (SecondaryPlayer != null) Destroy(SecondaryPlayer.gameObject);
        SecondaryPlayer = null;
        RefreshAllPlayers();
    }

    public void RefreshAllPlayers()
    {
        AllPlayers = new[] { PrimaryPlayer, SecondaryPlayer }.Where(p => p != null).ToArray();
    }
}

public static class GlobalDungeonData
{
    public enum ValidTilesets
    {
        GUNGEON = 1,
        CASTLEGEON = 2
    }
}

public class MidGameSaveData
{
    public string midGameSaveGuid;
    public GameManager.GameType savedGameType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MidGameSaveData(PlayerController p1, PlayerController p2, GlobalDungeonData.ValidTilesets tileset, string midGameSaveGuid)
    {
        this.midGameSaveGuid = midGameSaveGuid;
        savedGameType = GameManager.Instance.CurrentGameType;
    }

    /// <summary>
    /// The game's default character: a save names only the game's own characters.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPlayerOnePrefab()
    {
        return (GameObject)BraveResources.Load("PlayerMarine", ".prefab");
    }
}

public static class BraveResources
{
    private static readonly Dictionary<string, UnityEngine.Object> Resources = GamePrefabs();

    /// <summary>
    /// The game's resources: its character prefabs, and those a character mod registers.
    /// </summary>
    public static UnityEngine.Object Load(string path, string extension = ".prefab")
    {
        return Resources.TryGetValue(path + extension, out UnityEngine.Object found) ? found : null;
    }

    public static void Register(string path, UnityEngine.Object resource, string extension = ".prefab")
    {
        Resources[path + extension] = resource;
    }

    private static Dictionary<string, UnityEngine.Object> GamePrefabs()
    {
        var prefabs = new Dictionary<string, UnityEngine.Object>();
        foreach (string name in new[] { "PlayerMarine", "PlayerCoopCultist" })
        {
            GameObject prefab = PlayerController.NewPrefab(name);
            prefab.AddComponent<PlayerController>();
            prefabs[name + ".prefab"] = prefab;
        }
        return prefabs;
    }
}

public static class BraveTime
{
    public static float DeltaTime
    {
        get { return Time.deltaTime; }
    }
}

public static class AkSoundEngine
{
    /// <summary>
    /// The sound events posted so far, in order; nothing is played.
    /// </summary>
    public static readonly List<string> PostedEvents = new List<string>();

    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        PostedEvents.Add(eventName);
        // Returns how many events have been posted so far, whereas the sound engine's PostEvent
        // returns the playing id it assigns to the event, or zero when the post fails.
        return (uint)PostedEvents.Count;
    }
}

public static class PickupObjectDatabase
{
    private static readonly Dictionary<int, PickupObject> Objects = new Dictionary<int, PickupObject>();

    public static PickupObject GetById(int id)
    {
        RuntimeHelpers.RunClassConstructor(typeof(Gungeon.Game).TypeHandle);
        return Objects.TryGetValue(id, out PickupObject found) ? found : null;
    }

    /// <summary>
    /// Adds the item under its id, or under the next free id when it has none yet.
    /// </summary>
    public static void Add(PickupObject item)
    {
        RuntimeHelpers.RunClassConstructor(typeof(Gungeon.Game).TypeHandle);
        if (item.PickupObjectId < 0) item.PickupObjectId = Objects.Count == 0 ? 0 : Objects.Keys.Max() + 1;
        Objects[item.PickupObjectId] = item;
    }
}

namespace Dungeonator
{
    public class RoomHandler
    {
        public event Action OnEnemiesCleared;

        /// <summary>
        /// The last enemy of the room dies.
        /// </summary>
        public void ClearAllEnemies()
        {
            OnEnemiesCleared?.Invoke();
        }
    }

    public class Dungeon : MonoBehaviour
    {
        /// <summary>
        /// Creates the players a run needs: player one from the save's prefab, and in co-op a
        /// second player from the co-op prefab, the Cultist unless one was chosen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeneratePlayerIfNecessary(MidGameSaveData midgameSave)
        {
            GameManager gm = GameManager.Instance;
            if (gm.PrimaryPlayer == null)
            {
                GameObject prefab = midgameSave != null ? midgameSave.GetPlayerOnePrefab() : (GameObject)BraveResources.Load("PlayerMarine", ".prefab");
                gm.PrimaryPlayer = Spawn(prefab, 0);
            }
            if (gm.CurrentGameType == GameManager.GameType.COOP_2_PLAYER && gm.SecondaryPlayer == null)
            {
                GameObject prefab = GameManager.CoopPlayerPrefabForNewGame;
                if (prefab == null) prefab = (GameObject)BraveResources.Load("PlayerCoopCultist", ".prefab");
                gm.SecondaryPlayer = Spawn(prefab, 1);
                GameManager.LastUsedCoopPlayerPrefab = prefab;
            }
            gm.RefreshAllPlayers();
        }

        private static PlayerController Spawn(GameObject prefab, int index)
        {
            GameObject instance = Instantiate(prefab, Vector3.zero, Quaternion.identity);
            instance.SetActive(true);
            PlayerController player = instance.GetComponent<PlayerController>();
            player.PlayerIDX = index;
            player.ActorName = "Player ID " + index;
            return player;
        }
    }
}

namespace Gungeon
{
    public class IDPool<T>
    {
        private readonly Dictionary<string, T> _entries = new Dictionary<string, T>();

        public T this[string id]
        {
            get { return _entries[id]; }
        }

        public IEnumerable<string> IDs
        {
            get { return _entries.Keys; }
        }

        public bool ContainsID(string id)
        {
            return _entries.ContainsKey(id);
        }

        public void Add(string id, T entry)
        {
            _entries.Add(id, entry);
        }
    }

    public static class Game
    {
        public static readonly IDPool<PickupObject> Items = new IDPool<PickupObject>();

        /// <summary>
        /// The game's own entries that the plug-in names, as prefabs in the database.
        /// </summary>
        static Game()
        {
            foreach (string bow in new[] { "bow", "charmed_bow", "crossbow", "sticky_crossbow", "shotbow", "triple_crossbow", "crescent_crossbow", "gunbow", "wristbow", "real_cool_bow" })
            {
                Gun gun = AddGameItem<Gun>(bow, -1);
                gun.maxAmmo = 100;
                gun.ammo = 100;
            }
            AddGameItem<PassiveItem>("silver_bullets", -1);
            ActiveShieldItem shield = AddGameItem<ActiveShieldItem>("shield_of_the_maiden", 447);
            shield.consumable = false;
            var collection = PlayerController.NewPrefab("ItemCollection").AddComponent<tk2dSpriteCollectionData>();
            collection.spriteDefinitions = new[] { new tk2dSpriteDefinition { name = "shield_of_the_maiden_001" } };
            shield.gameObject.AddComponent<tk2dSprite>().Collection = collection;
        }

        private static T AddGameItem<T>(string id, int pickupId) where T : PickupObject
        {
            T item = PlayerController.NewPrefab(id).AddComponent<T>();
            item.PickupObjectId = pickupId;
            PickupObjectDatabase.Add(item);
            Items.Add(id, item);
            return item;
        }
    }
}
