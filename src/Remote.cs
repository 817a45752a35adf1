using Medulla.RoutineX.Process;
using System;

namespace MedullaAdapter
{
    /// <summary>The manual controller: each operator input that the host hands on drives the cart.</summary>
    public class Remote : ManualController<DiverCartDefinition>
    {
        private DateTime _lastInputTime = DateTime.Now;

        public override void ManualInput(int mode, float x, float y, float frontDirection, float speed)
        {
            var now = DateTime.Now;
            cart.ManualControl((DiverCartDefinition.ManualControlMode)mode, x, y, frontDirection, speed,
                now - _lastInputTime);
            _lastInputTime = now;
        }
    }
}
