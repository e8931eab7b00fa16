/*
 * Holds the patient, study, series and image records of a DICOM directory and turns them into one
 * element set holding file meta elements, directory header elements and the record sequence with
 * its byte offsets. The Studies, Series and Images setters each rebuild a UID lookup and a
 * parent-to-children list. These lists serve the Get methods and also define the hierarchy that is
 * written; the Patients setter builds none. ToElementSet adds up the byte position of what
 * precedes the records. InitItems then walks GetDIRItems depth first, encodes each record and
 * patches sibling and child offsets into the encoded bytes.
 */
using CALVATIA.DICOM3.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALVATIA.DICOM3
{
    public class DIR
    {
        /// <summary>
        /// Record arrays keyed by the ToString text of each DirectoryRecordType value. The
        /// constructor seeds all four keys with empty arrays, so the getters always find their key
        /// even before any setter runs.
        /// </summary>
        private Dictionary<string, DIRItem[]> _items = new Dictionary<string, DIRItem[]>();
        /// <summary>
        /// Studies grouped under the DIRPatient object each one references. GetDIRItems finds a
        /// patient's studies only through this key, so a study is written only if its DIRPatient
        /// matches an entry in Patients.
        /// </summary>
        private Dictionary<DIRPatient, List<DIRStudy>> _studiesKeyPatient = new Dictionary<DIRPatient, List<DIRStudy>>();
        /// <summary>
        /// First study seen for each StudyInstanceUID; _series and _images hold the same first-wins
        /// lookup for GetSeries and GetImage.
        /// </summary>
        private Dictionary<string, DIRStudy> _studies = new Dictionary<string, DIRStudy>();
        /// <summary>
        /// Series grouped by StudyInstanceUID in the order of the Series array; GetSeriesFromStudy
        /// and the written record sequence both keep that order.
        /// </summary>
        private Dictionary<string, List<DIRSeries>> _seriesFromStudy = new Dictionary<string, List<DIRSeries>>();
        private Dictionary<string, DIRSeries> _series = new Dictionary<string, DIRSeries>();
        private Dictionary<string, List<DIRImage>> _imagesFromSeries = new Dictionary<string, List<DIRImage>>();
        private Dictionary<string, DIRImage> _images = new Dictionary<string, DIRImage>();
        /// <summary>
        /// Offset of the last patient record placed by InitItems. ToElementSet writes it as the
        /// last root record offset, and it is 0 when there are no patients.
        /// </summary>
        private uint _offsetLastPatient;

        public DIR()
        {
            _items.Add(CALVATIA.DICOM3.DirectoryRecordType.PATIENT.ToString(), new DIRPatient[0]);
            _items.Add(CALVATIA.DICOM3.DirectoryRecordType.STUDY.ToString(), new DIRStudy[0]);
            _items.Add(CALVATIA.DICOM3.DirectoryRecordType.SERIES.ToString(), new DIRSeries[0]);
            _items.Add(CALVATIA.DICOM3.DirectoryRecordType.IMAGE.ToString(), new DIRImage[0]);
        }

        public string SOPInstanceUID { get; set; }

        public string ImplementationClassUID { get; set; }

        public string ImplementationVersionName { get; set; }

        public string FileSetID { get; set; }
        public string FilePath { get; set; }

        public DIRPatient[] Patients
        {
            get
            {
                return _items[CALVATIA.DICOM3.DirectoryRecordType.PATIENT.ToString()] as DIRPatient[];
            }
            set
            {
                // Null is stored as an empty array, so GetDIRItems can enumerate Patients without
                // a null check.
                if (value == null)
                {
                    _items[CALVATIA.DICOM3.DirectoryRecordType.PATIENT.ToString()] = new DIRPatient[0];
                    return;
                }

                _items[CALVATIA.DICOM3.DirectoryRecordType.PATIENT.ToString()] = value;
            }
        }

        public DIRStudy[] Studies
        {
            get
            {
                return _items[CALVATIA.DICOM3.DirectoryRecordType.STUDY.ToString()] as DIRStudy[];
            }
            set
            {
                if (value == null)
                {
                    _items[CALVATIA.DICOM3.DirectoryRecordType.STUDY.ToString()] = new DIRStudy[0];
                    return;
                }

                _items[CALVATIA.DICOM3.DirectoryRecordType.STUDY.ToString()] = value;

                // Both indexes are cleared before rebuilding, so a new array replaces the earlier
                // hierarchy instead of adding to it; the series and image setters do the same.
                _studiesKeyPatient.Clear();
                _studies.Clear();
                foreach (DIRStudy dirItem in value)
                {
                    if (!_studiesKeyPatient.ContainsKey(dirItem.DIRPatient))
                    {
                        _studiesKeyPatient.Add(dirItem.DIRPatient, new List<DIRStudy>());
                    }
                    _studiesKeyPatient[dirItem.DIRPatient].Add(dirItem);

                    // A duplicate StudyInstanceUID keeps the first study for lookup, but every
                    // study still appears under its patient; a study without one is not looked up.
                    if (dirItem.StudyInstanceUID != null && !_studies.ContainsKey(dirItem.StudyInstanceUID))
                    {
                        _studies.Add(dirItem.StudyInstanceUID, dirItem);
                    }
                }
            }
        }

        public DIRSeries[] Series
        {
            get
            {
                return _items[CALVATIA.DICOM3.DirectoryRecordType.SERIES.ToString()] as DIRSeries[];
            }
            set
            {
                if (value == null)
                {
                    _items[CALVATIA.DICOM3.DirectoryRecordType.SERIES.ToString()] = new DIRSeries[0];
                    return;
                }

                _items[CALVATIA.DICOM3.DirectoryRecordType.SERIES.ToString()] = value;

                _seriesFromStudy.Clear();
                _series.Clear();
                foreach (DIRSeries dirItem in value)
                {
                    // A series without its own or its study's UID cannot be looked up.
                    if (dirItem.StudyInstanceUID == null || dirItem.SeriesInstanceUID == null)
                        continue;
                    if (!_seriesFromStudy.ContainsKey(dirItem.StudyInstanceUID))
                    {
                        _seriesFromStudy.Add(dirItem.StudyInstanceUID, new List<DIRSeries>());
                    }
                    _seriesFromStudy[dirItem.StudyInstanceUID].Add(dirItem);

                    if (!_series.ContainsKey(dirItem.SeriesInstanceUID))
                    {
                        _series.Add(dirItem.SeriesInstanceUID, dirItem);
                    }
                }
            }
        }

        public DIRImage[] Images
        {
            get
            {
                return _items[CALVATIA.DICOM3.DirectoryRecordType.IMAGE.ToString()] as DIRImage[];
            }
            set
            {
                if (value == null)
                {
                    _items[CALVATIA.DICOM3.DirectoryRecordType.IMAGE.ToString()] = new DIRImage[0];
                    return;
                }

                _items[CALVATIA.DICOM3.DirectoryRecordType.IMAGE.ToString()] = value;

                _imagesFromSeries.Clear();
                _images.Clear();
                foreach (DIRImage dirItem in value)
                {
                    // An image without a series UID or any SOP Instance UID cannot be looked up.
                    if (dirItem.SeriesInstanceUID == null || (dirItem.SOPInstanceUID ?? dirItem.ReferencedSOPInstanceUIDInFile) == null)
                        continue;
                    if (!_imagesFromSeries.ContainsKey(dirItem.SeriesInstanceUID))
                    {
                        _imagesFromSeries.Add(dirItem.SeriesInstanceUID, new List<DIRImage>());
                    }
                    _imagesFromSeries[dirItem.SeriesInstanceUID].Add(dirItem);

                    // The key falls back to ReferencedSOPInstanceUIDInFile when SOPInstanceUID is
                    // null. The first image per key is kept for lookup, while every image stays
                    // listed under its series.
                    string sopInstanceUID = dirItem.SOPInstanceUID ?? dirItem.ReferencedSOPInstanceUIDInFile;
                    if (!_images.ContainsKey(sopInstanceUID))
                    {
                        _images.Add(sopInstanceUID, dirItem);
                    }
                }
            }
        }

        /// <summary>
        /// An unknown UID returns null instead of throwing; GetSeries and GetImage behave the same
        /// way.
        /// </summary>
        public DIRStudy GetStudy(string studyInstanceUID)
        {
            if (_studies.ContainsKey(studyInstanceUID))
            {
                return _studies[studyInstanceUID];
            }
            return null;
        }

        public DIRSeries GetSeries(string seriesInstanceUID)
        {
            if (_series.ContainsKey(seriesInstanceUID))
            {
                return _series[seriesInstanceUID];
            }
            return null;
        }

        public DIRImage GetImage(string sopInstanceUID)
        {
            if (_images.ContainsKey(sopInstanceUID))
            {
                return _images[sopInstanceUID];
            }
            return null;
        }

        /// <summary>
        /// Returns the indexed list itself, holding the study's series in Series array order, or an
        /// empty sequence for an unknown UID.
        /// </summary>
        public IEnumerable<DIRSeries> GetSeriesFromStudy(string studyInstanceUID)
        {
            if (_seriesFromStudy.ContainsKey(studyInstanceUID))
            {
                return _seriesFromStudy[studyInstanceUID];
            }
            return Enumerable.Empty<DIRSeries>();
        }

        /// <summary>
        /// Lazy iterator: the indexes are read only when it is enumerated, not when it is called.
        /// Images come series by series in the order of the study's series list, and a study
        /// without indexed series yields nothing.
        /// </summary>
        public IEnumerable<DIRImage> GetImageFromStudy(string studyInstanceUID)
        {
            if (_seriesFromStudy.ContainsKey(studyInstanceUID))
            {
                foreach (DIRSeries series in _seriesFromStudy[studyInstanceUID])
                {
                    if (_imagesFromSeries.ContainsKey(series.SeriesInstanceUID))
                    {
                        foreach (DIRImage image in _imagesFromSeries[series.SeriesInstanceUID])
                        {
                            yield return image;
                        }
                    }
                }
            }
        }

        public IEnumerable<DIRImage> GetImageFromSeries(string seriesInstanceUID)
        {
            if (_imagesFromSeries.ContainsKey(seriesInstanceUID))
            {
                return _imagesFromSeries[seriesInstanceUID];
            }
            return Enumerable.Empty<DIRImage>();
        }

        /// <summary>
        /// Yields records in the order they are written: each patient, then each of its studies,
        /// each study's series and each series' images. InitItems relies on this depth-first order
        /// to treat the last record of a level as the previous sibling and the last record one
        /// level up as the parent. Records not reachable from Patients through the indexes are left
        /// out.
        /// </summary>
        private IEnumerable<DIRItem> GetDIRItems()
        {
            foreach (DIRPatient patient in Patients)
            {
                yield return patient;
                if (_studiesKeyPatient.ContainsKey(patient))
                {
                    foreach (DIRStudy study in _studiesKeyPatient[patient])
                    {
                        yield return study;
                        if (_seriesFromStudy.ContainsKey(study.StudyInstanceUID))
                        {
                            foreach (DIRSeries series in _seriesFromStudy[study.StudyInstanceUID])
                            {
                                yield return series;
                                if (_imagesFromSeries.ContainsKey(series.SeriesInstanceUID))
                                {
                                    foreach (DIRImage image in _imagesFromSeries[series.SeriesInstanceUID])
                                    {
                                        yield return image;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the next-record offset straight from the encoded item at byte 8. The first
        /// element's value lands there if that element comes first, as in DIRItem.InitElements, and
        /// each element header takes 8 bytes.
        /// </summary>
        private uint GetOffsetNextDirectory(Item item)
        {
            return BitConverter.ToUInt32(((BinaryData)item.Data).Data, 8);
        }

        /// <summary>
        /// Copies the four BitConverter bytes over the positions GetOffsetNextDirectory reads, so
        /// setter and getter agree on byte order on any machine.
        /// </summary>
        private void SetOffsetNextDirectory(Item item, uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            byte[] target = ((BinaryData)item.Data).Data;
            target[8] = data[0];
            target[9] = data[1];
            target[10] = data[2];
            target[11] = data[3];
        }

        /// <summary>
        /// Under the same layout the child offset sits at byte 30: 8 header bytes plus 4 for the
        /// next offset, 8 plus 2 for the in-use flag, and 8 for this element's own header.
        /// </summary>
        private uint GetOffsetChildDirectory(Item item)
        {
            return BitConverter.ToUInt32(((BinaryData)item.Data).Data, 30);
        }

        private void SetOffsetChildDirectory(Item item, uint value)
        {
            byte[] data = BitConverter.GetBytes(value);
            byte[] target = ((BinaryData)item.Data).Data;
            target[30] = data[0];
            target[31] = data[1];
            target[32] = data[2];
            target[33] = data[3];
        }

        /// <summary>
        /// Encodes every record from GetDIRItems and links them by byte position; offset enters as
        /// the first record's position and leaves just past the last one. When a record is placed,
        /// the previous record of the same level gets its next offset set to the current position.
        /// The enclosing record gets its child offset if it is still zero. Example: a patient at
        /// 400 with 92 data bytes moves offset to 500, so the first study is placed at 500 and
        /// becomes the patient's child.
        /// </summary>
        protected Item[] InitItems(ref uint offset)
        {
            List<Item> items = new List<Item>();

            Item patient = null;
            Item study = null;
            Item series = null;
            Item image = null;
            _offsetLastPatient = 0;

            foreach (DIRItem dirItem in GetDIRItems())
            {
                // The offset setters below patch the bytes of this encoded item, not the DIRItem's
                // OffsetNextDirectory or OffsetChildDirectory properties.
                items.Add(dirItem.ToItem());

                if (dirItem is DIRPatient)
                {
                    if (patient != null)
                    {
                        SetOffsetNextDirectory(patient, offset);
                    }

                    patient = items[items.Count - 1];
                    _offsetLastPatient = offset;
                    // Clearing the lower levels keeps this patient's first study from being linked
                    // as next sibling of the previous patient's last study; the study and series
                    // branches do the same.
                    study = null;
                    series = null;
                    image = null;
                }
                if (dirItem is DIRStudy)
                {
                    if (study != null)
                    {
                        SetOffsetNextDirectory(study, offset);
                    }
                    // Only the first study becomes the patient's child; later studies find the
                    // child offset already nonzero.
                    if (patient != null && GetOffsetChildDirectory(patient) == 0)
                    {
                        SetOffsetChildDirectory(patient, offset);
                    }

                    study = items[items.Count - 1];
                    series = null;
                    image = null;
                }
                if (dirItem is DIRSeries)
                {
                    if (series != null)
                    {
                        SetOffsetNextDirectory(series, offset);
                    }
                    if (study != null && GetOffsetChildDirectory(study) == 0)
                    {
                        SetOffsetChildDirectory(study, offset);
                    }

                    series = items[items.Count - 1];
                    image = null;
                }
                if (dirItem is DIRImage)
                {
                    if (image != null)
                    {
                        SetOffsetNextDirectory(image, offset);
                    }
                    if (series != null && GetOffsetChildDirectory(series) == 0)
                    {
                        SetOffsetChildDirectory(series, offset);
                    }

                    image = items[items.Count - 1];
                }

                // Each item occupies its data length plus 8 bytes for the item tag and length.
                offset += items[items.Count - 1].Data.Length + 8u;
            }
            return items.ToArray();
        }

        /// <summary>
        /// Builds the file meta elements, the directory header elements and the record sequence
        /// while offset tracks the byte position later elements will have. The root offsets depend
        /// on that position, so they first go in as zero placeholders and are replaced once it is
        /// known.
        /// </summary>
        public ElementSet ToElementSet()
        {
            ElementSet set = new ElementSet();

            ElementCreator creator = new ElementCreator(Tag.TRANSFER_SYNTAX_UID, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new UID[] { new UID("1.2.840.10008.1.2.1") }));

            creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_CLASS_UID, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new UID[] { new UID("1.2.840.10008.1.3.10") }));

            creator = new ElementCreator(Tag.MEDIA_STORAGE_SOP_INSTANCE_UID, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new UID[] { new UID(SOPInstanceUID) }));

            creator = new ElementCreator(Tag.IMPLEMENTATION_CLASS_UID, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new UID[] { new UID(ImplementationClassUID) }));

            creator = new ElementCreator(Tag.IMPLEMENTATION_VERSION_NAME, "1.2.840.10008.1.2.1");
            set.Add(creator.Create("ISO 2022 IR 6", StringVR.SH, new string[] { ImplementationVersionName }));

            creator = new ElementCreator(Tag.FILE_META_INFORMATION_VERSION, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(false, new FileMetaInformationVersion().ToBinary()));

            // The length of group 2 is read before its group-length element is added, and that
            // same number becomes the element's value.
            uint offset = set.GetGroupLength(2);

            creator = new ElementCreator(2, 0, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new uint[] { offset }));

            // Fixed byte counts are added to offset just like the group lengths, so that offset
            // keeps counting what precedes the records.
            offset += 12;

            offset += 4;

            offset += 128;

            creator = new ElementCreator(Tag.FILE_SET_ID, "1.2.840.10008.1.2.1");

            // An empty or null FileSetID still adds the element, with VR set to CS and no value.
            if (string.IsNullOrEmpty(FileSetID))
            {
                creator.VR = VR.CS;
                set.Add(creator.Create());
            }
            else
            {
                set.Add(creator.Create(new CodeString[] { new CodeString(FileSetID, true) }));
            }

            creator = new ElementCreator(Tag.OFFSET_FIRST_ROOT_DIRECTORY, "1.2.840.10008.1.2.1");
            // Zero placeholder so that GetGroupLength(4) counts this element and the last root
            // offset at full size before the real values are known. Each is later replaced by one
            // uint of the same size.
            set.Add(creator.Create(new uint[1]));

            creator = new ElementCreator(Tag.OFFSET_LAST_ROOT_DIRECTORY, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(new uint[1]));

            creator = new ElementCreator(Tag.FILE_SET_CONSISTENCY_FLAG, "1.2.840.10008.1.2.1");
            set.Add(creator.Create(false, new ushort[1]));

            // Taken before the record sequence is added, so only the header elements added so far
            // are counted.
            offset += set.GetGroupLength(4);

            // After these 12 bytes, offset equals the first record's position.
            offset += 12;

            creator = new ElementCreator(Tag.OFFSET_FIRST_ROOT_DIRECTORY, "1.2.840.10008.1.2.1");
            set.Remove(Tag.OFFSET_FIRST_ROOT_DIRECTORY);
            set.Add(creator.Create(new uint[] { offset }));

            creator = new ElementCreator(Tag.DIRECTORY_RECORD_SEQUENCE, "1.2.840.10008.1.2.1");
            // InitItems moves offset past the last record and sets _offsetLastPatient, so it has
            // to run before the last root offset below is added.
            set.Add(creator.Create(false, InitItems(ref offset)));

            creator = new ElementCreator(Tag.OFFSET_LAST_ROOT_DIRECTORY, "1.2.840.10008.1.2.1");
            set.Remove(Tag.OFFSET_LAST_ROOT_DIRECTORY);
            // The last root record is the last patient record InitItems placed.
            set.Add(creator.Create(new uint[] { _offsetLastPatient }));

            return set;
        }
    }
}
