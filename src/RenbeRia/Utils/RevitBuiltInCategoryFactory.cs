/*
 * Builds lists of RevitBuiltInCategory from the categories of the active document's settings,
 * sorted by display name with an ordinal comparer. GetCategoriesIEnumerable is the shared source.
 * It keeps categories whose ids pass IsNegative and have a display name. It attaches qualifying
 * subcategories and yields a parent when the parent or any of its subcategories qualifies, then
 * appends fixed extra categories. The bindable flag limits results to categories that allow bound
 * parameters. The second flag adds fixed ids even when they would not qualify. The host-object
 * list comes from a fixed set instead and is cached per factory instance.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ModPlusAPI.IO;
using RenbeRia.Models;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Класс, имеющий методы для получения категорий, основанных на классе <see cref="RenbeRia.Models.RevitBuiltInCategory"/>
    /// </summary>
    public class RevitBuiltInCategoryFactory
    {
        /// <summary>
        /// Fixed category id accepted as a category or subcategory only when
        /// includeAdditionalNotBindableCategories is true, even if IsValidCategory rejects it.
        /// </summary>
        private readonly List<BuiltInCategory> _additionalIncludeCategories = new()
        {
            (BuiltInCategory)(-2000066)
        };

        /// <summary>
        /// Null until GetHostObjectsRevitBuiltInCategories first runs, then holds its sorted
        /// result.
        /// </summary>
        private List<RevitBuiltInCategory>? _hostObjectsRevitBuiltInCategories;

        /// <summary>
        /// Получить список встроенных категорий Revit
        /// </summary>
        public List<RevitBuiltInCategory> GetRevitBuiltInCategories()
        {
            // Passes no bindable filter but includes the additional ids, so this is the broadest
            // list. Distinct relies on RevitBuiltInCategory equality.
            return GetCategoriesIEnumerable(
                    ModPlus.UiApplication.ActiveUIDocument.Document, false, true)
                .Distinct()
                .OrderBy(c => c.DisplayName, new OrdinalStringComparer())
                .ToList();
        }

        /// <summary>
        /// Получить список встроенных категорий Revit, которым можно назначить ОТ и Парметры
        /// </summary>
        public List<RevitBuiltInCategory> GetBindableRevitBuiltInCategories()
        {
            // Restricts to categories that allow bound parameters and leaves out the additional
            // ids.
            return GetCategoriesIEnumerable(
                    ModPlus.UiApplication.ActiveUIDocument.Document, true, false)
                .Distinct()
                .OrderBy(c => c.DisplayName, new OrdinalStringComparer())
                .ToList();
        }

        /// <summary>
        /// Получить список встроенных категорий Revit
        /// </summary>
        [System.Obsolete("Использовать GetRevitBuiltInCategories() или GetBindableRevitBuiltInCategories()")]
        // ReSharper disable once UnusedMember.Global
        // ReSharper disable once UnusedParameter.Global
        public List<RevitBuiltInCategory> GetRevitBuiltInCategories(bool showCategoriesThatAllowBoundParameters,
            bool showCategoriesOfTypeModel, bool showCategoriesOfTypeAnalyticModel,
            bool showCategoriesOfTypeAnnotation, bool includeLineCategories)
        {
            // Only the first argument reaches the query; the other four flags have no effect on
            // the result.
            return GetCategoriesIEnumerable(
                    ModPlus.UiApplication.ActiveUIDocument.Document, 
                    showCategoriesThatAllowBoundParameters, false)
                .Distinct()
                .OrderBy(c => c.DisplayName, new OrdinalStringComparer())
                .ToList();
        }

        /// <summary>
        /// Получить список стандартных для Revit хост-объектов
        /// </summary>
        public List<RevitBuiltInCategory> GetHostObjectsRevitBuiltInCategories()
        {
            // After the first call the same list object is returned each time, without rereading
            // any document.
            if (_hostObjectsRevitBuiltInCategories is { })
                return _hostObjectsRevitBuiltInCategories;

            var result = new List<RevitBuiltInCategory>();
            foreach (var builtInCategory in GetHostCategories())
            {
                var conv = new RevitBuiltInCategory(builtInCategory);
                // A category whose display name is null or empty is dropped.
                if (string.IsNullOrEmpty(conv.DisplayName))
                    continue;

                result.Add(conv);
            }

            _hostObjectsRevitBuiltInCategories = result
                .OrderBy(c => c.DisplayName, new OrdinalStringComparer())
                .ToList();
            return _hostObjectsRevitBuiltInCategories;
        }

        /// <summary>
        /// Получить список встроенных объектов по отображаемому имени
        /// </summary>
        /// <param name="displayNames">Отображаемые имена</param>
        /// <returns></returns>
        public IEnumerable<BuiltInCategory> GetBuiltInCategoriesByDisplayName(IList<string> displayNames)
        {
            // Every call rebuilds the full category list from the active document. Only top-level
            // categories are matched, by exact display name; subcategories are not searched.
            foreach (var category in GetRevitBuiltInCategories())
            {
                if (displayNames.Contains(category.DisplayName))
                    yield return category.SourceBuiltInCategory;
            }
        }

        /// <summary>
        /// Fixed, ordered set of host categories, some given only as raw numeric ids; no document
        /// is consulted.
        /// </summary>
        private IEnumerable<BuiltInCategory> GetHostCategories()
        {
            yield return BuiltInCategory.OST_Ceilings; // Потолки
            yield return BuiltInCategory.OST_Floors; // Перекрытия
            yield return BuiltInCategory.OST_BuildingPad; // Площадки
            yield return (BuiltInCategory)(-2000173);
            yield return (BuiltInCategory)(-2000090);
            yield return (BuiltInCategory)(-2001390);
            yield return (BuiltInCategory)(-2001391);
            yield return (BuiltInCategory)(-2001392);
            yield return BuiltInCategory.OST_CableTray; // Кабельные лотки
            yield return BuiltInCategory.OST_Conduit; // Короба
            yield return BuiltInCategory.OST_Wire; // Провода
            yield return BuiltInCategory.OST_DuctInsulations; // Изоляция воздуховодов
            yield return BuiltInCategory.OST_PipeInsulations; // Изоляция труб
            yield return BuiltInCategory.OST_MechanicalEquipment; // Оборудование
            yield return BuiltInCategory.OST_PlumbingFixtures; // Сантехнические приборы
            yield return BuiltInCategory.OST_Roofs; // Крыши
            yield return BuiltInCategory.OST_Walls; // Стены
            yield return BuiltInCategory.OST_StructuralFoundation; // Несущие фундаменты
            yield return BuiltInCategory.OST_StructuralColumns; // Несущие колонны
            yield return BuiltInCategory.OST_StructuralFraming; // Каркас несущий
            yield return BuiltInCategory.OST_StructuralTruss; // Фермы
            yield return BuiltInCategory.OST_ElectricalEquipment; // Электрооборудование
            yield return BuiltInCategory.OST_Stairs; // Лестницы
        }

        private IEnumerable<RevitBuiltInCategory> GetCategoriesIEnumerable(Document doc,
            bool onlyAllowsBoundParameters, bool includeAdditionalNotBindableCategories)
        {
            // Only categories whose ids pass IsNegative are read, so both the parent and its
            // subcategories can be converted with ToBuiltInCategory.
            foreach (var cat in doc.Settings.Categories.OfType<Category>()
                         .Where(c => c.Id.IsNegative()))
            {
                var builtInCategory = new RevitBuiltInCategory(cat.Id.ToBuiltInCategory());
                if (string.IsNullOrEmpty(builtInCategory.DisplayName))
                    continue;

                // A subcategory is attached when it passes IsValidCategory, or when the flag is
                // set and its id is in _additionalIncludeCategories. `&&` binds tighter than `||`
                // here.
                foreach (var subCat in cat.SubCategories.OfType<Category>()
                             .Where(c => c.Id.IsNegative()))
                {
                    if (IsValidCategory(subCat, onlyAllowsBoundParameters)
                        || includeAdditionalNotBindableCategories && subCat.Id.IsAnyOf(_additionalIncludeCategories))
                    {
                        builtInCategory.AddSubCategory(new RevitBuiltInCategory(subCat.Id.ToBuiltInCategory()));
                    }
                }

                // Stairs always receive one fixed extra subcategory, added only if an equal one is
                // not already attached, so it is never duplicated.
                if (builtInCategory.SourceBuiltInCategory == BuiltInCategory.OST_Stairs)
                {
                    var stairsSubCategory =
                        new RevitBuiltInCategory((BuiltInCategory)(-2000123));
                    if (!builtInCategory.SubCategories.Contains(stairsSubCategory))
                        builtInCategory.AddSubCategory(stairsSubCategory);
                }

                // A parent is yielded if any subcategory was attached, even when the parent itself
                // fails IsValidCategory; otherwise it needs its own validity or the flag with a
                // listed id.
                if (builtInCategory.SubCategories.Any()
                    || IsValidCategory(cat, onlyAllowsBoundParameters)
                    || includeAdditionalNotBindableCategories && cat.Id.IsAnyOf(_additionalIncludeCategories))
                    yield return builtInCategory; // Получаем категории с подкатегориями
            }

            // Yielded after the loop on every call regardless of flags, so both public lists
            // contain this category.
            yield return new RevitBuiltInCategory((BuiltInCategory)(-2008149));

            // These two fixed ids appear only in the broad list requested with the
            // additional-categories flag.
            if (includeAdditionalNotBindableCategories)
            {
                yield return new RevitBuiltInCategory((BuiltInCategory)(-2000278));
                yield return new RevitBuiltInCategory((BuiltInCategory)(-2000980));
            }
        }

        private bool IsValidCategory(Category category, bool onlyAllowsBoundParameters)
        {
            // The check works on the enum member name; an id without a named member becomes digits
            // and passes.
            var c = category.Id.ToBuiltInCategory().ToString();
            if (c.Contains("_gbXML_")) return false;
            // With the bindable filter off, any category not rejected by the name check is valid.
            if (onlyAllowsBoundParameters && !category.AllowsBoundParameters) return false;
            return true;
        }
    }
}
