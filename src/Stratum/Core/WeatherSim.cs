using System;

namespace Stratum.Core
{
    /// <summary>Clear spells between rain and storms. State and Left are set back from a saved world.</summary>
    public sealed class WeatherSim
    {
        readonly Random _r;
        public int State;               // 0 clear, 1 rain, 2 storm
        public float Left = 900f;       // seconds until it turns

        public WeatherSim(int seed) => _r = new Random(seed);

        public void Tick(float dt)
        {
            if ((Left -= dt) > 0) return;
            State = State != 0 ? 0 : _r.Next(4) == 0 ? 2 : 1;
            Left = State == 0 ? 600 + _r.Next(1200) : State == 1 ? 240 + _r.Next(600) : 180 + _r.Next(300);
        }
    }
}
