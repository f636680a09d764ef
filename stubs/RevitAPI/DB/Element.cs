// Заглушка Revit API (RevitAPI.dll): элементы модели в памяти.
namespace Autodesk.Revit.DB
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) => Value = id;

        public long Value { get; }

        public static bool operator ==(ElementId a, ElementId b) => a?.Value == b?.Value;

        public static bool operator !=(ElementId a, ElementId b) => !(a == b);

        public bool Equals(ElementId other) => other is not null && other.Value == Value;

        public override bool Equals(object obj) => obj is ElementId other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public int CompareTo(ElementId other) => Value.CompareTo(other.Value);

        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public Document Document { get; internal set; }

        public virtual string Name { get; set; } = string.Empty;

        /// <summary>Тип элемента (только для заглушки задается напрямую)</summary>
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetTypeId() => TypeId;

        public Category Category { get; set; }

        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;

        public ElementId GroupId { get; set; } = ElementId.InvalidElementId;

        public ElementId AssemblyInstanceId { get; set; } = ElementId.InvalidElementId;

        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Параметры элемента (только для заглушки задаются напрямую)</summary>
        public Dictionary<BuiltInParameter, Parameter> BuiltInParameters { get; } = new Dictionary<BuiltInParameter, Parameter>();

        /// <summary>Зависимые элементы (только для заглушки задаются напрямую)</summary>
        public List<ElementId> DependentElementIds { get; } = new List<ElementId>();

        /// <summary>Параметры элемента по определению (только для заглушки задаются напрямую)</summary>
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        public Parameter get_Parameter(BuiltInParameter parameter) => BuiltInParameters.TryGetValue(parameter, out var value) ? value : null;

        public Parameter get_Parameter(Definition definition) => Parameters.Find(p => p.Definition == definition);

        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            DependentElementIds.Where(id => filter == null || filter.PassesFilter(Document.GetElement(id))).ToList();
    }

    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory _category;

        public ElementCategoryFilter(BuiltInCategory category) => _category = category;

        public override bool PassesFilter(Element element) => element?.Category?.BuiltInCategory == _category;
    }

    public class ElementOwnerViewFilter : ElementFilter
    {
        private readonly ElementId _viewId;

        public ElementOwnerViewFilter(ElementId viewId) => _viewId = viewId;

        public override bool PassesFilter(Element element) => element?.OwnerViewId == _viewId;
    }

    public class ElementType : Element
    {
    }

    /// <summary>Отбор элементов документа</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document) => _elements = document.Elements;

        /// <summary>Элементы вида: элементы модели и принадлежащие виду</summary>
        public FilteredElementCollector(Document document, ElementId viewId) =>
            _elements = document.Elements.Where(e => e.OwnerViewId == viewId || e.OwnerViewId == ElementId.InvalidElementId).ToList();

        /// <summary>
        /// Any type is matched by IsInstanceOfType, including derived classes such as Room that a
        /// real class filter rejects.
        /// </summary>
        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _elements = _elements.Where(filter.PassesFilter).ToList();
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => e is not ElementType).ToList();
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType()
        {
            _elements = _elements.Where(e => e is ElementType).ToList();
            return this;
        }

        /// <summary>
        /// Enumeration works with no filter applied, yielding every element of the document; a real
        /// collector throws until at least one filter is set.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RevitLinkType : ElementType
    {
        /// <summary>Загружена ли связь (только для заглушки задается напрямую)</summary>
        public bool Loaded { get; set; }

        /// <summary>Путь к файлу связи локальный (только для заглушки задается напрямую)</summary>
        public bool IsLocalPath { get; set; } = true;

        public static bool IsLoaded(Document document, ElementId typeId) => document.GetElement(typeId) is RevitLinkType { Loaded: true };

        public bool IsFromLocalPath() => IsLocalPath;

        public void Reload() => Loaded = true;

        /// <summary>
        /// The saveCoordinates argument is ignored and the flag simply turns off; Reload likewise
        /// only sets the flag.
        /// </summary>
        public void Unload(object saveCoordinates) => Loaded = false;
    }

    public class RevitLinkInstance : Element
    {
        /// <summary>Документ связи (только для заглушки задается напрямую)</summary>
        public Document LinkDocument { get; set; }

        public Document GetLinkDocument() => LinkDocument;
    }
}
