// Stand-in for the game's own types (namespace PWS) that the mod reads and writes: the player rig, its
// input, camera, controller, washer and loadout, the wash manager with its targets, and the
// item-cleaned notice. Plain behaviour only: input from held keys, look pivots from look rotations,
// loadouts that step through lists, targets that get clean and flash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnhollowerBaseLib;
using UnityEngine;

namespace PWS
{
    public class PlayerCharacter : MonoBehaviour
    {
        public enum PlayerCameraMode { FirstPerson, ThirdPerson }

        public PlayerCameraMode CameraMode;
        public bool IsLocalPlayer = true;
        public bool IsOwner = true;
        public Camera PlayerCamera;
        public Camera ThirdPersonCamera;
        public PlayerCameraController CameraController;
        public BaseCharacterController CharacterController;
        public BaseInput Input;
        public WashEquipment WashEquipment;
        public EquipmentManager EquipmentManager;
        public ConfigurationManager ConfigurationManager;
    }

    public class PlayerCameraController : MonoBehaviour
    {
        public float HorizontalLookRotation;
        public float VerticalLookRotation;
        public Transform m_horizontalLook;
        public Transform m_verticalLook;
        public Camera m_camera;

        public Vector3 TargetDirection => transform.rotation * Quaternion.Euler(VerticalLookRotation, HorizontalLookRotation, 0f) * Vector3.forward;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateRotation()
        {
            if (m_horizontalLook != null) m_horizontalLook.localRotation = Quaternion.Euler(0f, HorizontalLookRotation, 0f);
            if (m_verticalLook != null) m_verticalLook.localRotation = Quaternion.Euler(VerticalLookRotation, 0f, 0f);
        }

        private void Update() => UpdateRotation();
    }

    public class BaseCharacterController : MonoBehaviour
    {
        public BaseInput.CharacterCrouchState CharacterCrouchState { get; private set; }

        public void SetCrouchingState(BaseInput.CharacterCrouchState state, bool force) => CharacterCrouchState = state;
        public void ForceCrouchingState(BaseInput.CharacterCrouchState state) => CharacterCrouchState = state;
    }

    public class PhysicalCharacterController : BaseCharacterController
    {
        public float m_movementSpeed = 4f;
        public float m_jumpHeight = 1.2f;
        public float m_lookSpeed = 2f;
    }

    public class BaseInput : MonoBehaviour
    {
        public enum CharacterCrouchState { Off, Crouching }

        public bool Fire;
        public bool FireEnabled = true;
        public GameSettings Settings;
    }

    public class PlayerInput : BaseInput
    {
        public Vector2 Move;
        public bool Sprint;
        public bool m_invertLookX;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInput()
        {
            Move = new Vector2((UnityEngine.Input.GetKey(KeyCode.D) ? 1f : 0f) - (UnityEngine.Input.GetKey(KeyCode.A) ? 1f : 0f),
                (UnityEngine.Input.GetKey(KeyCode.W) ? 1f : 0f) - (UnityEngine.Input.GetKey(KeyCode.S) ? 1f : 0f));
            Sprint = UnityEngine.Input.GetKey(KeyCode.LeftShift);
        }

        private void Update() => UpdateInput();
    }

    public class GameSettings : Il2CppObjectBase
    {
        public GameSettings() : base(IntPtr.Zero) { }
        public bool InvertMouseYAxis;
        public bool InvertControllerLeftStickYAxis;
        public bool InvertControllerRightStickYAxis;
    }

    public class WashEquipment : MonoBehaviour
    {
        public WasherClassNozzleSettings WasherSettings;
        public LayerMask m_rayMask;
        public int m_raysPerSecond = 30;
    }

    public class WasherClassNozzleSettings : Il2CppObjectBase
    {
        public WasherClassNozzleSettings() : base(IntPtr.Zero) { }
        public float m_surfaceCleaningPower = 1f, m_encrustedCleaningPower = 1f, m_embeddedCleaningPower = 1f, m_toughCleaningPower = 1f;
        public float m_stubbornCleaningPower = 1f, m_ingrainedCleaningPower = 1f, m_oilyCleaningPower = 1f, m_powerModifier = 1f;
        public float m_objectPushPower = 0.8f;
        public float m_playerPushPower = 1.5f;
    }

