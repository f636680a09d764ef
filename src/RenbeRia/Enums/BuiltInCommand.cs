/*
 * Names 26 commands. No member sets a value, so each member's number is its position, from
 * OpenView = 0 to CreateViewPlan = 25.
 */
namespace RenbeRia.Enums
{
    /// <summary>
    /// Встроенные команды панели ModPlus на вкладке «Изменить» (в порядке списка настроек)
    /// </summary>
    public enum BuiltInCommand
    {
        OpenView,

        SelectElementsInGroup,

        SelectElementsInAssembly,

        SelectParentGroups,

        SelectParentAssemblies,

        SelectElementsInBeamSystem,

        SelectElementsInTruss,

        SelectFamilyComponents,

        SelectParentFamily,

        WorkPlaneByHostPlane,

        SelectRebarsInSystem,

        SelectRebarsInHost,

        SelectReinforcementSystem,

        SelectHost,

        SelectDimensionReferencedElements,

        OpenLinkFolder,

        ReloadLink,

        UnloadLink,

        SubCategoryVisibility,

        SelectByLevel,

        FindInserts,

        SelectSpatialBoundaries,

        SetVolumeOfInterest,

        SelectElementAnnotations,

        AddSharedNestedToAssembly,

        /// <summary>
        /// Inserting a member anywhere but the end shifts the number of every member after it, so
        /// any value kept as a number would then name another command.
        /// </summary>
        CreateViewPlan
    }
}
