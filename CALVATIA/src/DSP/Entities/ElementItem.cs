/*
 * Builds a read-only tree of display items from a DICOM element. Each item copies the element's
 * tag numbers, VR, length and readable tag name. It then either decodes a single value or
 * recurses, through the same reader, into the element's child items.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class ElementItem
    {
        protected ElementItem() { }
        public ElementItem(DICOM3.Element element, DICOM3.IO.ElementReader reader, params string[] specificCharacterSets)
        {
            GroupNumber   = element.TagNumber.GroupNumber;
            ElementNumber = element.TagNumber.ElementNumber;
            // A VR whose numeric value is zero shows as an empty string instead of its enum text.
            VR            = (ushort)element.VR == 0 ? "" : element.VR.ToString();
            Length        = element.Length;
            // Underscores in the tag's enum name become spaces, so PIXEL_DATA shows as "PIXEL
            // DATA".
            TagName       = element.Tag.ToString().Replace('_', ' ');

            // Pixel data with items returns early, and a null decode result also leaves Value
            // null.
            if (element.HasItems == false)
            {
                var data = DICOM3.Util.DataReader.Read(element, specificCharacterSets);

                if (data != null)
                    Value = data.ToString();
            }
            else if (element.Tag == DICOM3.Tag.PIXEL_DATA)
                return;
            else
            {
                var elements = new System.Collections.Generic.List<ElementItem>();

                foreach (var entry in reader.Read(element))
                    elements.Add(new ElementItem(entry, reader, specificCharacterSets));

                // Elements stays null, not an empty array, when no children are read.
                if (elements.Count > 0)
                    Elements = elements.ToArray();
            }
        }

        public string         TagName       {  get;   }
        public ushort         GroupNumber   {  get;   }
        public ushort         ElementNumber {  get;   }
        public string         VR            {  get;   }
        public UInt32         Length        {  get;   }
        public string         Value         {  get;   }
        public ElementItem[]  Elements      {  get;   }
    }
}
