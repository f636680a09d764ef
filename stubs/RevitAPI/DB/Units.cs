// Заглушка Revit API (RevitAPI.dll): единицы измерения; внутренние единицы Revit - футы и радианы.
namespace Autodesk.Revit.DB
{
    using System;

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;

        public string TypeId { get; }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.TypeId == b?.TypeId;

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;

        public override bool Equals(object obj) => obj is ForgeTypeId other && Equals(other);

        public override int GetHashCode() => TypeId?.GetHashCode() ?? 0;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters");

        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters");

        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet");
    }

    public static class SpecTypeId
    {
        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec.aec:bool");
        }
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitsPerInternal(unitTypeId);

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitsPerInternal(unitTypeId);

        private static double UnitsPerInternal(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.Millimeters)
                return 304.8;
            if (unitTypeId == UnitTypeId.Meters)
                return 0.3048;
            // Every unit other than millimeters and meters is treated as feet and passes
            // unchanged, while Revit converts each unit it defines, such as inches; 1000 mm gives
            // 1000 / 304.8 ≈ 3.28 ft here.
            return 1;
        }
    }

    public class Definition
    {
        public Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType;
        }

        public string Name { get; }

        private ForgeTypeId DataType { get; }

        public ForgeTypeId GetDataType() => DataType;
    }

    public class ParameterElement : Element
    {
        public Definition Definition { get; set; }

        public Definition GetDefinition() => Definition;
    }

    public class Phase : Element
    {
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public double DistanceTo(XYZ other) =>
            Math.Sqrt(((X - other.X) * (X - other.X)) + ((Y - other.Y) * (Y - other.Y)) + ((Z - other.Z) * (Z - other.Z)));
    }

    /// <summary>Сравнение имен, как в Revit: числа в именах сравниваются как числа, регистр не учитывается</summary>
    public static class NamingUtils
    {
        public static int CompareNames(string nameA, string nameB)
        {
            int i = 0, j = 0;
            while (i < nameA.Length && j < nameB.Length)
            {
                if (char.IsDigit(nameA[i]) && char.IsDigit(nameB[j]))
                {
                    var startA = i;
                    var startB = j;
                    while (i < nameA.Length && char.IsDigit(nameA[i]))
                        i++;
                    while (j < nameB.Length && char.IsDigit(nameB[j]))
                        j++;
                    var result = decimal.Parse(nameA.Substring(startA, i - startA)).CompareTo(decimal.Parse(nameB.Substring(startB, j - startB)));
                    if (result != 0)
                        return result;
                }
                else
                {
                    var result = char.ToUpperInvariant(nameA[i]).CompareTo(char.ToUpperInvariant(nameB[j]));
                    if (result != 0)
                        return result;
                    i++;
                    j++;
                }
            }

            return (nameA.Length - i).CompareTo(nameB.Length - j);
        }
    }

    public enum SortingOrder
    {
        Ascending = 0,
        Descending = 1,
    }

    /// <summary>Организация диспетчера проекта: параметр и порядок сортировки</summary>
    public class BrowserOrganization : Element
    {
        public ElementId SortingParameterId { get; set; } = ElementId.InvalidElementId;

        public SortingOrder SortingOrder { get; set; }
    }

    public class FolderItemInfo
    {
        public FolderItemInfo(ElementId elementId, string name)
        {
            ElementId = elementId;
            Name = name;
        }

        public ElementId ElementId { get; }

        public string Name { get; }
    }
}
