/*
 * Holds an optional value with an explicit presence flag, so a value can be marked absent even
 * when T is a value type. Setting operator true and false to hasValue lets an Option be used
 * directly as a condition, for example if (material.shininess).
 */
using System;

namespace Caldedor.Utils
{
    public class Option<T>
    {
        private T data;

        public bool hasValue { get; private set; }

        public Option() : base()
        {
            hasValue = false;
        }

        public Option(T value) : base()
        {
            data = value;
            hasValue = true;
        }

        public T value
        {
            get
            {
                if (!hasValue)
                    throw new System.InvalidOperationException("Option does not hold any value");

                return data;
            }
        }

        /// <summary>
        /// Wraps any T as present, including a null reference, so hasValue reports whether a value
        /// was assigned, not whether it is non-null.
        /// </summary>
        public static implicit operator Option<T>(T value)
        {
            return new Option<T>(value);
        }

        public static bool operator true(Option<T> option_value)
        {
            return option_value.hasValue;
        }

        public static bool operator false(Option<T> option_value)
        {
            return !option_value.hasValue;
        }
    }
}
