/*
 * Turns lines of text into play: after booting and running one frame, it reads commands from
 * standard input and each one either advances frames through Run or acts on the screen and then
 * runs at least one frame. Screen reading rests on Visible, which gathers enabled components under
 * enabled canvases, and InOrder, which sorts them into rows; Print, Find and FindInput all build
 * on those two. Run paces frames against a stopwatch so play goes at about wall-clock speed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Stratum.Example
{
    /// <summary>
    /// The person at the keyboard: boots the game through the engine stand-in, then reads one command a line
    /// from standard input and runs frames at 60 a second, as the game would run.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Run turns durations into whole counts of this step, so 0.5 seconds is Round(0.5 / Dt) =
        /// 30 frames.
        /// </summary>
        const float Dt = 1 / 60f;
        /// <summary>
        /// Command numbers are parsed with the invariant culture, so "0.5" reads the same on any
        /// machine locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static void Main()
        {
            Host.Boot();
            // One frame runs before the first command is read.
            Run(Dt);
            string line;
            // Reading stops at end of input (ReadLine gives null), on a quit the game asked for
            // during a frame, or on the quit command.
            while (!Host.QuitAsked && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Lines starting with # are skipped, so a command script can hold comments.
                if (line == "" || line.StartsWith('#')) continue;
                int sp = line.IndexOf(' ');
                // cmd is the first word and rest everything after the first space; "click Save
                // game" gives cmd "click", rest "Save game".
                string cmd = sp < 0 ? line : line[..sp], rest = sp < 0 ? "" : line[(sp + 1)..].Trim();
                if (cmd == "quit") break;
                // Only a bad number or a missing argument is reported and skipped; any other
                // exception ends the program.
                try { Do(cmd, rest); }
                catch (Exception e) when (e is FormatException or IndexOutOfRangeException) { Console.Error.WriteLine("can't read: " + line); }
            }
        }

        static void Do(string cmd, string rest)
        {
            var a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "wait": Run(Num(a[0])); break;
                case "screen": Print(); break;
                case "click":
                    // A trailing " right" (6 characters) is cut off before unquoting, so "click
                    // Door right" right-clicks Door.
                    bool right = rest.EndsWith(" right");
                    var target = Unquote(right ? rest[..^6] : rest);
                    var hit = Find(Clickables(), target);
                    if (hit == null) { Console.Error.WriteLine("nothing to click: " + target); return; }
                    ((IPointerClickHandler)hit).OnPointerClick(new PointerEventData(EventSystem.current) { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left });
                    Run(Dt);
                    break;
                case "type":
                    // the field is one word or "quoted"; what is typed is the rest of the line
                    int end = rest.StartsWith('"') ? rest.IndexOf('"', 1) + 1 : rest.IndexOf(' ') < 0 ? rest.Length : rest.IndexOf(' ');
                    if (end == 0) throw new FormatException();   // a quote left open
                    string field = Unquote(rest[..end]), text = rest[end..].Trim();
                    var input = FindInput(field);
                    // A field's whole text is replaced; a slider parses the text as a number, so a
                    // non-number surfaces as FormatException in Main.
                    if (input is InputField f) { f.Select(); f.text = text; }
                    else if (input is Slider s) s.value = Num(text);
                    else { Console.Error.WriteLine("no field: " + field); return; }
                    Run(Dt);
                    break;
                case "press": Hold(a[0], 0); break;
                case "hold": Hold(a[0], Num(a[1])); break;
                case "mouse": Host.MouseMove(new Vector2(Num(a[0]), Num(a[1]))); Run(Dt); break;
                case "button":
                    // left, right and middle become 0, 1 and 2; any other word is reported as
                    // unreadable.
                    int b = Array.IndexOf(new[] { "left", "right", "middle" }, a[0]);
                    if (b < 0) throw new FormatException();
                    // A missing hold time gives Run(0), which still runs one frame with the button
                    // down; one more frame follows the release.
                    Host.MouseButton(b, true); Run(a.Length > 1 ? Num(a[1]) : 0); Host.MouseButton(b, false); Run(Dt);
                    break;
                default: Console.Error.WriteLine("unknown command: " + cmd); break;
            }
        }

        static float Num(string s) => float.Parse(s, Inv);
        static string Unquote(string s) => s.Trim().Trim('"');

        static void Hold(string key, float seconds)
        {
            if (!Enum.TryParse(key, true, out Key k)) { Console.Error.WriteLine("no key " + key + "; keys: " + string.Join(" ", Enum.GetNames<Key>())); return; }
            // The key stays down at least one frame even for press, which passes 0, and one frame
            // follows the release.
            Host.Key(k, true); Run(Math.Max(seconds, Dt)); Host.Key(k, false); Run(Dt);
        }

        // Frames paced in real time; a slow frame is not made up for.
        static void Run(float seconds)
        {
            var clock = Stopwatch.StartNew();
            // Frame count is seconds / Dt rounded, never below one, so 0 runs 1 frame and 1 runs
            // 60.
            for (int i = 1; i <= Math.Max(1, (int)Math.Round(seconds / Dt)); i++)
            {
                Host.Frame(Dt);
                if (Host.QuitAsked) return;
                // After frame i, i * Dt seconds should have passed: at i = 3 that is 50 ms, so
                // with 40 ms elapsed it sleeps 10. When behind, it neither sleeps nor skips
                // frames.
                int ahead = (int)(i * Dt * 1000 - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }

        // What is on screen: active canvases, and in them what is active and enabled.
        static IEnumerable<T> Visible<T>() where T : Component =>
            UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled).SelectMany(c => c.GetComponentsInChildren<T>())
                .Where(x => x is not Behaviour bh || bh.enabled).Distinct();

        /// <summary>
        /// The rect's offset from its pivot plus half its size, added to the transform position;
        /// the cast throws for a component not on a RectTransform.
        /// </summary>
        static Vector2 Centre(Component c)
        {
            var rt = (RectTransform)c.transform;
            var r = rt.rect;
            return new Vector2(rt.position.x + r.x + r.width / 2, rt.position.y + r.y + r.height / 2);
        }

        // Top to bottom, then left to right; a row is what sits within a few pixels of the same height.
        static List<T> InOrder<T>(IEnumerable<T> xs) where T : Component =>
            xs.OrderByDescending(x => MathF.Round(Centre(x).y / 8)).ThenBy(x => Centre(x).x).ToList();

        static void Print()
        {
            // Blank texts and those with alpha at or below 0.02 are not shown.
            var texts = InOrder(Visible<Text>().Where(t => t.text.Trim() != "" && t.color.a > 0.02f));
            for (int i = 0; i < texts.Count;)
            {
                // Rows use InOrder's bands of 8: centres at y 100 and 97 give Round(12.5) = 12
                // (rounding to even) and Round(12.125) = 12, so they print on one line.
                float y = MathF.Round(Centre(texts[i]).y / 8);
                var row = new List<string>();
                for (; i < texts.Count && MathF.Round(Centre(texts[i]).y / 8) == y; i++) row.Add(Show(texts[i]));
                Console.WriteLine(string.Join("   ", row));
            }
            Console.WriteLine();
        }

        // Buttons and slots read [like this], input fields {like this}; rich text is read as it shows, without its tags.
        static readonly Regex Tag = new("</?(b|i|size|color|material|quad)(=[^>]*)?>");

        static string Show(Text t)
        {
            string s = (t.supportRichText ? Tag.Replace(t.text, "") : t.text).Replace("\n", " / ");
            // The search starts at the parent, and at each level an input field is checked before
            // a clickable.
            for (var p = t.transform.parent; p != null; p = p.parent)
                if (p.GetComponent<InputField>() != null) return "{" + s + "}";
                else if (p.GetComponent<IPointerClickHandler>() != null) return "[" + s + "]";
            return s;
        }

        static string Path(Component c)
        {
            string p = c.name;
            for (var t = c.transform.parent; t != null; t = t.parent) p = t.name + "/" + p;
            return p;
        }

        static List<Component> Clickables() => InOrder(Visible<MonoBehaviour>().Where(m => m is IPointerClickHandler).Cast<Component>());

        // By the words it shows (whole, then the start, then anywhere) or the end of its path; "#n" picks the n-th match.
        static Component Find(List<Component> xs, string target, Func<Component, IEnumerable<string>> words = null)
        {
            int n = 1, hash = target.LastIndexOf('#');
            if (hash > 0 && int.TryParse(target[(hash + 1)..], out var k)) { n = k; target = target[..hash].Trim(); }
            words ??= c => c.GetComponentsInChildren<Text>().Where(t => t.enabled).Select(t => t.text);
            // Ways are tried in order, and the first with at least n matches wins, so n counts
            // within one way only: an exact text beats a path end, which beats a prefix, which
            // beats a substring.
            var ways = new Func<Component, bool>[]
            {
                c => words(c).Any(w => w.Equals(target, StringComparison.OrdinalIgnoreCase)),
                c => ("/" + Path(c)).EndsWith("/" + target, StringComparison.OrdinalIgnoreCase),
                c => words(c).Any(w => w.StartsWith(target, StringComparison.OrdinalIgnoreCase)),
                c => words(c).Any(w => w.Contains(target, StringComparison.OrdinalIgnoreCase)),
            };
            foreach (var way in ways)
                if (xs.Where(way).ElementAtOrDefault(n - 1) is Component c) return c;
            return null;
        }

        // An input field or a slider, by its placeholder or the label nearest it.
        static Component FindInput(string target)
        {
            var inputs = InOrder(Visible<Selectable>().Where(s => s is InputField || s is Slider));
            // Sliders offer no words, so they match only by the end of their path.
            if (Find(inputs.Cast<Component>().ToList(), target, c => c is InputField f && f.placeholder is Text ph ? new[] { ph.text } : new string[0]) is Component hit) return hit;
            // Texts inside a clickable or input field change in Show, so they are not taken as
            // labels.
            var labels = InOrder(Visible<Text>().Where(t => Show(t) == t.text)).Cast<Component>().ToList();
            if (Find(labels, target, c => new[] { ((Text)c).text }) is not Component label) return null;
            // Only inputs under the label's own parent count; the nearest by centre distance wins,
            // and none gives null.
            return inputs.Where(i => i.transform.parent == label.transform.parent)
                .OrderBy(i => (Centre(i) - Centre(label)).sqrMagnitude).FirstOrDefault();
        }
    }
}
