/*
 * Collects Revit references without duplicates and hands them back as a ReferenceArray or a plain
 * sequence. Each reference is keyed by its stable representation in the document given to the
 * constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RenbeRia.Utils
{
    public class ReferenceStorage
    {
        private readonly Document _doc;
        private readonly Dictionary<string, Reference> _references;

        public ReferenceStorage(Document doc)
        {
            _doc = doc;
            _references = new Dictionary<string, Reference>();
        }

        public bool IsEmpty => _references.Count == 0;

        public bool TryAdd(Reference reference)
        {
            // Two Reference objects pointing at the same geometry produce the same string, so the
            // second is rejected and false is returned.
            var key = reference.ConvertToStableRepresentation(_doc);
            if (_references.ContainsKey(key))
                return false;

            _references.Add(key, reference);
            return true;
        }

        public ReferenceArray GetReferenceArray()
        {
            var referenceArray = new ReferenceArray();
            foreach (var pair in _references)
            {
                referenceArray.Append(pair.Value);
            }

            return referenceArray;
        }

        /// <summary>
        /// Enumeration follows the dictionary's own order, not necessarily insertion order.
        /// </summary>
        public IEnumerable<Reference> GetReferences() => _references.Select(pair => pair.Value);
    }
}
