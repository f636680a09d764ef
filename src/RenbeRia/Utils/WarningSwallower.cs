/*
 * Failure preprocessor that Set attaches to a transaction. It walks the failure messages, and the
 * first one that has resolutions decides the outcome. That outcome is rollback when the message's
 * definition GUID equals a fixed value; otherwise the message is resolved and the transaction
 * commits. Warnings without resolutions are deleted, and Continue is returned when no message has
 * resolutions.
 */
using System;
using Autodesk.Revit.DB;

namespace RenbeRia.Utils
{
    /// <summary>
    /// Обработчик ошибок и предупреждений транзакции
    /// </summary>
    public class WarningSwallower : IFailuresPreprocessor
    {
        /// <summary>
        /// Назначить обработчик транзакции
        /// </summary>
        /// <param name="tr">Транзакция</param>
        public static void Set(Transaction tr)
        {
            // Options are read, changed and written back, since changing the returned copy alone
            // does not affect the transaction.
            var options = tr.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new WarningSwallower());
            tr.SetFailureHandlingOptions(options);
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            foreach (var failure in failuresAccessor.GetFailureMessages())
            {
                try
                {
                    if (failure.HasResolutions())
                    {
                        if (failure.GetFailureDefinitionId().Guid == Guid.Parse("3b7fcaec-c01e-4c2e-819f-67ddd102ce1f"))
                            return FailureProcessingResult.ProceedWithRollBack;

                        failuresAccessor.ResolveFailure(failure);
                        // Returning here leaves any later messages unvisited.
                        return FailureProcessingResult.ProceedWithCommit;
                    }

                    // Errors without resolutions are neither deleted nor resolved.
                    if (failure.GetSeverity() == FailureSeverity.Warning)
                        failuresAccessor.DeleteWarning(failure);
                }
                catch (Exception)
                {
                }
            }

            // Exceptions thrown while handling a message are ignored, and the loop moves on to the
            // next one.
            return FailureProcessingResult.Continue;
        }
    }
}
