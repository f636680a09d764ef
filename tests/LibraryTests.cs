/*
 * Tests library helpers mostly without a running host. The areas covered are millimetre and foot
 * conversion, rebar diameters, reading numbers from string parameters, project browser sorting of
 * views and groups, the category editor view model with its saved sets, and filter conditions with
 * escaped values. Documents and elements are built directly and the results are asserted exactly.
 * Only the category editor tests use a temporary user folder. Only the one that needs the active
 * document starts the test host.
 */
namespace RenbeRia.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;
    using Autodesk.Revit.UI;
    using RenbeRia.Enums;
    using RenbeRia.Models;
    using RenbeRia.Utils;
    using RenbeRia.ViewModels;
    using Xunit;

    public class LibraryTests
    {
        [Fact]
        public void UnitsAndRebarDiametersConvertBetweenMillimetresAndFeet()
        {
            // 304.8 mm is one foot, so both directions are checked against exact values to 9
            // decimal places.
            Assert.Equal(1, 304.8.MmToFt(), 9);
            Assert.Equal(609.6, 2.FtToMm(), 9);
            var parameter = new Parameter("Length", StorageType.Double) { UnitTypeId = UnitTypeId.Meters };
            // The parameter is in metres, so 3.048 becomes 10 internal units (feet).
            Assert.Equal(10, 3.048.ToInternal(parameter), 9);

            var barType = new RebarBarType();
            // The nominal diameter is 12.04 mm and the model diameter is 14 mm, both passed in
            // feet.
            barType.SetDiameters(12.04.MmToFt(), 14.MmToFt());
            // The nominal value comes back as exactly 12.0 from 12.04, so this helper rounds it.
            Assert.Equal(12.0, barType.GetNominalDiameterInMm());
            // The model diameter is compared with a tolerance rather than exactly, and it converts
            // back to 14 mm.
            Assert.Equal(14, barType.GetDiameter(DiameterType.Model).FtToMm(), 9);

            // The number is found inside surrounding text, and the decimal comma in 12,5 is read
            // as 12.5.
            Assert.True(new Parameter("Mark", StorageType.String, "L=12,5 mm").TryGetNumericValue(out var number));
            Assert.Equal(12.5, number);
        }

        [Fact]
        public void BrowserSortingOrdersViewsByLevelAndGroupsByName()
        {
            var document = new Document("Project");
            // Names and elevations disagree here: Level 10 is lower (0) than Level 2 (3). Sorting
            // by level therefore has to use elevation, not name.
            var low = document.AddElement(new Level { Name = "Level 10", ProjectElevation = 0 });
            var high = document.AddElement(new Level { Name = "Level 2", ProjectElevation = 3 });
            var organization = new BrowserOrganization { SortingParameterId = new ElementId((long)BuiltInParameter.PLAN_VIEW_LEVEL) };
            // The views are added out of order, and one of them has no level.
            var views = new[] { ("Upper", high), ("No level", null), ("Lower", low) }
                .Select(v => document.AddElement(new ViewPlan { Name = v.Item1, GenLevel = v.Item2 })).ToList();

            var sorting = new BrowserOrganizationSorting<object>(organization);
            foreach (var view in views)
                sorting.RegisterView(view, view, view.Name);
            // Ascending order gives Lower (elevation 0), then Upper (3), and the view with no
            // level last.
            Assert.Equal(new[] { "Lower", "Upper", "No level" }, views.OrderBy(v => (object)v, sorting).Select(v => v.Name));

            organization.SortingOrder = SortingOrder.Descending;
            var descending = new BrowserOrganizationSorting<object>(organization);
            foreach (var view in views)
                descending.RegisterView(view, view, view.Name);
            // Descending order reverses the whole list, so the view without a level comes first.
            Assert.Equal(new[] { "No level", "Upper", "Lower" }, views.OrderBy(v => (object)v, descending).Select(v => v.Name));

            var groups = new List<object> { "Views", "???", "Level 10", "Level 2", "2 floor" };
            foreach (string group in groups)
                sorting.RegisterGroup(group, group);
            sorting.Sort(groups);
            // Level 2 comes before Level 10 even though Level 10 is the lower level. Groups are
            // therefore ordered by name with numbers taken by value, not by elevation.
            Assert.Equal(new object[] { "2 floor", "???", "Level 2", "Level 10", "Views" }, groups);
        }

        [Fact]
        public void CategoriesEditorCountsFiltersAndChecksByTypeGroup()
        {
            TestFolders.UseTemporaryUserData();
            var uiApplication = TestRevit.Start();
            var document = new Document("Project");
            // The document gets two model and two annotation categories. Viewers does not allow
            // bound parameters.
            foreach (var (category, type, bindable) in new[]
                     {
                         (BuiltInCategory.OST_Walls, CategoryType.Model, true),
                         (BuiltInCategory.OST_Floors, CategoryType.Model, true),
                         (BuiltInCategory.OST_Viewers, CategoryType.Annotation, false),
                         (BuiltInCategory.OST_Schedules, CategoryType.Annotation, true),
                     })
            {
                document.Settings.Categories.Add(new Category
                {
                    Id = new ElementId((long)category), BuiltInCategory = category, CategoryType = type, AllowsBoundParameters = bindable,
                });
            }

            uiApplication.ActiveUIDocument = new UIDocument(document);
            // Roofs is in the source list but not in the document.
            var source = new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Viewers, BuiltInCategory.OST_Schedules, BuiltInCategory.OST_Roofs }
                .Select(c => new RevitBuiltInCategory(c));
            // Floors is passed in as already selected.
            var editor = new CategoriesListEditViewModel(_ => { }, _ => { }, new[] { new RevitBuiltInCategory(BuiltInCategory.OST_Floors) }, source);

            // The totals are 5 in all, Model 2, Annotation 2 and Other 1. Roofs, which the
            // document lacks, is the one left for Other.
            Assert.Equal(
                new (RevitCategoryTypeGroup?, int)[] { (null, 5), (RevitCategoryTypeGroup.Model, 2), (RevitCategoryTypeGroup.Annotation, 2), (RevitCategoryTypeGroup.Other, 1) },
                editor.TypeFilters.Select(f => (f.TypeGroup, f.TotalCount)));
            Assert.Equal(1, editor.SelectedCategoriesCount);

            // With the Annotation filter active, CheckAll acts on what that filter shows.
            editor.TypeFilters.Single(f => f.TypeGroup == RevitCategoryTypeGroup.Annotation).IsActive = true;
            editor.CheckAllCommand.Execute(null);
            // Floors stays selected from before, and Schedules is added. Viewers, which does not
            // allow bound parameters, is not checked.
            Assert.Equal(new[] { "Floors", "Schedules" }, editor.Categories.Where(c => c.IsSelected).Select(c => c.DisplayName).OrderBy(n => n));
            // This reads as one of the two annotation categories selected.
            Assert.Equal("1/2", editor.TypeFilters.Single(f => f.TypeGroup == RevitCategoryTypeGroup.Annotation).CountText);

            // Filter 0 has no type group and counts all 5. With it active, the search below spans
            // every group, as Floors and Roofs show.
            editor.TypeFilters[0].IsActive = true;
            // Matching is by part of the display name: oo occurs only in Floors and Roofs.
            editor.SearchText = "oo";
            Assert.Equal(new[] { "Floors", "Roofs" }, editor.Categories.Where(c => c.IsVisible).Select(c => c.DisplayName).OrderBy(n => n));
        }

        [Fact]
        public void CategoriesEditorReadsBackSavedSet()
        {
            var folder = TestFolders.UseTemporaryUserData();
            var source = new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors }.Select(c => new RevitBuiltInCategory(c)).ToList();
            // Walls is the only selected category, and the set is tied to the plugin mprTest.
            var editor = new CategoriesListEditViewModel(_ => { }, _ => { }, source.Take(1), source) { RelatedPlugin = "mprTest" };
            editor.NewSetName = "Walls only";
            editor.SaveAsPluginSetCommand.Execute(null);

            // A new editor with no selection reads the saved set back.
            var reopened = new CategoriesListEditViewModel(_ => { }, _ => { }, null, source) { RelatedPlugin = "mprTest" };
            var set = Assert.Single(reopened.CategorySets);

            // The sets are kept in CategorySets.xml in the user data folder.
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(folder, "CategorySets.xml")));
            Assert.Equal(("Walls only", "mprTest", BuiltInCategory.OST_Walls), (set.Name, set.RelatedPlugin, set.BuiltInCategories.Single()));
            // An editor for another plugin sees none of these sets.
            Assert.Empty(new CategoriesListEditViewModel(_ => { }, _ => { }, null, source) { RelatedPlugin = "mprOther" }.CategorySets);
        }

        [Fact]
        public void ConditionValuesSplitOnUnescapedCommasAndConvertReadOnly()
        {
            // A backslash escapes a comma, so A,B\,C splits into two values.
            var condition = new EqualityParameterValue { Name = "Mark", EqualityType = ParameterEqualityType.Contains, IgnoreCase = true, StringValues = @"A,B\,C" };
            // The escape stays in the value: the second value is B\,C, not B,C.
            Assert.Equal(new[] { "A", @"B\,C" }, condition.Values);
            // UniqName is built from the name, the comparison type and the raw value string, as in
            // MarkContains?A,B\,C.
            Assert.Equal(@"MarkContains?A,B\,C", condition.UniqName);
            // An absence check has no values to show.
            Assert.False(new EqualityParameterValue { EqualityType = ParameterEqualityType.Absence }.IsVisibleValues);

            var readOnly = new EqualityParameterValue { EqualityType = ParameterEqualityType.NotEqual, StringValues = EqualityParameterValue.ReadOnlyKey };
            // NotEqual with ReadOnlyKey becomes the ReadOnly type, with variant 1 and an empty
            // value string.
            readOnly.ConvertToReadOnlyPresentation();
            Assert.Equal((ParameterEqualityType.ReadOnly, 1, string.Empty), (readOnly.EqualityType, readOnly.ReadOnlyVariantIndex, readOnly.StringValues));
            // Converting back restores NotEqual and the key, so the round trip loses nothing.
            readOnly.ConvertFromReadOnlyPresentation();
            Assert.Equal((ParameterEqualityType.NotEqual, EqualityParameterValue.ReadOnlyKey), (readOnly.EqualityType, readOnly.StringValues));

            var group = new EqualityParameterValue { IsGroup = true };
            group.SubConditions.Add(condition);
            // Changing the clone's sub-condition leaves the group's UniqName as it was. The clone
            // therefore does not share its sub-conditions with the group.
            var clone = group.Clone();
            clone.SubConditions[0].StringValues = "D";
            Assert.Equal(@"MarkContains?A,B\,C", group.UniqName);
        }
    }
}
