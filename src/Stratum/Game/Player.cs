using System;
using Stratum.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Stratum.Game
{
    // The body. Player physics is simulated by hand at Java-edition-like rates
    // (gravity 30 b/s², walk 4.4 b/s, run 6.2 b/s), so falls, door gaps and the
    // jump all land where the player expects.
    public sealed class Player : MonoBehaviour
    {
        public readonly Inventory Inv = new();
        public VoxelWorld World;
        public Camera Cam;
        public Transform Head;          // eye height, bob and pitch
        public bool Creative;
        public bool Flying;
        public bool InputEnabled = true;
        public Vector3 Feet { get => transform.position; set => transform.position = value; }
        public Vector3 EyePos => Head.position;

        // body dimensions
        const float HalfW = 0.3f, Tall = 1.8f, TallSneak = 1.5f, Eye = 1.62f, EyeSneak = 1.32f;
        float Height => Sneaking ? TallSneak : Tall;
        /// <summary>
        /// A jump at 8.6 under gravity 30 peaks at 8.6² / 60, about 1.23 blocks, enough to clear
        /// one block.
        /// </summary>
        const float Gravity = 30f, JumpSpeed = 8.6f;
        const float Walk = 4.4f, Run = 6.2f, SneakSpeed = 1.6f, FlySpeed = 11.0f, FlyFast = 24f;

        public Vector3 Velocity;        // blocks/s
        public bool OnGround { get; private set; }
        public bool InWater { get; private set; }
        public bool InLava { get; private set; }
        public bool OnLadder { get; private set; }
        public bool HeadInWater { get; private set; }
        public bool Sneaking { get; private set; }
        public bool Sprinting { get; private set; }
        public float Health = 20f, MaxHealth = 20f;
        public float Air = 10f, MaxAir = 10f;
        public float Burning; // seconds of flame; lava sets it
        public float Food = 20f, Saturation = 5f, Exhaustion;
        public int Difficulty = 2;
        public bool Asleep;
        public Action<string> Toast;
        public float Yaw, Pitch;
        public Action Died;
        public Action<float> Hurt;
        public MobKind? Riding;
        public float RideYaw, RideSpeed; // blocks/s
        public Action<MobKind, Vector3, float> GotOut;
        public Func<int, int, int, bool> Powered; // booster track: ridden carts push

        float _lastSpace = -1f;
        /// <summary>
        /// Cart state: the rail cell, the end entered from, and the share of the piece covered.
        /// </summary>
        Vector3Int _railCell; int _railFrom; float _railT; bool _onRail;
        float _fallStart, _stepDist, _bob, _eye = Eye, _fov;
        /// <summary>
        /// _sinceHurt starts high so regeneration need not wait out a first second.
        /// </summary>
        float _sinceHurt = 10f, _regen, _drown, _starve, _lavaHurt, _burnHurt;
        Vector3 _lastFeet;

        public static Player Create(VoxelWorld world, Camera cam)
        {
            var go = new GameObject("Player");
            var p = go.AddComponent<Player>();
            p.World = world;
            p.Cam = cam;
            var head = new GameObject("Head").transform;
            head.SetParent(go.transform, false);
            head.localPosition = new Vector3(0, Eye, 0);
            p.Head = head;
            cam.transform.SetParent(head, false);
            cam.transform.localPosition = Vector3.zero;
            cam.transform.localRotation = Quaternion.identity;
            p._fov = Settings.Fov;
            return p;
        }

        void Update()
        {
            // dt is capped at 0.05 s, so one long frame moves the body at most a twentieth of a
            // second.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0) return;
            // wait on the ground until its chunk and floors exist, or we'd fall through the sky
            if (!World.IsReady(Mathf.FloorToInt(Feet.x), Mathf.FloorToInt(Feet.z))) return;
            var kb = Keyboard.current; var mouse = Mouse.current;
            Look(mouse);

            var move = Vector2.zero;
            bool jump = false, jumpDn = false, down = false, sprintKey = false, sneakKey = false;
            if (InputEnabled && kb != null)
            {
                if (kb.wKey.isPressed) move.y += 1;
                if (kb.sKey.isPressed) move.y -= 1;
                if (kb.dKey.isPressed) move.x += 1;
                if (kb.aKey.isPressed) move.x -= 1;
                jump = kb.spaceKey.isPressed; jumpDn = kb.spaceKey.wasPressedThisFrame;
                sprintKey = kb.leftShiftKey.isPressed;
                sneakKey = kb.leftCtrlKey.isPressed || kb.cKey.isPressed;
                // The sneak key also descends in flight.
                down = sneakKey;
            }
            // Diagonal input is scaled back to length 1, so W+D is no faster than W.
            if (move.sqrMagnitude > 1f) move.Normalize();

            // While riding a boat or cart the player is carried by their rules, not Java's.
            if (Riding.HasValue)
            {
                Sneaking = Sprinting = false; Flying = false;
                InWater = InLava = OnLadder = false;
                HeadInWater = Blocks.IsWater(World.Get(Mathf.FloorToInt(EyePos.x), Mathf.FloorToInt(EyePos.y), Mathf.FloorToInt(EyePos.z)));
                // Ctrl or C steps off, wherever the mount carries you
                if (InputEnabled && kb != null && (kb.leftCtrlKey.wasPressedThisFrame || kb.cKey.wasPressedThisFrame))
                    GetOut();
                else
                {
                    switch (Riding.Value)
                    {
                        case MobKind.Boat: RideBoat(dt, move); break;
                        default: RideCart(dt, move); break;
                    }
                    // The fall start follows the rider, so getting out is not counted as a fall.
                    _fallStart = Feet.y;
                    Survival(dt);
                    UpdateCamera(dt, 0);
                    return;
                }
            }

            // double tap jump: creative flying
            if (jumpDn && Creative)
            {
                // Two presses within 0.3 s toggle flight. Resetting _lastSpace keeps a third quick
                // press from toggling again.
                if (Time.time - _lastSpace < 0.3f) { Flying = !Flying; Velocity.y = 0; _lastSpace = -1f; }
                else _lastSpace = Time.time;
            }
            if (!Creative) Flying = false;

            Vector3 forward = Quaternion.Euler(0, Yaw, 0) * Vector3.forward;
            Vector3 strafe = Quaternion.Euler(0, Yaw, 0) * Vector3.right;
            Vector3 wish = forward * move.y + strafe * move.x;

            // Minecraft: sprint must be held (no toggle); needs forward input; sneak overrides it
            Sprinting = sprintKey && move.y > 0.1f && !Sneaking && (Food > 6 || Creative);
            bool want = sneakKey && !Flying;
            // but you stay sneaking if there's no room to stand back up
            if (!want && Sneaking && Blocked(Feet, Tall)) want = true;
            Sneaking = want;

            int fx = Mathf.FloorToInt(Feet.x), fz = Mathf.FloorToInt(Feet.z);
            // Water is felt 0.4 above the feet, lava at 0.4 or 1.2.
            InWater = Blocks.IsWater(World.Get(fx, Mathf.FloorToInt(Feet.y + 0.4f), fz));
            InLava = Blocks.IsLava(World.Get(fx, Mathf.FloorToInt(Feet.y + 0.4f), fz)) ||
                     Blocks.IsLava(World.Get(fx, Mathf.FloorToInt(Feet.y + 1.2f), fz));
            HeadInWater = Blocks.IsWater(World.Get(Mathf.FloorToInt(EyePos.x), Mathf.FloorToInt(EyePos.y), Mathf.FloorToInt(EyePos.z)));
            OnLadder = Blocks.Get(World.Get(fx, Mathf.FloorToInt(Feet.y + 0.1f), fz)).Climb ||
                       Blocks.Get(World.Get(fx, Mathf.FloorToInt(Feet.y + 1f), fz)).Climb;
            // A splash sounds only on entering water falling faster than 4 blocks/s.
            if (InWater && !_wasInWater && Velocity.y < -4f) Sfx.I?.Play("splash", 0.7f);
            _wasInWater = InWater;

            if (Flying)
            {
                float sp = Sprinting ? FlyFast : FlySpeed;
                var want2 = wish * sp;
                want2.y = (jump ? 1f : 0f) * sp * 0.8f - (down ? 1f : 0f) * sp * 0.8f;
                // 1 - exp(-dt * k) makes the blend the same at any frame rate; at dt 0.05 and k 10
                // it closes about 39% of the gap.
                Velocity = Vector3.Lerp(Velocity, want2, 1 - Mathf.Exp(-dt * 10f));
                if (OnGround && down) Flying = false; // touching down while descending ends flight
            }
            else if (InWater || InLava)
            {
                float sp = Walk * (InLava ? 0.3f : 0.55f);
                var want2 = wish * sp;
                Velocity.x = Mathf.Lerp(Velocity.x, want2.x, 1 - Mathf.Exp(-dt * 6f));
                Velocity.z = Mathf.Lerp(Velocity.z, want2.z, 1 - Mathf.Exp(-dt * 6f));
                // Fluids pull down at 9, damp 2.5 per second and cap sinking at 3 blocks/s.
                Velocity.y -= 9f * dt;
                if (jump) Velocity.y = Mathf.Lerp(Velocity.y, 4f, 1 - Mathf.Exp(-dt * 8f));
                Velocity.y = Mathf.Max(Velocity.y * (1 - dt * 2.5f), -3f);
                // Fluids reset the fall, so dropping into water never hurts.
                _fallStart = Feet.y;
            }
            else
            {
                float sp = Sneaking ? SneakSpeed : Sprinting ? Run : Walk;
                var want2 = wish * sp;
                float accel = OnGround ? 14f : 3f; // air control is weak, as in MC
                Velocity.x = Mathf.Lerp(Velocity.x, want2.x, 1 - Mathf.Exp(-dt * accel));
                Velocity.z = Mathf.Lerp(Velocity.z, want2.z, 1 - Mathf.Exp(-dt * accel));
                Velocity.y -= Gravity * dt;
                if (Velocity.y < -60f) Velocity.y = -60f; // terminal velocity
                if (jump && OnGround)
                {
                    Velocity.y = JumpSpeed;
                    Exhaustion += Sprinting ? 0.2f : 0.05f; // jump exhaustion
                    // A sprint jump adds 1.2 blocks/s forward.
                    if (Sprinting) { Velocity.x += forward.x * 1.2f; Velocity.z += forward.z * 1.2f; }
                }
                if (OnLadder)
                {
                    _fallStart = Feet.y;
                    // A ladder is climbed at 2.6 blocks/s by jumping or pushing into a wall;
                    // sneaking holds still; otherwise the slide is capped at 2.6.
                    if (jump || (move.sqrMagnitude > 0.01f && _hitWall)) Velocity.y = 2.6f;
                    else if (Sneaking) Velocity.y = 0;
                    else Velocity.y = Mathf.Max(Velocity.y, -2.6f);
                }
            }

            bool wasGround = OnGround;
            _hitWall = false;
            MoveAll(Velocity * dt);
            // Land runs only on the frame of touchdown.
            if (!wasGround && OnGround) Land();

            // While airborne the fall start rises with the body, so a jump's fall is measured from
            // its peak.
            if (OnGround || Flying) _fallStart = Feet.y;
            else if (Feet.y > _fallStart) _fallStart = Feet.y;

            // footsteps and head bob
            float horiz = new Vector2(Velocity.x, Velocity.z).magnitude;
            if (OnGround && horiz > 0.5f)
            {
                _stepDist += horiz * dt;
                // Footsteps sound every 2.1 blocks walked, 2.6 sprinted.
                if (_stepDist > (Sprinting ? 2.6f : 2.1f))
                {
                    _stepDist = 0;
                    byte under = World.Get(fx, Mathf.FloorToInt(Feet.y - 0.2f), fz);
                    if (under != Blocks.Air) Sfx.I?.Block("step", under, Sneaking ? 0.25f : 0.5f);
                }
                if (Settings.ViewBob) _bob += horiz * dt * 1.9f;
            }

            Survival(dt);
            UpdateCamera(dt, horiz);
        }

        bool _wasInWater;
        public int XpLevel, XpPoints;
        public Action<int> LevelledUp; // anything listening is told

        public void AddXp(int n)
        {
            if (n <= 0) return;
            int before = XpLevel;
            Xp.Add(ref XpLevel, ref XpPoints, n);
            Sfx.I?.Play("xp", 0.35f, 0.9f + UnityEngine.Random.value * 0.4f);
            // MC: the level-up fanfare only rings on multiples of five
            if (XpLevel > before && XpLevel % 5 == 0) Sfx.I?.Play("levelup");
            if (XpLevel > before) LevelledUp?.Invoke(XpLevel);
        }

        // Getting in: the rider sits where the mount is and moves with it.
        public void GetIn(MobKind kind, Vector3 at, float yaw)
        {
            Riding = kind; Feet = at; RideYaw = yaw; RideSpeed = 0;
            Velocity = Vector3.zero; _onRail = false;
            Sfx.I?.Play("door_close", 0.4f, 0.8f);
        }

        // Off you climb - landing beside it, not in it.
        public void GetOut()
        {
            if (!Riding.HasValue) return;
            var mount = Riding.Value; var at = Feet;
            Riding = null; RideSpeed = 0; Velocity = Vector3.zero;
            // GotOut gets the mount's spot before the rider is moved off it.
            GotOut?.Invoke(mount, at, RideYaw);
            // a clear spot beside the mount, not inside it
            var right = Quaternion.Euler(0, RideYaw, 0) * Vector3.right;
            // Tries right, left, ahead and behind the mount, each level and one block up; if all
            // are blocked, the rider rises 0.9 in place.
            foreach (var off in new[] { right * 1.2f, -right * 1.2f, Quaternion.Euler(0, RideYaw, 0) * Vector3.forward * 1.4f,
                                        Quaternion.Euler(0, RideYaw, 0) * Vector3.back * 1.4f })
                for (int step = 0; step <= 1; step++)
                {
                    var cand = at + off + Vector3.up * (step + 0.05f);
                    if (!Blocked(cand, Tall)) { Feet = cand; return; }
                }
            Feet = at + Vector3.up * 0.9f;
        }

        void RideBoat(float dt, Vector2 move)
        {
            // Steering turns the boat at 95 degrees per second.
            RideYaw += move.x * 95f * dt; // it turns when you steer
            int bx = Mathf.FloorToInt(Feet.x), bz = Mathf.FloorToInt(Feet.z);
            int wy = Mathf.FloorToInt(Feet.y + 0.3f);
            // the hull floats: find the water it sits in and ride its surface
            float surface = float.NaN;
            // Searches one block above to two below for water with no water over it; its surface
            // sits at 0.875 in the cell.
            for (int y = wy + 1; y >= wy - 2; y--)
                if (Blocks.IsWater(World.Get(bx, y, bz)) && !Blocks.IsWater(World.Get(bx, y + 1, bz)))
                { surface = y + 0.875f; break; }
            var fwd = Quaternion.Euler(0, RideYaw, 0) * Vector3.forward;
            bool onWater = !float.IsNaN(surface) && Feet.y < surface + 0.2f;
            if (onWater)
            {
                RideSpeed += move.y * 7f * dt;
                RideSpeed *= Mathf.Exp(-dt * 0.7f);
                RideSpeed = Mathf.Clamp(RideSpeed, -2.5f, 8f);
                // A spring toward 0.32 under the surface: feet 0.1 too low rise at 0.6 blocks/s.
                Velocity.y = (surface - 0.32f - Feet.y) * 6f; // bob to its own surface
            }
            else // on dirt the hull slides and stops
            {
                RideSpeed += move.y * 2f * dt;
                RideSpeed *= Mathf.Exp(-dt * 5f);
                RideSpeed = Mathf.Clamp(RideSpeed, -0.6f, 1.2f);
                Velocity.y -= Gravity * dt;
                if (Velocity.y < -40f) Velocity.y = -40f;
            }
            Velocity.x = fwd.x * RideSpeed;
            Velocity.z = fwd.z * RideSpeed;
            _hitWall = false;
            MoveAll(Velocity * dt);
            if (_hitWall) RideSpeed *= 0.2f; // boats bang into banks
            if (onWater && Mathf.Abs(RideSpeed) > 1.5f && UnityEngine.Random.value < dt * 3f)
                Sfx.I?.Play("splash", 0.08f, 1.4f);
        }

        // The cart runs the track: it snaps to the rail under it (and the block
        // below, climbing a riser or dipping off a step), then its speed follows
        // exactly what Rails says - gravity down hills, brakes, the booster.
        void RideCart(float dt, Vector2 move)
        {
            if (!_onRail)
            {
                // The track is looked for at the feet and one below. Facing toward end a puts the
                // cart as entering from b; it starts mid-piece at 0.5.
                var c = Vector3Int.FloorToInt(Feet + Vector3.up * 0.1f);
                foreach (var cand in new[] { c, c + Vector3Int.down })
                    if (Rails.Is(World.Get(cand.x, cand.y, cand.z)))
                    {
                        _railCell = cand; _onRail = true;
                        var (a0, b0, _) = Rails.Ends(World.Get(cand.x, cand.y, cand.z));
                        var fw0 = Quaternion.Euler(0, Yaw, 0) * Vector3.forward;
                        float dot = fw0.x * Rails.DX[a0] + fw0.z * Rails.DZ[a0];
                        _railFrom = dot > 0 ? b0 : a0; _railT = 0.5f;
                        break;
                    }
                // Off the track the cart only falls, with no sideways motion.
                if (!_onRail) { Velocity.x = Velocity.z = 0; Velocity.y -= Gravity * dt; MoveAll(Velocity * dt); return; }
            }
            var rail = World.Get(_railCell.x, _railCell.y, _railCell.z);
            // A rail removed under the cart drops it off the track until a rail is found again.
            if (!Rails.Is(rail)) { _onRail = false; return; }
            var (a, b, slope) = Rails.Ends(rail);
            int to = (_railFrom == a) ? b : a;
            var dir = new Vector3(Rails.DX[to] - Rails.DX[_railFrom], 0, Rails.DZ[to] - Rails.DZ[_railFrom]).normalized;
            // a slope pulls: heading toward the raised end slows, away from it speeds up
            if (slope >= 0) RideSpeed += ((slope == to) ? -1 : 1) * 6f * dt;
            var facing = Quaternion.Euler(0, Yaw, 0) * Vector3.forward;
            // The rider's push only helps below 3.5 blocks/s, and only along the track.
            if (Mathf.Abs(RideSpeed) < 3.5f) RideSpeed += Vector3.Dot(facing, dir) * move.y * 4f * dt;
            if (Rails.Booster(rail))
            {
                // With no power test wired, every booster pushes.
                bool pulse = Powered == null || Powered(_railCell.x, _railCell.y, _railCell.z);
                if (pulse) // push it along in its own direction of travel
                    RideSpeed = Mathf.Abs(RideSpeed) < 0.05f ? 0.5f * Mathf.Sign(Vector3.Dot(facing, dir) + 0.001f)
                        : RideSpeed + Mathf.Sign(RideSpeed) * 18f * dt;
                else RideSpeed *= Mathf.Exp(-dt * 6f);
            }
            // Rolling loses about 11% of the speed per second.
            RideSpeed *= Mathf.Exp(-dt * 0.12f); // rolling loss
            // Only level track lets the cart stop dead; on a slope gravity keeps acting.
            if (Mathf.Abs(RideSpeed) < 0.02f && slope < 0) RideSpeed = 0;
            RideSpeed = Mathf.Clamp(RideSpeed, -10f, 10f);
            // A backward speed is turned into travel the other way: the entry end swaps and the
            // share is mirrored, so the speed stays positive after this.
            if (RideSpeed < 0) { _railFrom = to; _railT = 1f - _railT; RideSpeed = -RideSpeed; to = (_railFrom == a) ? b : a; }
            // The share grows by distance over piece length; 8 blocks/s for 0.05 s on a piece of
            // length 1 adds 0.4.
            _railT += RideSpeed * dt / Rails.Length(rail);
            // crossing cells: step onto the next rail only if it joins on this side
            int safety = 0;
            // At most four cells a frame; at the 10 blocks/s cap and a 0.05 s frame only half a
            // cell is covered.
            while (_railT >= 1f && safety++ < 4)
            {
                var (a2, b2, slope2) = Rails.Ends(rail);
                int nextFrom = _railFrom == a2 ? b2 : a2;
                // Leaving by the raised end climbs one block.
                var nextCell = new Vector3Int(_railCell.x + Rails.DX[nextFrom], _railCell.y + (slope2 == nextFrom ? 1 : 0), _railCell.z + Rails.DZ[nextFrom]);
                byte nextRail = World.Get(nextCell.x, nextCell.y, nextCell.z);
                // With no rail level ahead but one below, the cart steps down onto it.
                if (!Rails.Is(nextRail) && Rails.Is(World.Get(nextCell.x, nextCell.y - 1, nextCell.z)))
                { nextCell.y -= 1; nextRail = World.Get(nextCell.x, nextCell.y, nextCell.z); }
                int enter = (nextFrom + 2) & 3;
                if (!Rails.Is(nextRail) || !Rails.Joins(nextRail, enter))
                {
                    if (RideSpeed > 2f) Sfx.I?.Play("anvil", 0.15f, 0.6f); // came off the track
                    // At a track's end the cart halts on the last piece.
                    _railT = 1f; RideSpeed = 0; break;
                }
                // The leftover share is rescaled by length: 0.2 past a piece of length 1 into one
                // of 1.41 becomes about 0.14.
                _railT = (_railT - 1f) * Rails.Length(rail) / Rails.Length(nextRail);
                _railCell = nextCell; _railFrom = enter; rail = nextRail;
            }
            var (tx, ty, tz) = Rails.Along(rail, _railFrom, Mathf.Clamp01(_railT));
            var back = Rails.Along(rail, _railFrom, Mathf.Clamp01(_railT - 0.05f));
            var fwd = Rails.Along(rail, _railFrom, Mathf.Clamp01(_railT + 0.05f));
            float heading = Mathf.Atan2(fwd.Item1 - back.Item1, fwd.Item3 - back.Item3) * Mathf.Rad2Deg;
            // Heading is taken from points 0.05 behind and ahead; where they coincide the yaw is
            // kept.
            if (Mathf.Abs(fwd.Item1 - back.Item1) + Mathf.Abs(fwd.Item3 - back.Item3) > 0.001f) RideYaw = heading;
            var target = new Vector3(_railCell.x + tx, _railCell.y + ty, _railCell.z + tz);
            // Velocity is derived from the snap, so the rest of the game sees the cart's motion.
            Velocity = (target - Feet) / Mathf.Max(dt, 0.001f);
            Feet = target;
            if (RideSpeed > 1f && UnityEngine.Random.value < dt * RideSpeed * 0.6f)
                Sfx.I?.Block("step", Blocks.Rail, 0.12f); // the wheels on the rail
        }

        void Look(Mouse mouse)
        {
            if (!InputEnabled || mouse == null || Cursor.lockState != CursorLockMode.Locked) return;
            // Each unit of mouse delta turns 0.08 degrees, scaled by the sensitivity setting.
            var d = mouse.delta.ReadValue() * 0.08f * Settings.Sensitivity;
            Yaw += d.x;
            Pitch += Settings.InvertY ? d.y : -d.y;
            // Pitch stops short of 90 so the view never flips over.
            Pitch = Mathf.Clamp(Pitch, -89.5f, 89.5f);
        }

        void UpdateCamera(float dt, float horiz)
        {
            transform.rotation = Quaternion.Euler(0, Yaw, 0);
            // riders sit lower in the frame than on foot
            float wantEye = Riding == MobKind.Boat ? 1.05f
                : Riding == MobKind.Minecart ? 1.25f
                : Sneaking ? EyeSneak : Eye;
            _eye = Mathf.Lerp(_eye, wantEye, 1 - Mathf.Exp(-dt * 14f));
            float walking = (OnGround && !Flying) ? Mathf.Clamp01(horiz / Walk) : 0f;
            float bobX = Mathf.Sin(_bob * Mathf.PI) * 0.035f * walking;
            float bobY = Mathf.Abs(Mathf.Cos(_bob * Mathf.PI)) * 0.05f * walking;
            Head.localPosition = new Vector3(bobX, _eye + bobY, 0);
            Head.localRotation = Quaternion.Euler(Pitch, 0, bobX * 6f);

            // speed shows as a little more fov
            float wantFov = Settings.Fov + (Sprinting && horiz > Walk ? 8f : 0f) + (Flying && Sprinting ? 6f : 0f);
            _fov = Mathf.Lerp(_fov, wantFov, 1 - Mathf.Exp(-dt * 8f));
            Cam.fieldOfView = _fov;
        }

        void Land()
        {
            float fall = _fallStart - Feet.y;
            var ground = World.Get(Mathf.FloorToInt(Feet.x), Mathf.FloorToInt(Feet.y - 0.2f), Mathf.FloorToInt(Feet.z));
            if (fall > 1.2f && ground != 0)
                Sfx.I?.Block("step", ground, Mathf.Clamp01(fall / 6f) * 0.8f + 0.3f);
            // Damage is the whole blocks past 3. A fall of 3.7 floors to 0, and Damage ignores 0,
            // so hurt starts at 4. A fall of 5 deals 2 less 12% per SoftLanding point. Hay deals a
            // fifth: a fall of 10 gives floor(1.4) = 1.
            if (!Creative && !InWater && fall > 3.6f && ground != Blocks.HayBale)
                Damage(Mathf.Floor(fall - 3f) * (1f - 0.12f * Inv.SoftLanding));
            else if (!Creative && !InWater && fall > 3.6f)
                Damage(Mathf.Floor((fall - 3f) * 0.2f));
        }

        void Survival(float dt)
        {
            // _lastFeet keeps up in creative, so leaving it doesn't charge the ground travelled as
            // hunger.
            if (Creative) { Health = MaxHealth; Air = MaxAir; Food = 20; _lastFeet = Feet; return; }
            _sinceHurt += dt;
            // air
            if (HeadInWater)
            {
                Air -= dt;
                // Out of air, the player takes 2 every second.
                if (Air <= 0) { Air = 0; _drown += dt; if (_drown > 1f) { _drown = 0; Damage(2f); } }
            }
            else { Air = Mathf.Min(MaxAir, Air + dt * 4f); }
            // Below y -20 this takes 4 every frame.
            if (Feet.y < -20) Damage(4);
            // lava: sets you on fire and burns while you're in it
            if (InLava)
            {
                Burning = 8f;
                // Lava hurts at once on entering, then 4 every half second.
                if ((_lavaHurt -= dt) <= 0) { _lavaHurt = 0.5f; Damage(4f); }
            }
            else _lavaHurt = 0;
            if (InWater) Burning = 0;
            if (Burning > 0)
            {
                Burning -= dt;
                // Fire deals 1 a second without the flinch.
                if ((_burnHurt -= dt) <= 0) { _burnHurt = 1.0f; Damage(1f, false); }
            }
            // hunger: exhaustion from sprinting and swimming
            var moved = Feet - _lastFeet; moved.y = 0; _lastFeet = Feet;
            // Movement counted toward hunger is capped at 2 blocks a frame.
            float d = Mathf.Min(moved.magnitude, 2f);
            if (Sprinting) Exhaustion += d * 0.1f;
            else if (InWater) Exhaustion += d * 0.015f;
            if (Difficulty == 0) { Food = Mathf.Min(20, Food + dt * 0.5f); Exhaustion = 0; }
            else while (Exhaustion >= 4f)
            {
                // Every 4 exhaustion takes a point of saturation first, and only then of food.
                Exhaustion -= 4f;
                if (Saturation > 0) Saturation = Mathf.Max(0, Saturation - 1f);
                else Food = Mathf.Max(0, Food - 1f);
            }
            // natural regeneration needs a full belly; below 18 it still trickles on peaceful
            if (Food >= 18f && Health < MaxHealth && _sinceHurt > 1f)
            {
                _regen += dt;
                // Full and saturated, 1 health every 0.5 s; otherwise every 4 s. Each point costs
                // 6 exhaustion, 1.5 points of saturation or food.
                float rate = Saturation > 0 && Food >= 20f ? 0.5f : 4f;
                if (_regen > rate) { _regen = 0; Health = Mathf.Min(MaxHealth, Health + 1f); Exhaustion += 6f; }
            }
            else if (Difficulty == 0 && Health < MaxHealth)
            { _regen += dt; if (_regen > 2f) { _regen = 0; Health = Mathf.Min(MaxHealth, Health + 1f); } }
            // starving: easy stops at 10 health, the others at 1
            if (Food <= 0)
            {
                _starve += dt;
                float floor = Difficulty == 1 ? 10f : 1f;
                if (_starve > 4f) { _starve = 0; if (Health > floor) Damage(1f, false); }
            }
            else _starve = 0;
        }

        public bool Hungry => Food < 20f;
        public void ResetFall() { _fallStart = Feet.y; }
        /// <summary>
        /// Saturation is never allowed above food.
        /// </summary>
        public void Eat(ItemDef food) { Food = Mathf.Min(20, Food + food.Food); Saturation = Mathf.Min(Food, Saturation + food.Saturation); }

        // Called by anything that deals a hit. Knocks the player away from the
        // hit and wears the armour, breaking pieces when they're spent.
        public void Hit(float amount, Vector3 from)
        {
            if (Creative || Health <= 0) return;
            int points = Inv.ArmourPoints;
            // MC armour: each point cuts the damage 4%, and each level of warding
            // cuts another 4%, up to 64%
            float amt = amount * (1f - Mathf.Min(20, points) * 0.04f) * (1f - Mathf.Min(0.64f, Inv.Warding * 0.04f));
            if (points > 0 && Inv.WearArmour() is { } broke)
            { Sfx.I?.Play("break_tool", 0.8f); Toast?.Invoke($"{broke} broke"); }
            var push = Feet - from; push.y = 0;
            // Knockback is 7 blocks/s away from the source, plus a 5.5 hop when grounded.
            if (push.sqrMagnitude > 0.001f) { push.Normalize(); Velocity.x += push.x * 7f; Velocity.z += push.z * 7f; }
            if (OnGround) Velocity.y = Mathf.Max(Velocity.y, 5.5f);
            Exhaustion += 0.1f; // being hit is work too
            Damage(amt);
        }

        public void Damage(float amount) => Damage(amount, true);
        public void Damage(float amount, bool flinch)
        {
            // Died fires once: later hits find health at 0 and return.
            if (Creative || Health <= 0 || amount <= 0) return;
            Health -= amount;
            _sinceHurt = 0;
            Sfx.I?.Play("hurt", 0.8f);
            if (flinch) Hurt?.Invoke(amount);
            if (Health <= 0) { Health = 0; Died?.Invoke(); }
        }

        public void Respawn(Vector3 at)
        {
            Health = MaxHealth; Air = MaxAir; Velocity = Vector3.zero; Feet = at; _fallStart = at.y;
            Flying = false; Food = 20; Saturation = 5; Exhaustion = 0; _lastFeet = at; Asleep = false; Burning = 0;
        }

        // the world as the body collides with it: solid below the floor and
        // where nothing is built yet, air above the build height
        byte CollideGet(int x, int y, int z)
        {
            if (y < 0) return Blocks.Bedrock; // the solid bottom layer
            if (y >= WorldGen.Height) return Blocks.Air;
            if (!World.IsReady(x, z)) return Blocks.Bedrock; // not built there yet
            return World.Get(x, y, z);
        }

        bool Blocked(Vector3 feet, float height) =>
            Body.Blocked(CollideGet, feet.x, feet.y, feet.z, HalfW, height);

        // is there anything under the body, across its footprint?
        bool Supported(Vector3 feet) =>
            Body.Blocked(CollideGet, feet.x - HalfW, feet.y - 0.05f, feet.z - HalfW, feet.x + HalfW, feet.y - 0.001f, feet.z + HalfW);

        void MoveAll(Vector3 delta)
        {
            // Split the move into enough substeps that no single one travels more
            // than ~0.35 blocks; each substep is collided clean, so nothing skips a
            // wall or a floor however fast the body goes. Normal walking and
            // falling are one substep.
            const float MaxSubstep = 0.35f;
            // Falling at 60 blocks/s over a 0.05 s frame moves 3 blocks: 9 substeps.
            int steps = Mathf.CeilToInt(delta.magnitude / MaxSubstep);
            if (steps < 1) steps = 1;
            var per = delta / steps;
            bool wasOnGround = OnGround; // at the frame's start, so stepping up works across all substeps
            OnGround = false;
            for (int i = 0; i < steps; i++)
            {
                // Each substep moves up or down first, then x, then z.
                MoveAxis(1, per.y);
                MoveAxis(0, per.x, wasOnGround);
                MoveAxis(2, per.z, wasOnGround);
            }
            if (!OnGround) // still standing on something the vertical sweep didn't touch
                if (Velocity.y <= 0f && Supported(Feet)) OnGround = true;
        }

        void MoveAxis(int axis, float d, bool canStep = false)
        {
            if (d == 0) return;
            var pos = Feet;
            float h = Height;
            float moved = Body.Sweep(CollideGet, pos.x, pos.y, pos.z, HalfW, h, axis, d);
            var dest = pos; dest[axis] += moved;
            // sneaking: on the ground, don't walk off a ledge
            if (axis != 1 && Sneaking && OnGroundNow(pos) && !Supported(dest)) { Velocity[axis] = 0; return; }
            if (Mathf.Abs(moved) < Mathf.Abs(d) - 1e-5f)
            {
                // step up onto low ledges when walking horizontally
                if (axis != 1 && canStep && !Flying)
                    for (float up = 0.125f; up <= 0.625f; up += 0.125f)
                    {
                        var raised = pos; raised.y += up;
                        if (Blocked(raised, h)) break;
                        float m2 = Body.Sweep(CollideGet, raised.x, raised.y, raised.z, HalfW, h, axis, d);
                        if (Mathf.Abs(m2) < Mathf.Abs(d) - 1e-5f) continue;
                        raised[axis] += m2;
                        // then settle back down onto whatever is there now
                        float dropped = Body.Sweep(CollideGet, raised.x, raised.y, raised.z, HalfW, h, 1, -up);
                        raised.y += dropped;
                        Feet = raised; OnGround = true; _eye -= (up + dropped); // smooth the camera over the step
                        return;
                    }
                // Blocked moving down means landed.
                if (axis == 1 && d < 0) OnGround = true;
                if (axis != 1) _hitWall = true;
                Velocity[axis] = 0;
            }
            Feet = dest;
        }

        bool OnGroundNow(Vector3 p) => Supported(p);

        bool _hitWall;

        public bool Overlaps(int x, int y, int z)
        {
            var p = Feet;
            // The unit cell against the body's box; open bounds, so merely touching is no overlap.
            return x + 1 > p.x - HalfW && x < p.x + HalfW && z + 1 > p.z - HalfW && z < p.z + HalfW &&
                   y + 1 > p.y && y < p.y + Height;
        }
    }
}
