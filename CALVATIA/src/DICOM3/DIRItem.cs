/*
 * Base for one directory record: a subclass supplies its record type and may extend InitElements,
 * and ToItem wraps the resulting elements in a single sequence item. The first three elements are
 * next offset, in-use flag and child offset, in that order. DIR patches the two offsets by fixed
 * byte position in the encoded item, so reordering them breaks that patching.
 */
using CALVATIA.DICOM3.Util;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public abstract class DIRItem
    {
        /// <summary>
        /// Each argument may hold several backslash-separated names; they are split and flattened,
        /// so ("A\B", "C") gives A, B, C. With no names left, "ISO 2022 IR 6" is used.
        /// </summary>
        protected DIRItem(params string[] specificCharacterSets)
        {
            if (specificCharacterSets != null && specificCharacterSets.Length > 0)
            {
                List<string> types = new List<string>();
                foreach (string item in specificCharacterSets)
                {
                    types.AddRange(item.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries));
                }
                SpecificCharacterSets = types.ToArray();
            }

            if (SpecificCharacterSets == null || SpecificCharacterSets.Length == 0)
            {
                SpecificCharacterSets = new string[] { "ISO 2022 IR 6" };
            }
        }

        public uint OffsetNextDirectory { get; set; }

        public uint OffsetChildDirectory { get; set; }

        protected string TransferSyntax { get { return "1.2.840.10008.1.2.1"; } }

        protected abstract CodeString DirectoryRecordType { get; }

        protected string[] SpecificCharacterSets { get; set; }

        /// <summary>
        /// Rejoins the names with backslashes, the reverse of the constructor's split.
        /// </summary>
        public string SpecificCharacterSet { get { return string.Join(@"\", SpecificCharacterSets); } }

        protected virtual IList<Element> InitElements()
        {
            List<Element> elements = new List<Element>(20);

            ElementCreator creator;

            creator = new ElementCreator(Tag.OFFSET_NEXT_DIRECTORY, TransferSyntax);
            elements.Add(creator.Create(new uint[] { OffsetNextDirectory }));

            creator = new ElementCreator(Tag.RECORD_IN_USE_FLAG, TransferSyntax);
            elements.Add(creator.Create(false, new ushort[] { 65535 }));

            creator = new ElementCreator(Tag.OFFSET_CHILD_DIRECTORY, TransferSyntax);
            elements.Add(creator.Create(new uint[] { OffsetChildDirectory }));

            creator = new ElementCreator(Tag.DIRECTORY_RECORD_TYPE, TransferSyntax);
            elements.Add(creator.Create(new CodeString[] { DirectoryRecordType }));

            creator = new ElementCreator(Tag.SPECIFIC_CHARACTER_SET, TransferSyntax);
            // One CodeString value per character set name.
            elements.Add(creator.Create(SpecificCharacterSets.Select(s => new CodeString(s, true)).ToArray()));

            return elements;
        }

        public Item ToItem()
        {
            IList<Element> elements = InitElements();
            ElementCreator creator = new ElementCreator(Tag.ITEM, TransferSyntax);
            return creator.Create(false, elements.ToArray());
        }
    }
}
