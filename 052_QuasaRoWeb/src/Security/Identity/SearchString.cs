using System;

namespace QuasaRo.Web.Security.Identity
{
    /// <summary>
    /// A search text with '*' wildcards: "ann*" starts with, "*ann" ends with, "*ann*" contains,
    /// "ann" equals. Matching ignores case.
    /// </summary>
    public class SearchString
    {
        public SearchString(string text)
        {
            var value = (text ?? string.Empty).Trim();
            var starts = value.EndsWith("*");
            var ends = value.StartsWith("*");
            value = value.Trim('*').Trim();

            Value = value;
            if (starts && ends)
            {
                Evaluator = StringEvaluator.Contains;
            }
            else if (starts)
            {
                Evaluator = StringEvaluator.StartsWith;
            }
            else if (ends)
            {
                Evaluator = StringEvaluator.EndsWith;
            }
            else
            {
                Evaluator = StringEvaluator.Equals;
            }
        }

        public string Value { get; }

        public StringEvaluator Evaluator { get; }

        public bool IsMatch(string s)
        {
            if (s == null)
            {
                return false;
            }

            switch (Evaluator)
            {
                case StringEvaluator.StartsWith:
                    return s.StartsWith(Value, StringComparison.CurrentCultureIgnoreCase);
                case StringEvaluator.EndsWith:
                    return s.EndsWith(Value, StringComparison.CurrentCultureIgnoreCase);
                case StringEvaluator.Contains:
                    return s.IndexOf(Value, StringComparison.CurrentCultureIgnoreCase) >= 0;
                default:
                    return string.Equals(s, Value, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>
        /// A predicate that matches an item by the text the selector takes from it.
        /// </summary>
        public Func<T, bool> Filter<T>(Func<T, string> selector)
        {
            return item => IsMatch(selector(item));
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
