using Autodesk.Revit.DB;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Extensions for parameter class
    /// </summary>
    public static class ParameterExtensions
    {
        /// <summary>
        /// Checks whether the definition is type of YesNo
        /// </summary>
        public static bool IsYesNo(this Parameter parameter)
        {
            // True only for the Yes/No spec. Integer or text parameters holding 0/1 give false.
            return parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
        }
    }
}