    public class NozzleData : Il2CppObjectBase
    {
        public NozzleData(string name) : base(IntPtr.Zero) { Name = name; }
        public string Name { get; }
        public override string ToString() => Name;
    }

    public class WasherConfiguration : Il2CppObjectBase
    {
        public WasherConfiguration(string gunName, params NozzleData[] nozzles) : base(IntPtr.Zero)
        {
            PressureGunName = gunName;
            Nozzles = nozzles;
            Nozzle = nozzles[0];
        }

        public string PressureGunName { get; }
        public NozzleData[] Nozzles { get; }
        public NozzleData Nozzle { get; set; }

        public NozzleData NextNozzle(int steps)
        {
            int index = Array.IndexOf(Nozzles, Nozzle) + steps;
            return Nozzles[((index % Nozzles.Length) + Nozzles.Length) % Nozzles.Length];
        }

        public override string ToString() => $"{PressureGunName} / {Nozzle}";
    }

    public class ConfigurationManager : MonoBehaviour
    {
        public List<WasherConfiguration> Configurations = new List<WasherConfiguration>();
        public int m_current;
        public WasherConfiguration CurrentConfiguration => Configurations.Count > 0 ? Configurations[m_current] : null;
    }

    public class EquipmentManager : MonoBehaviour
    {
        public bool IsSelectedEquipmentSpawned = true;
        public ConfigurationManager m_configuration;

        public void RotateNozzle()
        {
            var loadout = m_configuration.CurrentConfiguration;
            loadout.Nozzle = loadout.NextNozzle(1);
        }

        public void SwitchGun(int steps)
        {
            int count = m_configuration.Configurations.Count;
            m_configuration.m_current = (((m_configuration.m_current + steps) % count) + count) % count;
        }
    }

    public class TexturePainter
    {
        public class WashTarget : MonoBehaviour
        {
            public float CurrentDirtiness = 1f;
            internal float m_flashUntil;
            public bool Flashing => Time.unscaledTime < m_flashUntil;
        }
    }

    public class WashManager : MonoBehaviour
    {
        private const float FLASH_SECONDS = 1.5f;
        private const float HIGHLIGHT_SECONDS = 3f;

        public TexturePainter.WashTarget[] m_washTargets = Array.Empty<TexturePainter.WashTarget>();
        private float m_highlightUntil;

        public bool IsFlashingOrHighlighting => Time.unscaledTime < m_highlightUntil || Array.Exists(m_washTargets, t => Game.Alive(t) && t.Flashing);

        public void SetWashTargetAsClean(TexturePainter.WashTarget target, bool showMessage)
        {
            target.CurrentDirtiness = 0f;
            if (!showMessage) return;
            foreach (var slot in UnityEngine.Object.FindObjectsOfType<UI.ItemCleanedMessage>())
                if (slot.IsAvailable) { slot.Show(target.name + " cleaned"); break; }
        }

        public void FlashWashTarget(TexturePainter.WashTarget target) => target.m_flashUntil = Time.unscaledTime + FLASH_SECONDS;

        public void TriggerDirtHighlight() => m_highlightUntil = Time.unscaledTime + HIGHLIGHT_SECONDS;
    }

    public class PwsCheatManager : MonoBehaviour { }

    public class GameStateManager : MonoBehaviour { }

    /// <summary>Liveness as the mod's Game.Alive reads it, for the stand-in's own checks.</summary>
    internal static class Game
    {
        public static bool Alive(UnityEngine.Object obj) => (object)obj != null && obj.m_CachedPtr != IntPtr.Zero;
    }
}

namespace PWS.UI
{
    public class FuturAnimator
    {
        public bool Enabled;
    }

    /// <summary>One slot of the game's "item cleaned" notice: busy while it shows.</summary>
    public class ItemCleanedMessage : MonoBehaviour
    {
        private const float SHOW_SECONDS = 3f;

        public readonly FuturAnimator m_futurAnimator = new FuturAnimator();
        public string Text = string.Empty;
        private float m_busyUntil;

        public bool IsAvailable => Time.unscaledTime >= m_busyUntil;

        public void Show(string text)
        {
            Text = text;
            m_busyUntil = Time.unscaledTime + SHOW_SECONDS;
            m_futurAnimator.Enabled = true;
        }

        private void Update()
        {
            if (IsAvailable) { m_futurAnimator.Enabled = false; Text = string.Empty; }
        }
    }
}
