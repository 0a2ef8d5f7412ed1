// Stand-in for the Unity engine (Input System package: UnityEngine.InputSystem.InputControl and
// InputControl<TValue>): plain. A control has a name and child controls; a value control keeps the
// value the host sets and ReadValue returns it.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        private readonly List<InputControl> m_Children = new List<InputControl>();

        protected InputControl(string name)
        {
            this.name = name;
        }

        public string name { get; }

        // Walks a slash-separated path ("dpad/up") through the children by name; null when a part
        // is missing or the control found is not a TControl.
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            InputControl control = this;
            foreach (string part in path.Split('/'))
            {
                InputControl next = null;
                foreach (InputControl child in control.m_Children)
                {
                    if (string.Equals(child.name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                control = next;
            }
            return control as TControl;
        }

        // The host (or a device's constructor) builds the control tree with this.
        public TControl AddChild<TControl>(TControl child) where TControl : InputControl
        {
            m_Children.Add(child);
            return child;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name) : base(name)
        {
        }

        // The state the host sets.
        public TValue value { get; set; }

        public TValue ReadValue()
        {
            return value;
        }
    }
}
