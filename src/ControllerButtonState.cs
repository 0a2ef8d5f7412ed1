namespace ZendeTra
{
    // A button's edge state, tracked separately for the per-frame pass and
    // the fixed-step pass so each of them sees every press and release once.
    internal sealed class ControllerButtonState
    {
        internal bool Held;
        internal float PressedTimer;
        // PressedTimer as it stood at the last release.
        internal float LastPressedTimer;
        private int _pendingDown;
        private int _pendingUp;
        private bool _down;
        private bool _up;
        private bool _downFixed;
        private bool _upFixed;
        private readonly float _repeatDelay;
        private readonly float _repeatInterval;

        internal ControllerButtonState(float repeatDelay = 0f, float repeatInterval = 0f)
        {
            _repeatDelay = repeatDelay;
            _repeatInterval = repeatInterval;
        }

        // Record a change; both passes see it on their next tick.
        internal void Set(bool held)
        {
            if (Held == held)
            {
                return;
            }

            Held = held;
            if (held)
            {
                // Bit 1 is the per-frame pass and bit 2 the fixed-step pass. Setting both lets
                // each pass consume the edge independently, even when several physics ticks or
                // none occur between frames.
                _pendingDown |= 3;
                PressedTimer = 0f;
            }
            else
            {
                _pendingUp |= 3;
                // The timer is saved before it is zeroed so the length of the finished hold can be
                // read after release.
                LastPressedTimer = PressedTimer;
                PressedTimer = 0f;
            }
        }

        // Once per game frame (fixedStep false) and once per physics tick
        // (fixedStep true).
        internal void Tick(bool fixedStep, float dt)
        {
            // The hold timer advances only on the per-frame pass.
            if (!fixedStep && Held)
            {
                PressedTimer += dt;

                // Auto-repeat: raise the press again once the hold passes
                // the repeat delay.
                if (_repeatDelay > 0f && _repeatInterval > 0f && PressedTimer > _repeatDelay)
                {
                    _pendingDown |= 3;
                    // Subtracting the interval rather than zeroing keeps the cadence. For example,
                    // with delay 0.5 and interval 0.1 the press repeats roughly every 0.1 s after
                    // the first 0.5 s.
                    PressedTimer -= _repeatInterval;
                }
            }

            int bit = fixedStep ? 2 : 1;
            if (fixedStep)
            {
                // Each pass overwrites its own flags every tick, so an edge reads true for exactly
                // one tick of that pass.
                _downFixed = (_pendingDown & bit) != 0;
                _upFixed = (_pendingUp & bit) != 0;
            }
            else
            {
                _down = (_pendingDown & bit) != 0;
                _up = (_pendingUp & bit) != 0;
            }

            _pendingDown &= ~bit;
            _pendingUp &= ~bit;
        }

        // kind: 0 current state, 1 pressed this pass, 2 released this pass.
        internal bool Read(int kind, bool fixedStep)
        {
            switch (kind)
            {
                case 2:
                    return fixedStep ? _upFixed : _up;
                case 1:
                    return fixedStep ? _downFixed : _down;
                default:
                    // Also true when the button was pressed and released before this pass ticked,
                    // so a very short tap is still seen as held once.
                    return Held ? true : (fixedStep ? _downFixed : _down);
            }
        }

        internal void Reset()
        {
            Held = _down = _up = _downFixed = _upFixed = false;
            _pendingDown = _pendingUp = 0;
            PressedTimer = LastPressedTimer = 0f;
        }
    }
}
