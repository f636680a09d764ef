/*
 * Sort key that orders entries by whether they hold a value, then by an optional number, then by
 * text and detail through a caller-supplied string comparer. Null text or detail is stored as
 * empty, so the comparer never receives null.
 */
namespace RenbeRia.Utils.Internal
{
    internal sealed class BrowserSortKey
    {
        internal BrowserSortKey(string text, double? number = null, string detail = null, bool hasValue = true)
        {
            Text = text ?? string.Empty;
            Number = number;
            Detail = detail ?? string.Empty;
            HasValue = hasValue;
        }

        internal string Text { get; }

        internal double? Number { get; }

        internal string Detail { get; }

        internal bool HasValue { get; }

        internal int CompareTo(BrowserSortKey other, System.Collections.Generic.IComparer<string> names)
        {
            // The operands are swapped, so keys with HasValue true sort first, because false
            // compares below true.
            var result = other.HasValue.CompareTo(HasValue);
            if (result != 0)
                return result;

            // The operands are not swapped, so a key without a Number sorts before a numbered one:
            // (null) comes before (3.0).
            result = Number.HasValue.CompareTo(other.Number.HasValue);
            if (result != 0)
                return result;

            if (Number.HasValue && other.Number.HasValue)
            {
                result = Number.Value.CompareTo(other.Number.Value);
                if (result != 0)
                    return result;
            }

            result = names.Compare(Text, other.Text);
            return result != 0 ? result : names.Compare(Detail, other.Detail);
        }
    }
}
