// Stand-in for the ConditionalConfigSync library: working, a value (not a setting) that the source of truth hands to
// the other side, with its change event.
using System;
using System.Collections.Generic;

namespace ConditionalConfigSync
{
    public abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConditionalConfigSync configSync, string identifier, Type type, int priority)
        {
            ConfigSync = configSync ?? throw new ArgumentNullException(nameof(configSync));
            Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
            Type = type;
            Priority = priority;
        }

        public ConditionalConfigSync ConfigSync { get; }

        public string Identifier { get; }

        public Type Type { get; }

        public int Priority { get; }

        public event Action ValueChanged;

        internal abstract object BoxedValue { get; set; }

        protected void OnValueChanged()
        {
            ValueChanged?.Invoke();
            ConfigSync.OnCustomValueChanged(this);
        }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private readonly IEqualityComparer<T> _comparer;

        private T _value;

        public CustomSyncedValue(ConditionalConfigSync configSync, string identifier, T value = default, int priority = 0, IEqualityComparer<T> comparer = null)
            : base(configSync, identifier, typeof(T), priority)
        {
            _comparer = comparer ?? EqualityComparer<T>.Default;
            _value = value;
            configSync.AddCustomValue(this);
        }

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_comparer.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                OnValueChanged();
            }
        }

        internal override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }

        public void AssignLocalValueIfChanged(T value)
        {
            if (!_comparer.Equals(_value, value))
            {
                Value = value;
            }
        }
    }
}
