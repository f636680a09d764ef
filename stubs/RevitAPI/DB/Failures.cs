// Заглушка Revit API (RevitAPI.dll): обработка предупреждений и ошибок транзакции.
namespace Autodesk.Revit.DB
{
    using System;
    using System.Collections.Generic;

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
        WaitForUserInput = 3,
    }

    public enum FailureSeverity
    {
        None = 0,
        Warning = 1,
        Error = 2,
        DocumentCorruption = 3,
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) => Guid = guid;

        public Guid Guid { get; }
    }

    public class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity, bool hasResolutions)
        {
            Id = id;
            Severity = severity;
            Resolvable = hasResolutions;
        }

        private FailureDefinitionId Id { get; }

        private FailureSeverity Severity { get; }

        private bool Resolvable { get; }

        public FailureDefinitionId GetFailureDefinitionId() => Id;

        public FailureSeverity GetSeverity() => Severity;

        public bool HasResolutions() => Resolvable;
    }

    public class FailuresAccessor
    {
        /// <summary>
        /// Messages and Resolved exist only in this stub, for a host to fill and check; Revit's
        /// FailuresAccessor has no such lists.
        /// </summary>
        public List<FailureMessageAccessor> Messages { get; } = new List<FailureMessageAccessor>();

        public List<FailureMessageAccessor> Resolved { get; } = new List<FailureMessageAccessor>();

        public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToArray();

        /// <summary>
        /// Only records the message, which stays in Messages; Revit resolves the failure with its
        /// current resolution.
        /// </summary>
        public void ResolveFailure(FailureMessageAccessor failure) => Resolved.Add(failure);

        public void DeleteWarning(FailureMessageAccessor failure) => Messages.Remove(failure);
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor FailuresPreprocessor { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            FailuresPreprocessor = preprocessor;
            return this;
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public class RebarBarType : ElementType
    {
        public double BarModelDiameter { get; set; }

        public double BarNominalDiameter { get; set; }
    }
}
