namespace RenbeRia.Models.Internal
{
    using Autodesk.Revit.DB;

    /// <summary>
    /// Лист в списке окна выбора листа
    /// </summary>
    public class Sheet
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Sheet"/> class.
        /// </summary>
        /// <param name="viewSheet">Лист Revit</param>
        public Sheet(ViewSheet viewSheet)
        {
            Id = viewSheet.Id;
            // The display text is the sheet number, a spaced hyphen, then the name. For example,
            // number A101 with name Plan gives "A101 - Plan". ToString returns the same text.
            DisplayName = $"{viewSheet.SheetNumber} - {viewSheet.Name}";
        }

        /// <summary>
        /// Идентификатор листа
        /// </summary>
        public ElementId Id { get; }

        /// <summary>
        /// Номер и имя листа
        /// </summary>
        public string DisplayName { get; }

        /// <inheritdoc />
        public override string ToString() => DisplayName;
    }
}
