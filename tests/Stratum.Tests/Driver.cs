using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stratum.Tests
{
    // The person at the keyboard, as the example plays it: boots the game in its own data folder, clicks and types what shows.
    public sealed class Driver : IDisposable
    {
        readonly string _old = Environment.GetEnvironmentVariable("STRATUM_DATA");
        readonly string _data = Path.Combine(Path.GetTempPath(), "stratum-tests-" + Guid.NewGuid().ToString("N"));

        public Driver()
        {
            Environment.SetEnvironmentVariable("STRATUM_DATA", _data);
            Boot();
        }

        public void Boot()
        {
            Host.Reset();
            Host.Boot();
            Host.Frame(1 / 60f);
        }

        public void Dispose()
        {
            Host.Reset();
            Environment.SetEnvironmentVariable("STRATUM_DATA", _old);
            if (Directory.Exists(_data)) Directory.Delete(_data, true);
        }

        static T[] Visible<T>() => UnityEngine.Object.FindObjectsOfType<Canvas>().SelectMany(c => c.GetComponentsInChildren<T>()).ToArray();

        public string[] Texts => Visible<Text>().Where(t => t.enabled).Select(t => t.text).ToArray();

        public void Click(string text)
        {
            Visible<Button>().First(b => b.GetComponentInChildren<Text>().text == text).OnPointerClick(new PointerEventData(EventSystem.current));
            Host.Frame(1 / 60f);
        }

        public void Type(string placeholder, string text)
        {
            Visible<InputField>().First(f => ((Text)f.placeholder).text == placeholder).text = text;
            Host.Frame(1 / 60f);
        }
    }
}
