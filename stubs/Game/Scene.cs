// Stand-in for the game's scene: one local player rig, a wash manager with a few dirty targets and
// the HUD's item-cleaned notice slots, the co-op netcode when asked for, and the mod loaded as
// BepInEx loads it. Dump prints every live object with the values of its components.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.IL2CPP;
using PWS;
using UnityEngine;

namespace StandInGame
{
    public static class Scene
    {
        public const int COOP_PORT = 7777;

        // The player's settings belong to the game, not to one spawn of the rig.
        private static GameSettings s_settings;

        /// <summary>The plain level: wash targets and the HUD, then the player.</summary>
        public static void Build()
        {
            s_settings = new GameSettings();
            var manager = new GameObject("WashManager").AddComponent<WashManager>();
            manager.m_washTargets = new[] { ("Van", 0.8f), ("Bench", 0.5f), ("Fence", 1f), ("Slide", 0.3f) }
                .Select(t =>
                {
                    var target = new GameObject(t.Item1).AddComponent<TexturePainter.WashTarget>();
                    target.transform.SetParent(manager.transform, false);
                    target.CurrentDirtiness = t.Item2;
                    return target;
                }).ToArray();

            var hud = new GameObject("HUD");
            for (int i = 0; i < 2; i++)
                new GameObject("ItemCleanedMessage").AddComponent<PWS.UI.ItemCleanedMessage>().transform.SetParent(hud.transform, false);

            SpawnPlayer();
        }

        public static PlayerCharacter SpawnPlayer()
        {
            var go = new GameObject("Player");
            var player = go.AddComponent<PlayerCharacter>();

            var horizontal = Child("HorizontalLook", go.transform);
            var vertical = Child("VerticalLook", horizontal.transform);
            player.PlayerCamera = Child("PlayerCamera", vertical.transform).AddComponent<Camera>();
            player.ThirdPersonCamera = Child("ThirdPersonCamera", vertical.transform).AddComponent<Camera>();
            player.ThirdPersonCamera.enabled = false;
            player.ThirdPersonCamera.fieldOfView = 70f;

            var look = go.AddComponent<PlayerCameraController>();
            look.m_horizontalLook = horizontal.transform;
            look.m_verticalLook = vertical.transform;
            look.m_camera = player.PlayerCamera;
            player.CameraController = look;

            player.CharacterController = go.AddComponent<PhysicalCharacterController>();
            var input = go.AddComponent<PlayerInput>();
            input.Settings = s_settings;
            player.Input = input;

            player.WashEquipment = go.AddComponent<WashEquipment>();
            player.WashEquipment.WasherSettings = new WasherClassNozzleSettings();
            player.WashEquipment.m_rayMask = new LayerMask { value = -1 };

            player.ConfigurationManager = go.AddComponent<ConfigurationManager>();
            player.ConfigurationManager.Configurations.Add(new WasherConfiguration("Standard Washer",
                new NozzleData("0 degree"), new NozzleData("15 degree"), new NozzleData("25 degree"), new NozzleData("40 degree")));
            player.ConfigurationManager.Configurations.Add(new WasherConfiguration("Heavy Duty Washer",
                new NozzleData("0 degree"), new NozzleData("25 degree")));
            player.EquipmentManager = go.AddComponent<EquipmentManager>();
            player.EquipmentManager.m_configuration = player.ConfigurationManager;
            return player;
        }

        public static void DespawnPlayer()
        {
            foreach (var player in UnityEngine.Object.FindObjectsOfType<PlayerCharacter>())
                UnityEngine.Object.Destroy(player.gameObject);
        }

        public static MLAPI.NetworkManager StartNetwork(bool host)
        {
            var net = new GameObject("NetworkManager").AddComponent<MLAPI.NetworkManager>();
            if (host) net.StartHost(COOP_PORT);
            else net.StartClient(COOP_PORT);
            return net;
        }

        /// <summary>As the loader does: the [BepInPlugin] BasePlugin in the mod's assembly, then Load.</summary>
        public static void LoadMod() => IL2CPPChainloader.LoadPlugins(Assembly.Load("PriroTia"));

        private static GameObject Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        public static void Dump(TextWriter output)
        {
            output.WriteLine($"-- frame {Time.frameCount}, {Time.unscaledTime:0.00}s");
            foreach (var go in Engine.GameObjects)
            {
                output.WriteLine($"{Path(go.transform)}{(go.activeInHierarchy ? "" : " (inactive)")}");
                foreach (var component in go.Components)
                {
                    var values = Describe(component);
                    if (values.Length > 0) output.WriteLine($"    {component.GetType().Name}: {values}");
                }
            }
            output.WriteLine("-- end");
        }

        private static string Path(Transform t) => t.parent == null ? t.gameObject.name : Path(t.parent) + "/" + t.gameObject.name;

        // Public values the engine and game types declare, one level into the game's plain objects.
        private static string Describe(object obj)
        {
            var members = obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => (m is FieldInfo || m is PropertyInfo) && m.DeclaringType.Assembly == typeof(GameObject).Assembly
                    && m.DeclaringType != typeof(UnityEngine.Object) && m.DeclaringType != typeof(UnhollowerBaseLib.Il2CppObjectBase)
                    && m.DeclaringType != typeof(Component) && (m.DeclaringType != typeof(Transform) || m.Name == "forward"));
            return string.Join(" ", members.Select(m =>
            {
                object value;
                try { value = m is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)m).GetValue(obj); }
                catch (Exception) { return null; }
                if (value == null || value is UnityEngine.Object || value is System.Collections.IEnumerable && !(value is string)) return null;
                if (value is UnhollowerBaseLib.Il2CppObjectBase && !(value is NozzleData) && !(value is WasherConfiguration))
                    return $"{m.Name}={{{Describe(value)}}}";
                return $"{m.Name}={value}";
            }).Where(s => s != null));
        }
    }
}
