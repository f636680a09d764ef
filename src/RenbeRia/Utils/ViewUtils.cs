using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Mechanical;

namespace RenbeRia.Utils
{
    using View = Autodesk.Revit.DB.View;

    /// <summary>
    /// Вспомогательный класс для объектов вида
    /// </summary>
    public static class ViewUtils
    {
        /// <summary>
        /// Проверить возможность выделения элементов в данном виде
        /// </summary>
        /// <param name="view">Вид</param>
        /// <param name="showMessage">Отображать сообщение о невозможности выполнения операций</param>
        /// <returns></returns>
        public static bool CanUseSelectionOperations(this View view, bool showMessage)
        {
            // Table views and systems analysis reports do not allow selection operations. The
            // message is shown only when requested, and the result is false either way.
            if (view is TableView or ViewSystemsAnalysisReport)
            {
                if (showMessage)
                    ModPlusAPI.Windows.MessageBox.Show(
                        string.Format(ModPlusAPI.Language.GetItem("RevitDlls", "err8"), view.Title),
                        ModPlusAPI.Windows.MessageBoxIcon.Alert);
                return false;
            }

            return true;
        }
    }
}
