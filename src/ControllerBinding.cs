using System;
using UnityEngine;

namespace ZendeTra
{
    internal static class ControllerBinding
    {
        // Unity's friendly Xbox control names, in canonical display order.
        internal static readonly string[] Names =
        {
            "A", "B", "X", "Y", "LB", "RB", "LT", "RT",
            "Back", "Start", "LS", "RS",
            "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
            "LSUp", "LSDown", "LSLeft", "LSRight",
            "RSUp", "RSDown", "RSLeft", "RSRight", "Touchpad"
        };

        // The same buttons in InputSystem's joystick-relative form, index
        // aligned with Names.
        internal static readonly string[] Paths =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth",
            "leftShoulder", "rightShoulder", "leftTrigger", "rightTrigger",
            "select", "start", "leftStickPress", "rightStickPress",
            "dpad/up", "dpad/down", "dpad/left", "dpad/right",
            "leftStick/up", "leftStick/down", "leftStick/left", "leftStick/right",
            "rightStick/up", "rightStick/down", "rightStick/left", "rightStick/right",
            "touchpadButton"
        };

        // A control's bit in a mask, from a device-qualified control path
        // (e.g. "<Gamepad>/buttonSouth"); 0 when not a gamepad button we bind.
        internal static uint FromPath(string path)
        {
            if (path == null)
            {
                return 0;
            }

            // Only the text after the first slash is compared, so "<Gamepad>/dpad/up" yields
            // "dpad/up" and matches the nested Paths entry. A path with no slash never matches.
            int slash = path.IndexOf("/", StringComparison.Ordinal);
            if (slash < 0)
            {
                return 0;
            }

            string suffix = path.Substring(slash + 1);
            for (int index = 0; index < Paths.Length; index++)
            {
                if (suffix.Equals(Paths[index], StringComparison.OrdinalIgnoreCase))
                {
                    // The bit index is the position in Paths, which equals the position in Names.
                    // Masks from FromPath and TryParse therefore agree, and reordering either
                    // array changes the meaning of every saved mask.
                    return (uint)(1 << index);
                }
            }

            return 0;
        }

        // "Preset"/empty: inherit this button's preset assignment. "None":
        // explicitly unbound. Otherwise one or two (chord) control names,
        // "X + A" in Names order.
        internal static bool TryParse(string text, out bool inherit, out uint mask)
        {
            mask = 0;
            // Null, whitespace and "Preset" all mean inherit; the mask stays 0 and the parse still
            // succeeds.
            inherit = string.IsNullOrWhiteSpace(text) || text.Trim().Equals("Preset", StringComparison.OrdinalIgnoreCase);
            if (inherit || text.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // An empty side such as "A +" produces a blank token that matches no name, so the
            // whole parse fails.
            string[] tokens = text.Split(new[] { '+' });
            if (tokens.Length > 2)
            {
                return false;
            }

            foreach (string raw in tokens)
            {
                string token = raw.Trim();
                int bit = Array.FindIndex(Names, name => token.Equals(name, StringComparison.OrdinalIgnoreCase));
                // A repeated button, as in "A + A", is rejected instead of collapsing to a single
                // press. On failure the mask is cleared so callers never see a half-built value.
                if (bit < 0 || (mask & (1 << bit)) != 0)
                {
                    mask = 0;
                    return false;
                }

                mask |= (uint)(1 << bit);
            }

            return mask != 0;
        }

        internal static bool IsChord(uint mask)
        {
            // A power-of-two test: clearing the lowest set bit leaves something only when at least
            // two bits are set.
            return mask != 0 && (mask & (mask - 1)) != 0;
        }

        // Canonical order for display; "Unbound" when empty.
        internal static string Display(uint mask)
        {
            string result = "";
            for (int index = 0; index < Names.Length; index++)
            {
                if ((mask & (1 << index)) != 0)
                {
                    result += (result.Length == 0 ? "" : " + ") + Names[index];
                }
            }

            return result.Length == 0 ? "Unbound" : result;
        }
    }

