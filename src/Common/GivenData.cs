/*
 * Collects validation rules for one value and returns the messages of the rules it breaks.
 * Validate wraps the value in a GivenDataContext, whose first When creates the GivenData that
 * later When calls extend. Do runs each predicate against the value and returns the message of
 * each one that holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace br.ixvanor.produto.mensagens.consumidor.Common
{
    public class GivenData<T>
    {
        private readonly T _value;
        readonly IDictionary<Predicate<T>, Func<T, string>> conditions = new Dictionary<Predicate<T>, Func<T, string>>();
        public GivenData(T _value)
        {
            this._value = _value;
        }
        public static GivenDataContext<T> Validate(T value)
        {
            return new GivenDataContext<T>(value);
        }
        public GivenData<T> When(Predicate<T> condition, Func<T, string> result)
        {
            // Rules are keyed by the predicate delegate, so adding the same delegate instance
            // twice throws.
            conditions.Add(condition, result);
            return this;
        }
        public IList<string> Do()
        {
            return conditions.Where(c => c.Key(this._value)).Select(c => c.Value(this._value)).ToList();
        }
    }
    public class GivenDataContext<T>
    {
        private readonly T _value;
        internal GivenDataContext(T value)
        {
            this._value = value;
        }
        public GivenData<T> When(Predicate<T> condition, Func<T, string> result)
        {
            var gd = new GivenData<T>(this._value);
            return gd.When(condition, result);
        }
    }
}
