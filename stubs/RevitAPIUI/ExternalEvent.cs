// Заглушка Revit API (RevitAPIUI.dll): внешнее событие выполняется хостом в ближайший простой.
namespace Autodesk.Revit.UI
{
    using System.Collections.Generic;

    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Pending = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// Only Accepted or Pending is given here, while Revit can also answer Denied or TimedOut.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            lock (Pending)
            {
                if (Pending.Contains(this))
                    return ExternalEventRequest.Pending;
                Pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        internal static void ExecutePending(UIApplication app)
        {
            ExternalEvent[] events;
            lock (Pending)
            {
                events = Pending.ToArray();
                Pending.Clear();
            }

            foreach (var externalEvent in events)
                externalEvent._handler.Execute(app);
        }
    }
}
