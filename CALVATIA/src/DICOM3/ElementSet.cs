using System.Collections;
using System.Collections.Generic;

namespace CALVATIA.DICOM3
{
    /// <summary>
    /// Elements keyed by their full tag number and enumerated in ascending tag order; adding a
    /// tag already held replaces it.
    /// </summary>
    public class ElementSet : IEnumerable<Element>
    {
        private readonly SortedDictionary<uint, Element> _elements = new SortedDictionary<uint, Element>();

        public void Add(Element element)
        {
            _elements[element.TagNumberUInt32] = element;
        }

        public bool Contains(Tag tag)
        {
            return _elements.ContainsKey((uint)tag);
        }

        public bool Remove(Tag tag)
        {
            return _elements.Remove((uint)tag);
        }

        public Element this[Tag tag] => _elements[(uint)tag];

        /// <summary>
        /// Bytes the group's elements take when written: header plus value.
        /// </summary>
        public uint GetGroupLength(ushort group)
        {
            uint length = 0;
            foreach (var element in _elements.Values)
            {
                if (element.TagNumber.GroupNumber != group) continue;
                var explicitLong = element.VREncoding == Util.VREncoding.Explicit && !element.Tag.HasImplicitVR() && element.VR.HasReserved();
                length += (explicitLong ? 12u : 8u) + element.Data.Length;
            }
            return length;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return _elements.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
