// Stands in for the game library's observable value (Diz.Binding.BindableState<T>): holds a value and tells listeners
// when it changes.
using System;

namespace Diz.Binding
{
    public class BindableState<T>
    {
        private readonly Func<T, T, bool> _equals;
        private T _value;

        public BindableState(T initialValue, Func<T, T, bool> equals = null)
        {
            _value = initialValue;
            _equals = equals;
        }

        public event Action<T> Changed;

        public T Value
        {
            get => _value;
            set
            {
                bool same = _equals != null ? _equals(_value, value) : Equals(_value, value);
                if (same) return;
                _value = value;
                Changed?.Invoke(value);
            }
        }
    }
}
