// Замена ModPlusAPI (платформа ModPlus): порядковое сравнение строк для сортировки списков.
namespace ModPlusAPI.IO
{
    using System.Collections.Generic;

    public class OrdinalStringComparer : IComparer<string>
    {
        public int Compare(string x, string y) => string.CompareOrdinal(x, y);
    }
}
