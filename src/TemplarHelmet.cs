/*
 * Grants armor through a timed equip wind-up and recharges when a cleared room or real health loss
 * calls for it. Each frame, Update works out which player holds the item and moves the damage and
 * room-cleared subscriptions to them. Using the item starts a coroutine on the player that locks
 * movement for EquipDuration and, for the Templar character, shows a helmet animation while
 * LateUpdate keeps the player's own renderers hidden. Health loss during the wind-up cancels it
 * with no armor granted, and the item stays charged. A completed wind-up adds the armor and uses
 * up the charge.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Alexandria.ItemAPI;
using Alexandria.VisualAPI;
using Alexandria.Misc;
using Dungeonator;
using UnityEngine;

namespace TemplarItems
{
    /// <summary>
    /// A high execution order makes this component's Update and LateUpdate run after components
    /// with lower order, so the renderer hiding in LateUpdate comes after others that might
    /// re-enable renderers that frame.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public class TemplarHelmet : PlayerItem
    {
        /// <summary>
        /// Starts true, so a fresh helmet can be used at once; it is cleared only when a wind-up
        /// completes.
        /// </summary>
        private bool _charged = true;
        private const string EquipClipName = "templar_helmet_equip";
        private const int EquipFrameCount = 9;
        private const int EquipFps = 12;
        /// <summary>
        /// Matches the animation length: 9 frames at 12 fps is 0.75 seconds.
        /// </summary>
        private const float EquipDuration = 0.75f;
        private const string TemplarCharacterNameMarker = "PlayerTemplar";

        private static GameObject _equipVisualPrefab;

        /// <summary>
        /// Baseline for telling real health loss from armor-only hits; refreshed on every damage
        /// event, whenever the owner changes and every frame, so healing raises it.
        /// </summary>
        private float _lastKnownHealth;
        private PlayerController _myOwner;
        private RoomHandler _subscribedRoom;
        private bool _isEquipping;
        private bool _equipInterrupted;
        private bool _hidingTemplarSprite;
        private GameObject _currentEquipVisual;
        /// <summary>
        /// Holds only the renderers this item disabled, so RestoreHiddenRenderers re-enables those
        /// and nothing the game hid itself.
        /// </summary>
        private readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

        public static void Register()
        {
            var itemName = "Templar Helmet";
            var spritePath = "TemplarItems/Resources/TemplarHelmetSprite";

            var gameObject = new GameObject(itemName);
            var helmet = gameObject.AddComponent<TemplarHelmet>();

            ItemBuilder.AddSpriteToObject(itemName, spritePath, gameObject);

            var shortDesc = "My face is my shield";
            var longDesc = "Lost you helmet? Just go pick it up or the next hit is gonna hurt, I guess you could look for it after the battle is done as well.\n\nGrants 1 armor upon use (2 if Heavy Plating synergy is active). Resuable. Can be charged after clearing a room or taking damage to health.";

            ItemBuilder.SetupItem(helmet, shortDesc, longDesc, "selrotec");

            // Use is gated only by CanBeUsed and the charge flag, not by a cooldown, and the item
            // is kept after use.
            ItemBuilder.SetCooldownType(helmet, ItemBuilder.CooldownType.None, 0f);
            helmet.consumable = false;
            helmet.quality = ItemQuality.A;

            BuildEquipVisualPrefab();
        }

        private static void BuildEquipVisualPrefab()
        {
            var assembly = typeof(TemplarHelmet).Assembly;
            var animPaths = new List<string>();
            // Builds frame paths with three-digit numbering, for example i = 7 gives "..._007",
            // for frames 001 through 009.
            for (int i = 1; i <= EquipFrameCount; i++)
                animPaths.Add(string.Format("TemplarItems/Resources/HelmetEquip/marine_select_select_{0:000}", i));

            GameObject host = SpriteBuilder.SpriteFromResource(animPaths[0], null, assembly);
            host.name = "TemplarHelmetEquipVisual";
            var collection = SpriteBuilder.ConstructCollection(host, "TemplarHelmetEquipVisual_Collection");
            // The first frame's sprite is the host object, and the clip plays once through the 9
            // frames rather than looping.
            host.AddAnimationToObject(
                collection,
                EquipClipName,
                animPaths,
                EquipFps,
                new Vector2(16, 16),
                Vector2.zero,
                tk2dBaseSprite.Anchor.MiddleCenter,
                tk2dSpriteAnimationClip.WrapMode.Once,
                true);

            host.MakeFakePrefab();
            // Remains null if Register has not run, in which case SpawnEquipVisual shows nothing.
            _equipVisualPrefab = host;
        }

        public override void Update()
        {
            base.Update();

            // Moves the damage subscription when the holder changes, including to or from null, so
            // only one player's event is ever hooked.
            PlayerController actualOwner = FindCurrentOwner();
            if (actualOwner != _myOwner)
            {
                if (_myOwner != null)
                    _myOwner.OnReceivedDamage -= OnPlayerReceivedDamage;

                _myOwner = actualOwner;

                if (_myOwner != null)
                {
                    // Re-seeds the health baseline on a holder change so that health the new
                    // holder lost earlier does not count as a hit.
                    _lastKnownHealth = _myOwner.healthHaver.GetCurrentHealth();
                    _myOwner.OnReceivedDamage += OnPlayerReceivedDamage;
                }
            }
            else if (_myOwner != null)
                _lastKnownHealth = _myOwner.healthHaver.GetCurrentHealth();

            // Subscribe to the room's OnEnemiesCleared event to auto-charge after clearing a room
            RoomHandler room = _myOwner != null ? _myOwner.CurrentRoom : null;
            // Tracks the holder's current room; leaving it unhooks the old room so clearing it no
            // longer charges the helmet.
            if (room != _subscribedRoom)
            {
                if (_subscribedRoom != null)
                    _subscribedRoom.OnEnemiesCleared -= OnRoomCleared;

                _subscribedRoom = room;

                if (_subscribedRoom != null)
                    _subscribedRoom.OnEnemiesCleared += OnRoomCleared;
            }
        }

        private PlayerController FindCurrentOwner()
        {
            if (GameManager.Instance == null) return null;
            var primary = GameManager.Instance.PrimaryPlayer;
            // The primary player is checked first, so if both players hold this pickup ID the
            // primary counts as owner.
            if (primary != null && primary.HasPickupID(PickupObjectId)) return primary;
            var secondary = GameManager.Instance.SecondaryPlayer;
            if (secondary != null && secondary.HasPickupID(PickupObjectId)) return secondary;
            return null;
        }

        public override void OnDestroy()
        {
            if (_myOwner != null)
                _myOwner.OnReceivedDamage -= OnPlayerReceivedDamage;

            if (_subscribedRoom != null)
                _subscribedRoom.OnEnemiesCleared -= OnRoomCleared;

            base.OnDestroy();
        }

        private void OnRoomCleared()
        {
            // Clearing a room recharges only while the holder has no armor.
            if (_myOwner != null && _myOwner.healthHaver.Armor <= 0f)
                _charged = true;
        }

        private void OnPlayerReceivedDamage(PlayerController player)
        {
            float currentHealth = player.healthHaver.GetCurrentHealth();
            // Armor-only hits leave current health unchanged and do not recharge. Example:
            // baseline 3, hit to 2.5, so the helmet recharges and any running wind-up is
            // cancelled.
            if (currentHealth < _lastKnownHealth)
            {
                _charged = true;
                if (_isEquipping)
                    _equipInterrupted = true;
            }
            _lastKnownHealth = currentHealth;
        }

        public override bool CanBeUsed(PlayerController user)
        {
            // Requires the charge, zero armor and no wind-up already running, so a second press
            // during the equip does nothing.
            return _charged && user.healthHaver.Armor <= 0f && !_isEquipping;
        }

        public override void DoEffect(PlayerController user)
        {
            if (!CanBeUsed(user))
                return;

            // The coroutine runs on the player, not on this item.
            user.StartCoroutine(HandleEquipWindup(user));
        }

        private IEnumerator HandleEquipWindup(PlayerController user)
        {
            _isEquipping = true;
            _equipInterrupted = false;

            // Lock movement for the duration of the helmet equip.
            user.IsStationary = true;
            // The same delegate is removed once the wind-up ends, whether or not it was
            // interrupted.
            user.MovementModifiers += ZeroMovement;

            // Only a player whose object name holds the marker gets the equip animation and hidden
            // sprite; others still go through the locked wind-up.
            bool isTemplar = user.gameObject.name.Contains(TemplarCharacterNameMarker);
            _currentEquipVisual = null;

            if (isTemplar)
            {
                // Hide the character's renderers every LateUpdate while the equip visual plays.
                _hidingTemplarSprite = true;
                _currentEquipVisual = SpawnEquipVisual(user);
            }

            float elapsed = 0f;
            // Counts BraveTime deltas; at 60 fps that is about 45 frames. The loop stops early
            // when a health-losing hit sets the interrupt flag.
            while (elapsed < EquipDuration && !_equipInterrupted)
            {
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }

            // Cleanup runs on both the completed and the interrupted path, which restores movement
            // and renderers and removes the visual.
            _isEquipping = false;
            _hidingTemplarSprite = false;

            user.IsStationary = false;
            user.MovementModifiers -= ZeroMovement;
            RestoreHiddenRenderers();

            if (_currentEquipVisual != null)
            {
                UnityEngine.Object.Destroy(_currentEquipVisual);
                _currentEquipVisual = null;
            }

            // 1 armor on completion, 2 with the Heavy Plating synergy.
            if (!_equipInterrupted)
            {
                // Reached only when the wind-up completed; interrupted uses leave the charge
                // intact.
                AkSoundEngine.PostEvent("Play_OBJ_metalskin_activate_01", user.gameObject);
                int armorGranted = CustomSynergies.PlayerHasActiveSynergy(user, TemplarArmorSynergies.HeavyPlatingSynergyName) ? 2 : 1;
                user.healthHaver.Armor += armorGranted;
                _charged = false;
            }
        }

        /// <summary>Pins voluntary velocity to zero.</summary>
        private void ZeroMovement(ref Vector2 voluntaryVel, ref Vector2 involuntaryVel)
        {
            // Only voluntary velocity is zeroed; the involuntary vector is passed through
            // unchanged.
            voluntaryVel = Vector2.zero;
        }

        private void HideAllRenderersExceptOverlay(PlayerController user)
        {
            // Includes renderers on child objects, so the equip visual, itself a child of the
            // player, has to be skipped below.
            var renderers = user.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (_currentEquipVisual != null && renderer.gameObject == _currentEquipVisual)
                    continue;
                // Renderers on objects whose lowercased names contain "shadow" stay visible during
                // the equip.
                if (renderer.gameObject.name.ToLowerInvariant().Contains("shadow"))
                    continue;
                // Disabled renderers are neither touched nor recorded, so they stay disabled after
                // the restore.
                if (renderer.enabled)
                {
                    renderer.enabled = false;
                    if (!_hiddenRenderers.Contains(renderer))
                        _hiddenRenderers.Add(renderer);
                }
            }
        }

        private void RestoreHiddenRenderers()
        {
            for (int i = 0; i < _hiddenRenderers.Count; i++)
            {
                if (_hiddenRenderers[i] != null)
                    _hiddenRenderers[i].enabled = true;
            }
            // Cleared so a later wind-up starts with an empty list.
            _hiddenRenderers.Clear();
        }

        private static Vector3 GetEquipVisualLocalPosition(bool flip)
        {
            // HeightOffGround is set to 1f on the visual to ensure it renders OVER the character's
            // head, but we keep the space mostly centered on the head.
            return flip
                ? new Vector3(0.5f, 0.8125f, 0f)
                : new Vector3(0.5f, 0.8125f, 0f);
        }

        private void LateUpdate()
        {
            // The equip visual is a child of the player's transform, so it follows the player
            // without being positioned here. We only re-hide non-overlay renderers each frame
            // in case anything re-enabled them.
            if (_hidingTemplarSprite && _myOwner != null)
            {
                HideAllRenderersExceptOverlay(_myOwner);
                
                // Keep FlipX and position in sync
                if (_currentEquipVisual != null && _myOwner.sprite != null)
                {
                    var sprite = _currentEquipVisual.GetComponent<tk2dSprite>();
                    // Flip and position are rewritten only when the player's facing differs from
                    // the visual's.
                    if (sprite != null && sprite.FlipX != _myOwner.sprite.FlipX)
                    {
                        bool flip = _myOwner.sprite.FlipX;
                        sprite.FlipX = flip;
                        _currentEquipVisual.transform.localPosition = GetEquipVisualLocalPosition(flip);
                    }
                }
            }
        }

        private GameObject SpawnEquipVisual(PlayerController user)
        {
            // Null here means the prefab was never built; callers handle a null visual.
            if (_equipVisualPrefab == null)
                return null;

            var instance = UnityEngine.Object.Instantiate(
                _equipVisualPrefab,
                user.transform); // child of player → inherits parent position + bob

            bool flip = (user.sprite != null) && user.sprite.FlipX;
            // Sets the offset relative to the player's transform, since the instance is parented
            // to it.
            instance.transform.localPosition = GetEquipVisualLocalPosition(flip);

            instance.SetActive(true);
            var sprite = instance.GetComponent<tk2dSprite>();
            sprite.FlipX = flip;

            if (user.sprite != null && user.sprite.renderer != null && sprite.renderer != null)
            {
                sprite.renderer.sortingLayerName = user.sprite.renderer.sortingLayerName;
                // One sorting step above the player's sprite on the same layer, so the helmet
                // draws over it.
                sprite.renderer.sortingOrder = user.sprite.renderer.sortingOrder + 1;
            }
            sprite.HeightOffGround = 1f; // ensures visual renders ON TOP of head layer
            sprite.UpdateZDepth(); // Update depth after changing height to apply sorting order correctly
            // Plays the one-shot clip built in BuildEquipVisualPrefab.
            sprite.spriteAnimator.Play(EquipClipName);

            return instance;
        }
    }
}
