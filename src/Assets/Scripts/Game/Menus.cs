/*
 * Builds every menu screen in code as a child of one canvas, and routes the player's choices to
 * whoever assigned the public callbacks. Create_ builds everything once; each screen is a
 * full-size panel that Show turns on after HideAll turns all of them off, so only one screen is
 * visible at a time. A dimming shade panel sits behind the screens, and Show sets its colour per
 * screen. The multiplayer form keeps two flags, _joining and _creating, that gate its tabs, its
 * validation and its keyboard handling. Per-frame work in Update drives the microphone meter on
 * the settings screen and Tab/Enter on the join form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Stratum.Core;

namespace Stratum.Game
{
    /// <summary>
    /// Every menu the game shows: title, worlds, new world, settings, pause, death, loading, multiplayer.
    /// Screens are panels toggled on and off, not scenes, so opening one never has to
    /// reload the world below it.
    /// </summary>
    public sealed class Menus : MonoBehaviour
    {
        /// <summary>
        /// Outgoing hooks for the menu's buttons. They are assigned from outside after construction
        /// and always invoked with ?. so an unset hook simply does nothing.
        /// </summary>
        public Action<WorldMeta> Play;
        public Action<string, string, bool, int> Create;
        public Action<WorldMeta> Delete;
        public Action Resume;
        public Action SaveAndQuit;
        public Action Respawn;
        public Action Quit;
        public Action SettingsChanged;
        /// <summary>
        /// Supplies the saved worlds on demand. Both FillWorlds and ShowNew call it fresh, so it is
        /// never cached here.
        /// </summary>
        public Func<List<WorldMeta>> ListWorlds;
        public Action<string, byte, string, string, string> Join;   // address, mode, name, password, invite
        public Action CancelJoin;
        public const string DefaultAddress = "play.server.example:46511";
        /// <summary>
        /// Sent as the mode byte of Join. ModeToken means the secret is a remembered login token,
        /// not a typed password.
        /// </summary>
        public const byte ModeLogin = 0, ModeCreate = 1, ModeToken = 2;
        /// <summary>
        /// Lower bounds checked in DoJoin. The username upper bound of 16 is the field's
        /// characterLimit, set in BuildJoin.
        /// </summary>
        const int MinName = 3, MinPassword = 6;
        InputField _joinAddr, _joinUser, _joinPass, _joinPass2, _joinInvite;
        Text _joinStatus, _joinPassLabel, _joinHint;
        Button _joinBtn, _tabLogin, _tabCreate, _forgetBtn;
        RectTransform _joinCard;
        GameObject _rowPass2, _rowInvite;
        /// <summary>
        /// True from a validated submit until ShowJoin or Back resets it. While set, DoJoin refuses
        /// to run again and Update ignores Tab and Enter.
        /// </summary>
        bool _joining;
        /// <summary>
        /// Which tab of the join form is active. It decides the visible rows, the validation rules
        /// and the mode sent.
        /// </summary>
        bool _creating;
        float _joinStatusY;

        Canvas _canvas;
        RectTransform _root;
        /// <summary>
        /// One root object per screen. HideAll and AnyOpen walk all eight.
        /// </summary>
        GameObject _main, _worlds, _new, _settings, _pause, _death, _loading, _join;
        RectTransform _worldList;
        Image _loadBar;
        Text _loadText, _loadTip;
        InputField _newName, _newSeed;
        bool _newCreative;
        /// <summary>
        /// Index into GameRoot.DifficultyNames. It starts at 2, and UpdateMode reads it to choose
        /// the hint text.
        /// </summary>
        int _newDifficulty = 2;
        Button _diffBtn;
        Button _modeBtn;
        /// <summary>
        /// Where the settings screen's Done and Back lead. PauseOpen and OnMainOrSub compare it
        /// with ShowPause and ShowMain to tell which caller opened settings.
        /// </summary>
        Action _settingsBack;
        Image _shade;
        Text _pauseInfo, _deathSub;
        Button _quitBtn;
        /// <summary>
        /// Thumbnail textures made by FillWorlds. They are kept so the next refill can destroy
        /// them, because Texture2D objects are not released when their RawImage is destroyed.
        /// </summary>
        readonly List<Texture2D> _thumbs = new();

        Image _micMeter;
        Button _micBtn;
        /// <summary>
        /// Seconds until the microphone button's label is rebuilt. It counts down in
        /// SettingsUpdate.
        /// </summary>
        float _micRefresh;
        Text _viewLabel, _fovLabel, _sensLabel, _volLabel, _musicLabel;

        // ----- Multiplayer login -----

        void BuildJoin()
        {
            // Builds the login/create-account form. The two tabs share one set of rows, and
            // SetJoinMode shows or hides the rows that only account creation needs.
            _join = Screen("Multiplayer");
            var card = Card(_join, 940, 800, "Multiplayer");
            _joinCard = card.rectTransform;

            // The tabs sit 192 either side of the card's centre. Clicking one clears the status
            // line, unlike the initial call at the end of this method.
            _tabLogin  = Tab(card.transform, "Log In",         -192, () => SetJoinMode(false, true));
            _tabCreate = Tab(card.transform, "Create Account", +192, () => SetJoinMode(true, true));

            // Shared with the Row helper below, which lays each row 108 lower than the previous
            // one. The rows land at -196, -304, -412, -520 and -628.
            float y = -196;
            (InputField Field, GameObject Row, Text Label) Row(string label, string placeholder, string value)
            {
                // Each row is a label strip of height 30 above an input of height 60, placed 34
                // lower inside a 98-high row.
                var rect = UIKit.Place(UIKit.Rect(card.transform, "Row " + label), .5f, 1, 0, y, 800, 98);
                var l = UIKit.Label(rect, label, 24, UIKit.Dim, TextAnchor.MiddleLeft);
                UIKit.Place(l.rectTransform, 0, 1, 0, 0, 800, 30);
                var f = UIKit.Field(rect, placeholder, value, 28);
                UIKit.Place((RectTransform)f.transform, 0, 1, 0, -34, 800, 60);
                y -= 108;
                return (f, rect.gameObject, l);
            }

            // The address saved by the last DoJoin. When none is saved the field is prefilled with
            // DefaultAddress.
            string addr = PlayerPrefs.GetString("mp_addr", "");
            _joinAddr = Row("Server address", "host:port", addr == "" ? DefaultAddress : addr).Field;

            // Prefills from mp_user and falls back to the mp_name key when mp_user is absent.
            _joinUser = Row($"Username ({MinName}-{16} letters, numbers, - or _)",
                            "Username",
                            PlayerPrefs.GetString("mp_user", PlayerPrefs.GetString("mp_name", ""))).Field;
            _joinUser.characterLimit = 16;

            var pass = Row("Password", "Password", "");
            _joinPass = pass.Field; _joinPassLabel = pass.Label;
            _joinPass.contentType = InputField.ContentType.Password;
            _joinPass.characterLimit = 64;

            var again = Row("Type the password again", "Password again", "");
            _joinPass2 = again.Field; _rowPass2 = again.Row;
            _joinPass2.contentType = InputField.ContentType.Password;
            _joinPass2.characterLimit = 64;

            var invite = Row("Invite code (only if the server has one)", "none", "");
            _joinInvite = invite.Field; _rowInvite = invite.Row;

            // The Forget button is parented to the password row, because the field's parent is
            // that row, and is pinned to the row's top-right corner beside its label.
            _forgetBtn = UIKit.Button(_joinPass.transform.parent, "Forget me", ForgetLogin, 20, false);
            UIKit.Place((RectTransform)_forgetBtn.transform, 1, 1, 0, 2, 150, 32);

            // Editing the address or the username changes which remembered login applies, so the
            // hint and the Forget button are refreshed on each keystroke.
            _joinAddr.onValueChanged.AddListener(_ => RefreshRemembered());
            _joinUser.onValueChanged.AddListener(_ => RefreshRemembered());

            _joinHint = UIKit.Label(card.transform, "", 22, UIKit.Dim, TextAnchor.MiddleCenter, FontStyle.Italic);
            _joinStatus = UIKit.Label(card.transform, "", 25, UIKit.Dim);
            _joinBtn = UIKit.Button(card.transform, "Log In", DoJoin);
            // The submit button sits right of centre and Back sits left of centre, both anchored
            // to the card's bottom edge.
            UIKit.Place((RectTransform)_joinBtn.transform, .5f, 0, 180, 36, 330, 72);
            UIKit.Place((RectTransform)UIKit.Button(card.transform, "Back", () =>
            {
                // Back during a connection attempt cancels it before leaving, so the form is not
                // left locked with _joining set.
                if (_joining) CancelJoin?.Invoke();
                _joining = false;
                ShowMain();
            }, 30, false).transform, .5f, 0, -180, 36, 330, 72);

            // Players who have joined before start on the login tab.
            SetJoinMode(!PlayerPrefs.HasKey("mp_user"), false);
        }

        /// <summary>
        /// Tab buttons are 376 wide at a fixed height of -102 below the card top. The x offset
        /// picks the side.
        /// </summary>
        Button Tab(Transform card, string text, float x, Action click)
        {
            var b = UIKit.Button(card, text, click, 28, false);
            UIKit.Place((RectTransform)b.transform, .5f, 1, x, -102, 376, 62);
            return b;
        }
        static void StyleTab(Button b, bool on)
        {
            var img = (Image)b.targetGraphic;
            // The active tab uses the accent colour divided by 0.9, which is roughly 11% brighter.
            // An accent red of 0.9 becomes 1.0, and alpha is left at the default of 1.
            img.color = on ? new Color(UIKit.Accent.r / .9f, UIKit.Accent.g / .9f, UIKit.Accent.b / .9f) : new Color(0.15f, 0.16f, 0.19f, .95f);
            b.GetComponentInChildren<Text>().color = on ? new Color(0.12f, 0.08f, 0.04f) : UIKit.Dim;
        }

        /// <summary>
        /// Applies one tab's layout. It toggles the password-again and invite rows, retitles the
        /// submit button and resizes the card to 1000 or 780 high. The hint and status labels are
        /// re-placed from the card's bottom edge so they follow the resize.
        /// </summary>
        void SetJoinMode(bool creating, bool clearStatus)
        {
            _creating = creating;
            StyleTab(_tabLogin, !creating);
            StyleTab(_tabCreate, creating);
            _rowPass2.SetActive(creating);
            _rowInvite.SetActive(creating);
            UIKit.SetText(_joinBtn, creating ? "Create & Join" : "Log In");
            float h = creating ? 1000 : 780;
            // Only the height changes. The width of 940 set in BuildJoin is kept.
            _joinCard.sizeDelta = new Vector2(_joinCard.sizeDelta.x, h);
            UIKit.Place(_joinHint.rectTransform, .5f, 0, 0, 196, 840, 34);
            UIKit.Place(_joinStatus.rectTransform, .5f, 0, 0, 122, 860, 70);
            _joinPassLabel.text = creating ? $"Password (at least {MinPassword} characters)" : "Password";
            if (clearStatus)
                SetJoinStatus(creating ? "Pick a username and password. You'll use them to log in from any computer."
                                       : "Log in with your account.", false);
            // Remembered logins apply only to the login tab, so switching tabs has to re-evaluate
            // the hint and the Forget button.
            RefreshRemembered();
        }

        /// <summary>Shows whether this computer remembers a login for the typed server and user,
        /// and offers to forget it if so.</summary>
        void RefreshRemembered()
        {
            // Guards calls made before the form has been built.
            if (_joinPass == null) return;
            // Logins.Token returns an empty string when nothing is stored for this address and
            // user. On the create tab a stored login is ignored.
            bool remembered = !_creating && Logins.Token(_joinAddr.text, _joinUser.text) != "";
            _joinPass.placeholder.GetComponent<Text>().text = remembered ? "Remembered on this computer" : "Password";
            _forgetBtn.gameObject.SetActive(remembered);
            _joinHint.text = _creating ? "Ask a grown-up before sharing your password. Nobody from Stratum will ever ask for it."
                           : remembered ? "Just press Log In. Your password is remembered here."
                           : "";
        }

        void ForgetLogin()
        {
            // Drops the stored login for exactly the address and user now typed, then hides the
            // Forget button via RefreshRemembered.
            Logins.Forget(_joinAddr.text, _joinUser.text);
            RefreshRemembered();
            SetJoinStatus("This computer won't remember that login any more.", false);
        }

        /// <summary>
        /// Validates the form and picks a join mode. Create needs a long enough password typed
        /// twice. Login with an empty password falls back to a remembered token as ModeToken, and a
        /// typed password is sent as ModeLogin. Any failure stops with a red status line and leaves
        /// _joining false.
        /// </summary>
        void DoJoin()
        {
            if (_joining) return;
            // The address and username are trimmed but the password is taken exactly as typed.
            string addr = _joinAddr.text.Trim(), user = _joinUser.text.Trim(), pass = _joinPass.text;
            // Only whether the address parses matters here. The parsed host and port are
            // discarded, and Join receives the trimmed text.
            if (!NetClient.ParseAddress(addr, out _, out _))
            {
                SetJoinStatus("Type the server's address, like play.example.com:25600.", true);
                return;
            }
            if (!Net.ValidName(user) || user.Length < MinName)
            {
                SetJoinStatus($"Usernames are {MinName}-{16} letters, numbers, spaces, - or _.", true);
                return;
            }

            byte mode;
            string secret = pass;
            if (_creating)
            {
                if (pass.Length < MinPassword)
                {
                    SetJoinStatus($"Passwords need at least {MinPassword} characters.", true);
                    return;
                }
                if (pass != _joinPass2.text)
                {
                    SetJoinStatus("The two passwords don't match. Type them again.", true);
                    // Only the second box is cleared on a mismatch, so the player retypes the
                    // confirmation against the first.
                    _joinPass2.text = "";
                    return;
                }
                mode = ModeCreate;
            }
            else if (pass == "")
            {
                // Nothing typed, so try the login this computer remembered.
                string saved = Logins.Token(addr, user);
                if (saved == "")
                {
                    SetJoinStatus("Type your password.", true);
                    return;
                }
                secret = saved;
                mode = ModeToken;
            }
            else mode = ModeLogin;

            // Address and username are saved before the attempt, so the next BuildJoin prefills
            // them and opens on the login tab even if this attempt fails.
            PlayerPrefs.SetString("mp_user", user);
            PlayerPrefs.SetString("mp_addr", addr);
            PlayerPrefs.Save();
            _joining = true;
            // The button stays disabled until ShowJoin re-enables it after a failed attempt.
            _joinBtn.interactable = false;
            SetJoinStatus("Connecting...", false);
            // An invite code is sent only when creating an account. Otherwise an empty string goes
            // out.
            Join?.Invoke(addr, mode, user, secret, _creating ? _joinInvite.text.Trim() : "");
        }

        /// <summary>Opens the form for joining a server, optionally with a status message from a failed try.</summary>
        public void ShowJoin(string status)
        {
            // Re-entering the form always unlocks it and wipes both password boxes. The
            // remembered-login hint is then recomputed for the prefilled address and user.
            Show(_join, true);
            _joining = false;
            _joinBtn.interactable = true;
            _joinPass.text = ""; _joinPass2.text = "";
            RefreshRemembered();
            // A failure message replaces the status line in red. A null status restores the
            // current tab's normal prompt instead.
            if (status != null) SetJoinStatus(status, true);
            else SetJoinMode(_creating, true);
        }

        /// <summary>Called once the server has accepted us, with the name it settled on.</summary>
        public void JoinedAs(string user)
        {
            // Adopts the server's version of the name in the field and in mp_user.
            _joinUser.text = user;
            PlayerPrefs.SetString("mp_user", user);
            // After an account is created, the login tab is shown next time, with the status line
            // left as it is.
            if (_creating) SetJoinMode(false, false);   // from here on this feels like logging in
        }

        /// <summary>
        /// Sets the status line's text and colour: bad uses UIKit.Bad, otherwise UIKit.Dim.
        /// </summary>
        public void SetJoinStatus(string text, bool bad) { _joinStatus.text = text; _joinStatus.color = bad ? UIKit.Bad : UIKit.Dim; }

        void Update()
        {
            // Runs every frame regardless of which screen is open, because SettingsUpdate also
            // stops the microphone test once settings closes.
            SettingsUpdate();
            if (_join == null || !_join.activeSelf || _joining) return;
            var kb = Keyboard.current;
            if (kb == null) return;

            // Tab and Shift+Tab walk through the visible boxes, Enter submits.
            if (kb.tabKey.wasPressedThisFrame)
            {
                // Only the boxes visible on the current tab take part in the cycle.
                var fields = _creating ? new[] { _joinAddr, _joinUser, _joinPass, _joinPass2, _joinInvite }
                                       : new[] { _joinAddr, _joinUser, _joinPass };
                int at = Array.FindIndex(fields, f => f.isFocused);
                bool backwards = kb.shiftKey.isPressed;
                // Wraps in both directions, and a cycle with no focused box starts at the first.
                // With three boxes, Shift+Tab on the first gives (0+2)%3 = 2, the password box,
                // and Tab on the third gives 3%3 = 0.
                int next = at < 0 ? 0 : (at + (backwards ? fields.Length - 1 : 1)) % fields.Length;
                // Selecting the object alone does not start text entry, so the field is also
                // activated.
                EventSystem.current?.SetSelectedGameObject(fields[next].gameObject);
                fields[next].ActivateInputField();
                return;
            }
            // Enter goes through the same checks as the button. DoJoin returns at once if a join
            // is already running.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame) DoJoin();
        }

        /// <summary>
        /// True while any one of the eight screens is active. The shade alone does not count.
        /// </summary>
        public bool AnyOpen => _main.activeSelf || _worlds.activeSelf || _new.activeSelf ||
                               _settings.activeSelf || _pause.activeSelf || _death.activeSelf || _loading.activeSelf ||
                               _join.activeSelf;
        /// <summary>True when the pause screen, or settings opened from it, is showing.</summary>
        public bool PauseOpen => _pause.activeSelf || (_settings.activeSelf && _settingsBack == ShowPause);

        /// <summary>
        /// The only constructor path. Every other member assumes Build has run and all screen
        /// fields are set.
        /// </summary>
        public static Menus Create_()
        {
            var go = new GameObject("Menus");
            var m = go.AddComponent<Menus>();
            m.Build();
            return m;
        }

        // ----- construction -----

        void Build()
        {
            // The menu canvas becomes a child of this object, so destroying the Menus object also
            // removes every screen.
            _canvas = UIKit.Root("MenuCanvas", 20);
            _canvas.transform.SetParent(transform, false);
            _root = (RectTransform)_canvas.transform;

            // Created before any screen. Unity UI draws siblings in order, so the shade renders
            // beneath whichever screen is shown.
            _shade = UIKit.Panel(_root, "Shade", new Color(0, 0, 0, .45f), UIKit.White);
            UIKit.Fill(_shade.rectTransform);

            // BuildJoin comes last, and HideAll then starts with nothing shown.
            BuildMain(); BuildWorlds(); BuildNew(); BuildSettings(); BuildPause(); BuildDeath(); BuildLoading(); BuildJoin();
            HideAll();
        }

        GameObject Screen(string name)
        {
            // Each screen is a rect stretched over the whole canvas, so Show can toggle it as a
            // single object.
            var r = UIKit.Rect(_root, name);
            UIKit.Fill(r);
            return r.gameObject;
        }

        /// <summary>A centred card. Everything lives inside one so the panel moves as a unit.</summary>
        Image Card(GameObject screen, float w, float h, string title)
        {
            var card = UIKit.Panel(screen.transform, "Card", UIKit.PanelCol, null);
            // Centred on its screen at the given size.
            UIKit.Place(card.rectTransform, .5f, .5f, 0, 0, w, h);
            if (title != null)
            {
                var t = UIKit.Label(card.transform, title, 46, UIKit.Ink, TextAnchor.MiddleCenter, FontStyle.Bold);
                // The title spans the card width minus 80 and sits 26 below the top edge.
                UIKit.Place(t.rectTransform, .5f, 1, 0, -26, w - 80, 60);
            }
            return card;
        }

        /// <summary>
        /// The title screen has no card. Its title, subtitle, buttons and footers are anchored to
        /// the screen's left and bottom edges.
        /// </summary>
        void BuildMain()
        {
            _main = Screen("Main");

            var title = UIKit.Shadowed(UIKit.Label(_main.transform, "STRATUM", 168, new Color(1f, .93f, .80f), TextAnchor.MiddleLeft, FontStyle.Bold), 6);
            UIKit.Place(title.rectTransform, 0, .5f, 140, 250, 1200, 200);
            // One outline on top of the drop shadow so the glyphs hold their own against both
            // sky and meadow.
            var b = title.gameObject.AddComponent<UnityEngine.UI.Outline>();
            b.effectColor = new Color(0.25f, .15f, .05f, .6f);
            b.effectDistance = new Vector2(2, -2);
            var sub = UIKit.Shadowed(UIKit.Label(_main.transform, "An endless world of stone, timber and light", 34, UIKit.Accent, TextAnchor.MiddleLeft, FontStyle.Italic), 3);
            UIKit.Place(sub.rectTransform, 0, .5f, 148, 142, 1200, 50);

            float y = 20;
            // Buttons stack downwards from y 20 in steps of 92, giving 20, -72, -164 and -256.
            // Only Play is styled as primary.
            foreach (var (text, act, primary) in new (string, Action, bool)[] {
                ("Play", ShowWorlds, true),
                ("Multiplayer", () => ShowJoin(null), false),
                ("Settings", () => ShowSettings(ShowMain), false),
                ("Quit", () => Quit?.Invoke(), false) })
            {
                var btn = UIKit.Button(_main.transform, text, act, 34, primary);
                UIKit.Place((RectTransform)btn.transform, 0, .5f, 148, y, 420, 76);
                y -= 92;
            }

            // Shows the build's version from Application.version in the bottom-left corner.
            var ver = UIKit.Shadowed(UIKit.Label(_main.transform, $"v{Application.version}   ·   Bluefen Studio", 22,
                new Color(1, 1, 1, .6f), TextAnchor.LowerLeft));
            UIKit.Place(ver.rectTransform, 0, 0, 40, 30, 800, 40);

            // The controls, up front on the first screen a player sees.
            var keys = UIKit.Shadowed(UIKit.Label(_main.transform,
                "WASD move · Space jump · Shift sprint · Ctrl sneak · E backpack · Esc pause", 22,
                new Color(1, 1, 1, .6f), TextAnchor.LowerRight));
            UIKit.Place(keys.rectTransform, 1, 0, -40, 30, 1100, 40);
        }

        // ----- world list -----

        void BuildWorlds()
        {
            // A scrolling list inside the card. FillWorlds fills its content, and a vertical
            // layout stacks the rows.
            _worlds = Screen("Worlds");
            var card = Card(_worlds, 1100, 820, "Your Worlds");
            var scroll = UIKit.Scroll(card.transform, out _worldList);
            var srect = (RectTransform)scroll.transform;
            UIKit.Fill(srect);
            // Inset 40 at the sides, 130 at the bottom to clear the buttons and 110 at the top to
            // clear the title.
            srect.offsetMin = new Vector2(40, 130);
            srect.offsetMax = new Vector2(-40, -110);
            var vl = _worldList.gameObject.AddComponent<VerticalLayoutGroup>();
            vl.spacing = 10;
            // The layout stretches rows to full width but leaves each row's own height of 110
            // untouched.
            vl.childControlHeight = false; vl.childControlWidth = true; vl.childForceExpandHeight = false;

            UIKit.Place((RectTransform)UIKit.Button(card.transform, "New World", ShowNew).transform, .5f, 0, 170, 36, 320, 72);
            UIKit.Place((RectTransform)UIKit.Button(card.transform, "Back", ShowMain, 30, false).transform, .5f, 0, -170, 36, 320, 72);
        }

        /// <summary>
        /// Rebuilds the list from scratch each time the worlds screen opens or a world is deleted.
        /// </summary>
        void FillWorlds()
        {
            // Old rows and their thumbnail textures are destroyed before new ones are added, so
            // repeated visits do not pile up rows or textures.
            foreach (Transform t in _worldList) Destroy(t.gameObject);
            foreach (var t in _thumbs) Destroy(t);
            _thumbs.Clear();
            var list = ListWorlds?.Invoke() ?? new List<WorldMeta>();
            // An empty list shows a single message in place of any rows.
            if (list.Count == 0)
            {
                var empty = UIKit.Label(_worldList, "No worlds yet. Make one with New World.", 28, UIKit.Dim);
                empty.rectTransform.sizeDelta = new Vector2(0, 120);
            }
            foreach (var meta in list)
            {
                var row = UIKit.Panel(_worldList, "World", new Color(0.15f, 0.16f, 0.2f, .95f), UIKit.RoundSmall);
                row.rectTransform.sizeDelta = new Vector2(0, 110);

                // Whatever the world looked like when it was last saved, at a glance.
                var thumb = new GameObject("Thumb", typeof(RectTransform)).AddComponent<RawImage>();
                thumb.transform.SetParent(row.transform, false);
                UIKit.Place((RectTransform)thumb.transform, 0, .5f, 12, 0, 156, 88);
                // A grey placeholder shows when the world has no thumbnail file or the file fails
                // to load.
                thumb.color = new Color(0.22f, 0.24f, 0.28f, 1);
                string jpg = meta.Folder != null ? Path.Combine(meta.Folder, "thumb.jpg") : null;
                if (jpg != null && File.Exists(jpg))
                {
                    // The 2×2 size is only a starting size. LoadImage replaces it with the decoded
                    // image's own size.
                    var tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                    if (tex.LoadImage(File.ReadAllBytes(jpg)))
                    {
                        thumb.texture = tex; thumb.color = Color.white; _thumbs.Add(tex);
                    }
                    else Destroy(tex);
                }

                var name = UIKit.Label(row.transform, meta.name, 32, UIKit.Ink, TextAnchor.UpperLeft, FontStyle.Bold);
                UIKit.Place(name.rectTransform, 0, 1, 186, -12, 420, 40);
                var sub = UIKit.Label(row.transform,
                    $"{(meta.creative ? "Creative" : "Survival")}  ·  day {meta.day}  ·  {Math.Round(meta.minutesPlayed)} min played",
                    20, UIKit.Dim, TextAnchor.UpperLeft);
                UIKit.Place(sub.rectTransform, 0, 1, 186, -54, 420, 26);

                // lastPlayed is read as UTC ticks and at least 1 tick is used, so a world with a
                // zero timestamp shows a date in year 1 rather than failing.
                var when = new DateTime(Math.Max(meta.lastPlayed, 1), DateTimeKind.Utc).ToLocalTime();
                var date = UIKit.Label(row.transform, $"Last played {when:d MMM yyyy, HH:mm}", 18,
                    UIKit.Dim * 0.85f, TextAnchor.UpperLeft);
                UIKit.Place(date.rectTransform, 0, 1, 186, -80, 420, 24);

                var m = meta;
                var play = UIKit.Button(row.transform, "Play", () => Play?.Invoke(m), 26);
                UIKit.Place((RectTransform)play.transform, 1, .5f, -20, 0, 150, 64);
                // Deleting a world throws away everything built in it, so the first tap only arms it.
                UnityEngine.UI.Button del = null;
                bool armed = false;
                // The armed flag and del belong to this row alone, so arming one row's Delete does
                // not arm any other.
                del = UIKit.Button(row.transform, "Delete", () =>
                {
                    if (!armed)
                    {
                        armed = true;
                        UIKit.SetText(del, "Sure?");
                        return;
                    }
                    Delete?.Invoke(m);
                    // Rebuilding the list after the delete removes the row and resets every other
                    // row's Delete button to unarmed.
                    FillWorlds();
                }, 24, false);
                UIKit.Place((RectTransform)del.transform, 1, .5f, -186, 0, 140, 64);
            }
        }

        // ----- new world -----

        void BuildNew()
        {
            // The new-world form. Create hands over the name and seed text as typed, plus the mode
            // flag and the difficulty index.
            _new = Screen("NewWorld");
            var card = Card(_new, 900, 620, "New World");

            UIKit.Place(UIKit.Label(card.transform, "Name", 24, UIKit.Dim, TextAnchor.MiddleLeft).rectTransform, 0, 1, 70, -120, 400, 30);
            _newName = UIKit.Field(card.transform, "New World", "New World", 28);
            UIKit.Place((RectTransform)_newName.transform, 0, 1, 70, -156, 760, 64);

            UIKit.Place(UIKit.Label(card.transform, "Seed (leave blank for a random world)", 24, UIKit.Dim, TextAnchor.MiddleLeft).rectTransform, 0, 1, 70, -246, 760, 30);
            _newSeed = UIKit.Field(card.transform, "random", "", 28);
            UIKit.Place((RectTransform)_newSeed.transform, 0, 1, 70, -282, 760, 64);

            _modeBtn = UIKit.Button(card.transform, "Mode: Survival", () => { _newCreative = !_newCreative; UpdateMode(); }, 28, false);
            UIKit.Place((RectTransform)_modeBtn.transform, 0, 1, 70, -378, 372, 68);

            _diffBtn = UIKit.Button(card.transform, "Difficulty: Normal",
                () => { _newDifficulty = (_newDifficulty + 1) % GameRoot.DifficultyNames.Length; UpdateMode(); }, 28, false);
            UIKit.Place((RectTransform)_diffBtn.transform, 0, 1, 458, -378, 372, 68);

            var hint = UIKit.Label(card.transform, "", 21, UIKit.Dim, TextAnchor.UpperLeft);
            UIKit.Place(hint.rectTransform, 0, 1, 74, -456, 760, 60);
            // UpdateMode finds this label by the path Card/ModeHint, so the name has to match.
            hint.name = "ModeHint";

            UIKit.Place((RectTransform)UIKit.Button(card.transform, "Create World", () => Create?.Invoke(_newName.text, _newSeed.text, _newCreative, _newDifficulty)).transform, .5f, 0, 170, 36, 320, 72);
            UIKit.Place((RectTransform)UIKit.Button(card.transform, "Back", ShowWorlds, 30, false).transform, .5f, 0, -170, 36, 320, 72);

            // Sets the initial button labels and hint for the default Survival mode with
            // difficulty 2.
            UpdateMode();
        }

        /// <summary>
        /// Rewrites both button labels and the hint from _newCreative and _newDifficulty.
        /// </summary>
        void UpdateMode()
        {
            UIKit.SetText(_modeBtn, _newCreative ? "Mode: Creative" : "Mode: Survival");
            UIKit.SetText(_diffBtn, "Difficulty: " + GameRoot.DifficultyNames[_newDifficulty]);
            // The difficulty is only hidden. Its value is kept and still passed to Create for a
            // creative world.
            _diffBtn.gameObject.SetActive(!_newCreative);   // creative has its own answer to monsters
            var t = _new.transform.Find("Card/ModeHint")?.GetComponent<Text>();
            if (t != null)
                t.text = _newCreative ? "Every block in the palette, instant breaking, flight. Nothing can hurt you."
                       : _newDifficulty == 0 ? "Gather, craft and build. No monsters, and you never go hungry."
                       : _newDifficulty == 1 ? "Monsters come out at night but hit softly. Hunger won't take you below half health."
                                             : "Monsters at night and in the dark. Keep fed, build a shelter, sleep in a bed.";
        }

        // ----- settings -----

        /// <summary>Refreshes the mic meter and its label while the settings screen is open. Only while
        /// it is open: opening the microphone is not something the game does before a player asks for it.</summary>
        void SettingsUpdate()
        {
            // Update can run before Build finishes, so this returns until the settings screen
            // exists.
            if (_settings == null) return;
            if (_settings.activeSelf)
            {
                // The meter width is the test level clamped to 0..1. A reading of 0.4 fills 40% of
                // the bar.
                float v = MicChoice.TestLevel();
                if (_micMeter != null) _micMeter.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(v), 1);
                // Unscaled time keeps the one-second label refresh running while the game is
                // paused with a zero time scale.
                if ((_micRefresh -= Time.unscaledDeltaTime) <= 0)
                {
                    _micRefresh = 1;
                    var b = _micBtn;
                    if (b != null) UIKit.SetText(b, "Microphone: " + MicChoice.Label());
                }
            }
            else if (!VoiceChat.Active) MicChoice.StopTest();
        }

        /// <summary>
        /// Sliders in two columns, then the microphone picker and meter, then a grid of toggle
        /// buttons and Done. Each control writes straight to Settings and fires SettingsChanged.
        /// </summary>
        void BuildSettings()
        {
            _settings = Screen("Settings");
            var card = Card(_settings, 1180, 1010, "Settings");
            float y = -120;

            // Reads the shared y but never changes it, so the caller moves y down once per pair of
            // sliders. The value label is placed 200 to the right of the name, and the slider sits
            // 36 below both.
            void Slider(string name, out Text label, float min, float max, float val, bool whole,
                        Action<float> set, Func<float, string> fmt, float x)
            {
                var l = UIKit.Label(card.transform, name, 24, UIKit.Dim, TextAnchor.MiddleLeft);
                UIKit.Place(l.rectTransform, 0, 1, x, y, 300, 30);
                var v = UIKit.Label(card.transform, fmt(val), 24, UIKit.Ink, TextAnchor.MiddleRight, FontStyle.Bold);
                UIKit.Place(v.rectTransform, 0, 1, x + 200, y, 300, 30);
                // Each move writes the setting, reformats the value label and notifies
                // SettingsChanged, in that order.
                var s = UIKit.Slider(card.transform, min, max, val, whole, f => { set(f); v.text = fmt(f); SettingsChanged?.Invoke(); });
                UIKit.Place((RectTransform)s.transform, 0, 1, x, y - 36, 500, 40);
                label = v;
            }

            // Two columns, so everything is visible the moment the screen opens.
            const float X2 = 610;
            // Render distance is snapped to whole numbers between 4 and 20 and stored as an int.
            Slider("Render distance", out _viewLabel, 4, 20, Settings.ViewDistance, true,
                v => Settings.ViewDistance = (int)v, v => $"{(int)v} chunks", 70);
            Slider("Field of view", out _fovLabel, 55, 110, Settings.Fov, true,
                v => Settings.Fov = v, v => $"{(int)v}°", X2);
            y -= 110;
            Slider("Mouse sensitivity", out _sensLabel, .1f, 4f, Settings.Sensitivity, false,
                v => Settings.Sensitivity = v, v => $"{v:0.00}×", 70);
            Slider("Sound", out _volLabel, 0, 1, Settings.Volume, false,
                v => Settings.Volume = v, v => $"{Mathf.RoundToInt(v * 100)}%", X2);
            y -= 110;
            Slider("Music", out _musicLabel, 0, 1, Settings.Music, false,
                v => Settings.Music = v, v => $"{Mathf.RoundToInt(v * 100)}%", 70);
            Slider("Voice chat volume", out _, 0, 2, Settings.VoiceVolume, false,
                v => Settings.VoiceVolume = v, v => $"{Mathf.RoundToInt(v * 100)}%", X2);
            y -= 110;
            Slider("Microphone boost", out _, .25f, 4f, Settings.MicGain, false,
                v => Settings.MicGain = v, v => $"{v:0.0}×", 70);

            // The click handler refers to _micBtn by field, so the relabel reaches whichever
            // button the field holds when the click happens.
            _micBtn = null;
            _micBtn = UIKit.Button(card.transform, "Microphone: " + MicChoice.Label(),
                () => { MicChoice.Next(); UIKit.SetText(_micBtn, "Microphone: " + MicChoice.Label()); }, 22, false);
            // Sits in the right column beside the microphone boost slider, 4 above the current row
            // line.
            UIKit.Place((RectTransform)_micBtn.transform, 0, 1, X2, y + 4, 500, 52);

            // The meter has to read from zero to the loud, so the boost can be turned up
            // knowing what it does to the signal.
            var meterBack = UIKit.Panel(card.transform, "MicMeter", new Color(.05f, .05f, .06f, .8f), UIKit.RoundSmall);
            UIKit.Place(meterBack.rectTransform, 0, 1, X2, y - 58, 500, 16);
            // Inset by 2 on every side inside its background. SettingsUpdate moves the right
            // anchor to show the level.
            _micMeter = UIKit.Panel(meterBack.transform, "Level", new Color(.4f, .9f, .5f), UIKit.RoundSmall);
            _micMeter.rectTransform.anchorMin = Vector2.zero;
            _micMeter.rectTransform.anchorMax = new Vector2(0, 1);
            _micMeter.rectTransform.offsetMin = new Vector2(2, 2); _micMeter.rectTransform.offsetMax = new Vector2(-2, -2);
            UIKit.Place(UIKit.Label(card.transform, "Talk: the bar should move. A headset stops echo.",
                17, UIKit.Dim, TextAnchor.MiddleLeft).rectTransform, 0, 1, X2, y - 76, 520, 26);

            y -= 120;

            float x = 70;
            int n = 0;
            // Lays toggles out three per row, 350 apart and 84 down per row. The seven toggles
            // fill two rows, and Voice chat sits alone at the start of the third.
            void Toggle(string name, Func<string> state, Action flip)
            {
                Button btn = null;
                // btn is assigned before any click can happen, so the handler can relabel its own
                // button with the new state.
                btn = UIKit.Button(card.transform, name + ": " + state(), () =>
                {
                    flip();
                    UIKit.SetText(btn, name + ": " + state());
                    SettingsChanged?.Invoke();
                }, 24, false);
                UIKit.Place((RectTransform)btn.transform, 0, 1, x + (n % 3) * 350, y - (n / 3) * 84, 330, 68);
                n++;
            }
            // Shadows and voice mode cycle through three values with %3, and their text comes from
            // arrays indexed by the stored value.
            Toggle("Shadows", () => new[] { "Off", "Low", "High" }[Settings.Shadows], () => Settings.Shadows = (Settings.Shadows + 1) % 3);
            Toggle("V-Sync", () => Settings.VSync ? "On" : "Off", () => Settings.VSync = !Settings.VSync);
            Toggle("Fullscreen", () => Settings.Fullscreen ? "On" : "Off", () => Settings.Fullscreen = !Settings.Fullscreen);
            Toggle("Invert mouse", () => Settings.InvertY ? "On" : "Off", () => Settings.InvertY = !Settings.InvertY);
            Toggle("View bobbing", () => Settings.ViewBob ? "On" : "Off", () => Settings.ViewBob = !Settings.ViewBob);
            Toggle("Show FPS", () => Settings.ShowFps ? "On" : "Off", () => Settings.ShowFps = !Settings.ShowFps);
            Toggle("Voice chat", () => new[] { "Off", "Hold V", "Open mic" }[Settings.VoiceMode], () => Settings.VoiceMode = (Settings.VoiceMode + 1) % 3);

            // Saves PlayerPrefs, then returns to whichever screen opened settings.
            UIKit.Place((RectTransform)UIKit.Button(card.transform, "Done", () => { PlayerPrefs.Save(); _settingsBack?.Invoke(); }).transform, .5f, 0, 0, 36, 340, 72);
        }

        // ----- pause / death -----

        void BuildPause()
        {
            _pause = Screen("Pause");
            var card = Card(_pause, 620, 500, "Paused");
            const float X = 0;
            // Empty offline. SetOnline fills it with server info.
            _pauseInfo = UIKit.Label(card.transform, "", 22, UIKit.Dim);
            UIKit.Place(_pauseInfo.rectTransform, .5f, 1, 0, -92, 560, 30);

            float y = -150;
            // Buttons step down 96 from y -150.
            foreach (var (text, act, primary) in new (string, Action, bool)[] {
                ("Back to Game", () => Resume?.Invoke(), true),
                ("Settings", () => ShowSettings(ShowPause), false),
                ("Save and Quit to Title", () => SaveAndQuit?.Invoke(), false) })
            {
                var btn = UIKit.Button(card.transform, text, act, 30, primary);
                UIKit.Place((RectTransform)btn.transform, .5f, 1, X, y, 460, 76);
                y -= 96;
                // Reassigned on every pass, so it ends up holding the last button, the quit
                // button, which SetOnline relabels.
                _quitBtn = btn;
            }
        }

        void BuildDeath()
        {
            _death = Screen("Death");
            var t = UIKit.Shadowed(UIKit.Label(_death.transform, "You died!", 96, new Color(1f, .78f, .72f),
                                               TextAnchor.MiddleCenter, FontStyle.Bold), 5);
            UIKit.Place(t.rectTransform, .5f, .5f, 0, 120, 1400, 140);
            _deathSub = UIKit.Shadowed(UIKit.Label(_death.transform, "Everything you carried is in a satchel where you fell.", 30, UIKit.Ink), 2);
            UIKit.Place(_deathSub.rectTransform, .5f, .5f, 0, 30, 1400, 50);
            // The death screen has no card. Its title, message and Respawn button are centred
            // directly on the screen.
            UIKit.Place((RectTransform)UIKit.Button(_death.transform, "Respawn", () => Respawn?.Invoke(), 32).transform, .5f, .5f, 0, -80, 380, 80);
        }

        /// <summary>Sets the death screen's message; an empty one falls back to a plain prompt.</summary>
        public void SetDeathText(string s) { if (_deathSub != null) _deathSub.text = s.Length > 0 ? s : "Respawn to carry on."; }

        // ----- loading (world generation progress) -----

        void BuildLoading()
        {
            // Loading passes false for the shade, so only its own background covers the world.
            _loading = Screen("Loading");
            // Always opaque, so a reload never flashes the live world underneath.
            var bg = UIKit.Panel(_loading.transform, "Bg", new Color(0.04f, 0.045f, 0.06f, 1f), UIKit.White);
            UIKit.Fill(bg.rectTransform);
            var title = UIKit.Label(_loading.transform, "STRATUM", 120, new Color(1f, .93f, .8f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Place(title.rectTransform, .5f, .5f, 0, 160, 1200, 160);
            _loadText = UIKit.Label(_loading.transform, "Shaping the land", 32, UIKit.Ink);
            UIKit.Place(_loadText.rectTransform, .5f, .5f, 0, 30, 1000, 50);

            var back = UIKit.Panel(_loading.transform, "BarBack", new Color(0.15f, 0.16f, 0.19f, 1f), UIKit.RoundSmall);
            UIKit.Place(back.rectTransform, .5f, .5f, 0, -40, 700, 22);
            // The bar fills from the left. SetLoading moves its right anchor, and the zero offsets
            // make the fill cover exactly the anchored span.
            _loadBar = UIKit.Panel(back.transform, "Bar", UIKit.Accent, UIKit.RoundSmall);
            _loadBar.rectTransform.anchorMin = Vector2.zero;
            _loadBar.rectTransform.anchorMax = new Vector2(0, 1);
            _loadBar.rectTransform.offsetMin = _loadBar.rectTransform.offsetMax = Vector2.zero;

            _loadTip = UIKit.Label(_loading.transform, "", 26, UIKit.Dim, TextAnchor.MiddleCenter, FontStyle.Italic);
            UIKit.Place(_loadTip.rectTransform, .5f, 0, 0, 90, 1400, 40);
        }

        /// <summary>
        /// One tip is picked at random each time the loading screen opens.
        /// </summary>
        static readonly string[] Tips = {
            "Punch a tree for logs, turn logs into planks, planks into a Workbench.",
            "Coal and a stick make torches. Light keeps caves friendly.",
            "Hold Ctrl to sneak. Sneaking keeps you from walking off ledges.",
            "Ore deep in the slate and basalt needs a stronger pickaxe.",
            "A Furnace turns ore into ingots, sand into glass, cobblestone back into stone.",
            "Sunstone glows on its own. Four shards make a lamp.",
            "Press F3 to see where you are, F2 to take a screenshot.",
        };
        /// <summary>Switches the pause and death screens between a saved world and a live server,
        /// which offer different ways out.</summary>
        public void SetOnline(bool online, string info)
        {
            // Online, the quit button reads Disconnect and the pause info line shows the given
            // text. Offline, both return to the save-and-quit defaults.
            UIKit.SetText(_quitBtn, online ? "Disconnect" : "Save and Quit to Title");
            _pauseInfo.text = online ? info : "";
            _deathSub.text = online ? "You wake at the server's spawn, your pack still with you."
                                    : "Everything you carried is in a satchel where you fell.";
        }

        /// <summary>
        /// Turns off all eight screens and the shade, leaving nothing visible.
        /// </summary>
        public void HideAll()
        {
            foreach (var g in new[] { _main, _worlds, _new, _settings, _pause, _death, _loading, _join }) g.SetActive(false);
            _shade.gameObject.SetActive(false);
        }

        void Show(GameObject g, bool shade)
        {
            // HideAll has to run first so that exactly one screen stays active.
            HideAll();
            g.SetActive(true);
            _shade.gameObject.SetActive(shade);
            // The title screen gets a light dim of 0.25, death a dark red at 0.88, and every other
            // screen black at 0.72.
            _shade.color = g == _main ? new Color(0, 0, 0, .25f)
                         : g == _death ? new Color(.18f, .01f, .01f, .88f)
                         : new Color(0, 0, 0, .72f);
        }

        public void ShowMain() => Show(_main, true);
        /// <summary>
        /// Rebuilt on each open, so worlds saved or deleted elsewhere show up.
        /// </summary>
        public void ShowWorlds() { Show(_worlds, true); FillWorlds(); }
        public void ShowNew()
        {
            Show(_new, true);
            // The default name counts existing worlds: none gives "My World", and two gives "World
            // 3". The seed is always cleared.
            int n = (ListWorlds?.Invoke()?.Count ?? 0) + 1;
            _newName.text = n == 1 ? "My World" : "World " + n;
            _newSeed.text = "";
        }
        /// <summary>Opens settings from wherever it was called, and returns to that place.</summary>
        public void ShowSettings(Action back) { _settingsBack = back; Show(_settings, true); }
        public void ShowPause() => Show(_pause, true);
        public void ShowDeath() => Show(_death, true);
        public void ShowLoading()
        {
            Show(_loading, false);
            // Random.Range with int bounds excludes the upper bound, so any tip index can come up.
            _loadTip.text = Tips[UnityEngine.Random.Range(0, Tips.Length)];
            SetLoading(0, "Shaping the land");
        }
        public void SetLoading(float p, string text)
        {
            // The fraction is clamped to 0..1, so 0.5 fills half the bar. A null text keeps the
            // current message.
            _loadBar.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(p), 1);
            if (text != null) _loadText.text = text;
        }

        /// <summary>True when the title screen or one of the screens reached from it is open.</summary>
        public bool OnMainOrSub => _main.activeSelf || _worlds.activeSelf || _new.activeSelf || _join.activeSelf
            || (_settings.activeSelf && _settingsBack == ShowMain);

        /// <summary>
        /// Handles a back action for the open screen: settings saves and returns, new world goes to
        /// the list, the list and the join form go to the title, and pause resumes. Title, death
        /// and loading ignore it.
        /// </summary>
        public void Back()
        {
            if (_settings.activeSelf) { PlayerPrefs.Save(); _settingsBack?.Invoke(); }
            else if (_new.activeSelf) ShowWorlds();
            else if (_worlds.activeSelf) ShowMain();
            else if (_join.activeSelf)
            {
                // A connection in progress is cancelled first, matching the form's Back button.
                if (_joining) CancelJoin?.Invoke();
                _joining = false;
                ShowMain();
            }
            else if (_pause.activeSelf) Resume?.Invoke();
        }
    }
}
