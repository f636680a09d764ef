// Заглушка Revit API (RevitAPI.dll): категории и параметры элементов в памяти.
namespace Autodesk.Revit.DB
{
    using System.Collections;
    using System.Collections.Generic;

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Ceilings = -2000038,
        OST_Roofs = -2000035,
        OST_Stairs = -2000120,
        OST_BuildingPad = -2000088,
        OST_StructuralColumns = -2001330,
        OST_StructuralFraming = -2001320,
        OST_StructuralFoundation = -2001300,
        OST_StructuralTruss = -2001336,
        OST_MechanicalEquipment = -2001140,
        OST_ElectricalEquipment = -2001040,
        OST_PlumbingFixtures = -2001160,
        OST_CableTray = -2008130,
        OST_Conduit = -2008132,
        OST_Wire = -2008039,
        OST_DuctInsulations = -2008123,
        OST_PipeInsulations = -2008122,
        OST_CurtaSystemCutCurves = -2000157,
        OST_Schedules = -2000573,
        OST_Views = -2000279,
        OST_Viewers = -2000278,
        OST_VolumeOfInterest = -2006000,
    }

    public enum CategoryType
    {
        Invalid = 0,
        Model = 1,
        Annotation = 2,
        Internal = 3,
        AnalyticalModel = 4,
    }

    public class Category
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;

        public string Name { get; set; }

        public BuiltInCategory BuiltInCategory { get; set; } = BuiltInCategory.INVALID;

        public CategoryType CategoryType { get; set; } = CategoryType.Model;

        public bool AllowsBoundParameters { get; set; } = true;

        public CategoryNameMap SubCategories { get; } = new CategoryNameMap();

        /// <summary>Категория документа по встроенной категории</summary>
        public static Category GetCategory(Document document, BuiltInCategory builtInCategory) =>
            document.Settings.Categories.Find(c => c.BuiltInCategory == builtInCategory);
    }

    /// <summary>Подкатегории по именам</summary>
    public class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> _categories = new List<Category>();

        public bool IsEmpty => _categories.Count == 0;

        public int Size => _categories.Count;

        /// <summary>Добавить подкатегорию (только для заглушки)</summary>
        public void Insert(Category category) => _categories.Add(category);

        public IEnumerator GetEnumerator() => _categories.GetEnumerator();
    }

    /// <summary>Подписи встроенных категорий: в заглушке - имя категории без префикса OST_</summary>
    public static class LabelUtils
    {
        public static string GetLabelFor(BuiltInCategory builtInCategory) =>
            System.Enum.IsDefined(typeof(BuiltInCategory), builtInCategory) ? builtInCategory.ToString().Replace("OST_", string.Empty) : string.Empty;
    }

    public class Settings
    {
        /// <summary>Категории документа</summary>
        public List<Category> Categories { get; } = new List<Category>();
    }

    public enum StorageType
    {
        None = 0,
        Integer = 1,
        Double = 2,
        String = 3,
        ElementId = 4,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ELEM_FAMILY_AND_TYPE_PARAM = -1002052,
        ELEM_FAMILY_PARAM = -1002051,
        ELEM_TYPE_PARAM = -1002050,
        ELEM_PARTITION_PARAM = -1002067,
        FAMILY_LEVEL_PARAM = -1001352,
        SCHEDULE_LEVEL_PARAM = -1001353,
        PHASE_SEQUENCE_NUMBER = -1012101,
        PLAN_VIEW_LEVEL = -1005118,
        VIEWER_VOLUME_OF_INTEREST_CROP = -1006960,
        VIEW_FAMILY = -1005109,
        VIEW_FAMILY_AND_TYPE = -1005107,
        VIEW_FAMILY_AND_TYPE_SCHEDULES = -1005158,
        VIEW_FAMILY_SCHEDULES = -1005159,
        VIEW_TYPE_SCHEDULES = -1005160,
    }

    /// <summary>Параметр элемента: значение одного из типов хранения</summary>
    public class Parameter
    {
        private object _value;

        public Parameter(string name, StorageType storageType, object value = null)
        {
            Name = name;
            StorageType = storageType;
            _value = value;
        }

        public string Name { get; }

        public StorageType StorageType { get; }

        public Definition Definition { get; set; }

        /// <summary>Единицы значения (только для заглушки задаются напрямую)</summary>
        public ForgeTypeId UnitTypeId { get; set; } = Autodesk.Revit.DB.UnitTypeId.Feet;

        public ForgeTypeId GetUnitTypeId() => UnitTypeId;

        public bool HasValue => _value != null;

        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public string AsString() => _value as string;

        public int AsInteger() => _value is int i ? i : 0;

        public double AsDouble() => _value is double d ? d : 0;

        /// <summary>
        /// Real Revit formats the value with the document's display units; this stub gives plain
        /// ToString output with no units, and null when no value is set.
        /// </summary>
        public string AsValueString() => _value?.ToString();

        public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

        public bool Set(string value) => SetValue(StorageType.String, value);

        public bool Set(int value) => SetValue(StorageType.Integer, value);

        public bool Set(double value) => SetValue(StorageType.Double, value);

        /// <summary>
        /// Only the storage type is checked here: the value is stored with no open transaction and
        /// no read-only check, whereas real Revit throws when a parameter is changed outside a
        /// transaction.
        /// </summary>
        private bool SetValue(StorageType storageType, object value)
        {
            if (storageType != StorageType)
                return false;
            _value = value;
            return true;
        }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Цвет Revit (RGB)</summary>
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }

        public byte Green { get; }

        public byte Blue { get; }
    }
}
