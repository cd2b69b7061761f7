using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Stratum.Tests
{
    // The person at the keyboard, as the example plays it: boots the game in its own data folder, clicks and types what shows.
    public sealed class Driver : DataFolder
    {
        public Driver() => Boot();

        public void Boot()
        {
            // Reset first, so the pref below and the boot start from nothing left by another run.
            Host.Reset();
            PlayerPrefs.SetInt("st_view", 2);   // below what the slider offers, so a world is quick to make
            Host.Boot();
            Host.Frame(1 / 60f);
        }

        public override void Dispose()
        {
            Host.Reset();
            base.Dispose();
        }

        /// <summary>
        /// Single throws when there is none or more than one, so a duplicate object fails the test.
        /// </summary>
        public static T One<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().Single();

        public void Wait(float seconds)
        {
            for (float t = 0; t < seconds; t += 1 / 60f) Host.Frame(1 / 60f);
        }

        public void Press(Key key, float seconds = 0)
        {
            Host.Key(key, true);
            // Held for at least one frame so the press is seen, then one more frame so the release
            // is seen.
            Wait(Math.Max(seconds, 1 / 60f));
            Host.Key(key, false);
            Wait(1 / 60f);
        }

        // Until the loading screen is gone.
        public void Loaded()
        {
            // Capped at 60 seconds of real time, so a load that never ends fails instead of
            // hanging.
            var clock = Stopwatch.StartNew();
            while (Texts.Contains("Shaping the land") && clock.Elapsed.TotalSeconds < 60) Host.Frame(1 / 60f);
        }

        public void NewWorld()
        {
            Click("Play");
            Click("New World");
            Type("New World", "Home");
            Type("random", "12345");   // flat sand at the spawn
            Click("Create World");
            Loaded();
        }

        static T[] Visible<T>() => UnityEngine.Object.FindObjectsOfType<Canvas>().SelectMany(c => c.GetComponentsInChildren<T>()).ToArray();

        public string[] Texts => Visible<Text>().Where(t => t.enabled).Select(t => t.text).ToArray();

        public void Click(string text)
        {
            // The first button whose label is exactly the text; First throws when none matches.
            Visible<Button>().First(b => b.GetComponentInChildren<Text>().text == text).OnPointerClick(new PointerEventData(EventSystem.current));
            // One frame so the click's effects show before the next check.
            Host.Frame(1 / 60f);
        }

        public void Type(string placeholder, string text)
        {
            // Fields are found by their placeholder text, which stays the same whatever has been
            // typed.
            Visible<InputField>().First(f => ((Text)f.placeholder).text == placeholder).text = text;
            Host.Frame(1 / 60f);
        }
    }
}
