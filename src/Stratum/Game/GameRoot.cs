using UnityEngine;
using UnityEngine.InputSystem;

namespace Stratum.Game
{
    /// <summary>
    /// The start. There are no scenes: this makes what the game always has (sound, textures, the camera and
    /// the menus), answers the menus, and applies the settings. A world, once open, runs its frame in Update.
    /// </summary>
    public sealed class GameRoot : MonoBehaviour
    {
        public static string[] DifficultyNames = { "Peaceful", "Easy", "Normal", "Hard" };

        Camera _cam;
        Menus _menus;
        // The open world's parts, null on the title screens.
        VoxelWorld _world;
        Sky _sky;

        [RuntimeInitializeOnLoadMethod]
        static void Boot() => new GameObject("Game").AddComponent<GameRoot>().Build();

        void Build()
        {
            Sfx.Create();
            BlockTextures.Build();
            _cam = new GameObject("Main Camera", typeof(Camera), typeof(AudioListener)) { tag = "MainCamera" }.GetComponent<Camera>();

            _menus = Menus.Create_();
            _menus.ListWorlds = WorldStore.List;
            _menus.Create = (name, seed, creative, difficulty) => Play(WorldStore.Create(name, WorldStore.SeedFrom(seed), creative, difficulty));
            _menus.Delete = WorldStore.Delete;
            _menus.Quit = Application.Quit;
            _menus.SettingsChanged = Apply;
            Apply();
            _menus.ShowMain();
        }

        // Until worlds open, a new one waits in the list.
        void Play(WorldMeta meta) => _menus.ShowWorlds();

        void Apply()
        {
            _cam.fieldOfView = Settings.Fov;
            Sfx.I.Master = Settings.Volume;
            Sfx.I.Music = Settings.Music;
            QualitySettings.vSyncCount = Settings.VSync ? 1 : 0;
            Screen.fullScreen = Settings.Fullscreen;
            if (_world != null) _world.ViewDistance = Settings.ViewDistance;
            if (_sky == null) return;
            _sky.ViewDistanceMeters = Settings.ViewDistance * 16;
            _sky.Sun.shadows = (LightShadows)Settings.Shadows;   // off, low, high: none, hard, soft
        }

        void Update()
        {
            var kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame && _menus.AnyOpen) _menus.Back();
        }
    }
}