    // Joins simultaneous presses of declared two-button chords into a combo.
    // A member of a chord is delayed until its chord window elapses or a
    // member releases, so it fires at most once either way. Buttons that are
    // not bound into any chord pass through without delay.
    internal sealed class ControllerChordState
    {
        // The presses to pass on this tick: committed held controls plus
        // uncommitted ones that were just released.
        internal uint Singles { get; private set; }

        private readonly float[] _pressedAt = new float[32];
        private uint _previous;
        private uint _committed;
        private uint _consumed;
        // Bits already held at the last Reset; ignored until released.
        private uint _blocked;
        private readonly uint[] _active = new uint[256];
        private readonly bool[] _activeHeld = new bool[256];
        private int _activeCount;

        internal void Reset(uint held)
        {
            _previous = held;
            _committed = _consumed = Singles = 0;
            _blocked = held;
            _activeCount = 0;
        }

        internal bool IsChordActive(uint chord)
        {
            for (int index = 0; index < _activeCount; index++)
            {
                if (_active[index] == chord && _activeHeld[index])
                {
                    return true;
                }
            }

            return false;
        }

        // Held: this frame's full pressed-control bitmask.
        internal void Step(uint held, float now, float window, uint[] chords, int chordCount)
        {
            // The order matters. Blocked bits that have been released are cleared first, so a
            // button held through Reset only counts again after a fresh press.
            uint wasBlocked = _blocked;
            _blocked &= held;
            uint newlyHeld = held & ~_previous & ~_blocked;
            // Controls released this tick that never committed, never joined a chord and were not
            // blocked. They still fire once, as a tap shorter than the chord window.
            uint displaced = _previous & ~held & ~(_consumed | _committed | wasBlocked);
            _committed &= held;
            _consumed = 0;
            for (int bit = 0; bit < 32; bit++)
            {
                if ((newlyHeld & (1u << bit)) != 0)
                {
                    _pressedAt[bit] = now;
                }
            }

            // Active chords fire once per completed press of their exact
            // pair; the surviving member turning up later is swallowed.
            for (int index = _activeCount - 1; index >= 0; index--)
            {
                // The chord is dropped only once both of its members are released. While one
                // member is still held, the pair stays consumed and is not passed on as a single
                // press.
                if ((held & _active[index]) == 0)
                {
                    _active[index] = _active[--_activeCount];
                    _activeHeld[index] = _activeHeld[_activeCount];
                    continue;
                }

                // Once cleared, this never turns true again for the same entry. Releasing one
                // member ends IsChordActive even if that member is pressed again.
                _activeHeld[index] &= (held & _active[index]) == _active[index];
                _consumed |= _active[index];
            }

            uint pending = 0;
            for (int index = 0; index < chordCount; index++)
            {
                uint chord = chords[index];
                // Every member of every declared chord is pending, including chords skipped below,
                // so those buttons wait out the window before committing as singles.
                pending |= chord;
                if ((held & chord) != chord || (chord & (_blocked | _committed | _consumed)) != 0)
                {
                    continue;
                }

                // The pair's age is measured from its earlier press. For example, A pressed at
                // 1.00 and B at 1.08 with a window of 0.1 gives an age of 0.08, so the chord
                // fires; B at 1.15 would give 0.15 and it would not.
                float pairStart = now;
                for (int bit = 0; bit < 32; bit++)
                {
                    if ((chord & (1u << bit)) != 0)
                    {
                        pairStart = Math.Min(pairStart, _pressedAt[bit]);
                    }
                }

                if (now - pairStart > window)
                {
                    continue;
                }

                // A full table cannot track another combo without corrupting
                // the live ones; fall back to plain presses for the rest.
                if (_activeCount == _active.Length)
                {
                    break;
                }

                _active[_activeCount] = chord;
                _activeHeld[_activeCount++] = true;
                _consumed |= chord;
            }

            uint eligible = held & ~(_blocked | _consumed);
            for (int bit = 0; bit < 32; bit++)
            {
                uint control = 1u << bit;
                if ((eligible & control) == 0)
                {
                    continue;
                }

                // Buttons outside every chord commit at once. Chord members commit only after
                // being held for the full window without the chord forming.
                if ((pending & control) == 0 || now - _pressedAt[bit] >= window)
                {
                    _committed |= control;
                }
            }

            Singles = _committed | displaced;
            _previous = held;
        }
    }
}
