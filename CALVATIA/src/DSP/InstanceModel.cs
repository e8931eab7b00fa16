/*
 * Maps database rows to Instance entities through the EntityDbModel base and sorts them by
 * InstanceNumber by default. ToEntity reads 55 named columns into the entity, caching each
 * column's ordinal on first use so later rows skip the name lookup. Seven columns are read with
 * the record's own typed getters, and all the others go through GetValueOrDefault with a nullable
 * or plain type argument. Date, time and geometry values stay as stored strings.
 */
using CALVATIA.DSP.Entities;
using System.Collections.Generic;
using System.Data;
using System.Text;
using CALVATIA.ServiceModel;

namespace CALVATIA.DSP
{
	public class InstanceModel : EntityDbModel<Instance, string>
	{
		/// <summary>
		/// Sort order used when a query gives none: InstanceNumber ascending, which places images
		/// of a series in their numbered order.
		/// </summary>
		private OrderBy[] _defaultOrderBys = new OrderBy[] { new OrderBy("InstanceNumber", SortOrder.ASC) };

		/// <summary>
		/// Column name to ordinal, filled on the first record this instance maps and reused after
		/// that. Every record it maps must therefore share one column layout. The 55 cached columns
		/// fit within the initial capacity of 64 without a resize.
		/// </summary>
		private Dictionary<string, int> _indexies = new Dictionary<string, int>(64);

		protected InstanceModel()
		{
		}

		public InstanceModel(IDbConnection dbConnection) : base(dbConnection)
		{
		}

		protected override OrderBy[] DefaultOrderBys
		{
			get { return _defaultOrderBys; }
		}

		/// <summary>
		/// Builds one Instance from the current row. Every listed column must exist in the result
		/// set, optional ones included, because GetOrdinal is called for each of them on first use.
		/// </summary>
		protected override Instance ToEntity(IDataRecord record)
		{
			// A null record yields a null entity rather than an exception.
			if (record == null)
			{
				return null;
			}
			var item = new Instance();

			// Each field follows the same step: look up the ordinal only if it is not cached yet,
			// then read by ordinal. Mapping 1,000 rows therefore costs 55 name lookups in total
			// instead of 55,000.
			if (!this._indexies.ContainsKey("TransferSyntaxUID")) { this._indexies.Add("TransferSyntaxUID", record.GetOrdinal("TransferSyntaxUID")); }
			// The five UID columns use GetString directly rather than GetValueOrDefault, so every
			// row is expected to carry them.
			item.TransferSyntaxUID = record.GetString(this._indexies["TransferSyntaxUID"]);

			if (!this._indexies.ContainsKey("SOPClassUID")) { this._indexies.Add("SOPClassUID", record.GetOrdinal("SOPClassUID")); }
			item.SOPClassUID = record.GetString(this._indexies["SOPClassUID"]);

			if (!this._indexies.ContainsKey("SOPInstanceUID")) { this._indexies.Add("SOPInstanceUID", record.GetOrdinal("SOPInstanceUID")); }
			item.SOPInstanceUID = record.GetString(this._indexies["SOPInstanceUID"]);

			if (!this._indexies.ContainsKey("SeriesInstanceUID")) { this._indexies.Add("SeriesInstanceUID", record.GetOrdinal("SeriesInstanceUID")); }
			item.SeriesInstanceUID = record.GetString(this._indexies["SeriesInstanceUID"]);

			if (!this._indexies.ContainsKey("StudyInstanceUID")) { this._indexies.Add("StudyInstanceUID", record.GetOrdinal("StudyInstanceUID")); }
			item.StudyInstanceUID = record.GetString(this._indexies["StudyInstanceUID"]);

			if (!this._indexies.ContainsKey("SpecificCharacterSet")) { this._indexies.Add("SpecificCharacterSet", record.GetOrdinal("SpecificCharacterSet")); }
			// From here on, text columns go through GetValueOrDefault<string>, the path used for
			// optional values.
			item.SpecificCharacterSet = record.GetValueOrDefault<string>(this._indexies["SpecificCharacterSet"]);

			if (!this._indexies.ContainsKey("PatientID")) { this._indexies.Add("PatientID", record.GetOrdinal("PatientID")); }
			item.PatientID = record.GetValueOrDefault<string>(this._indexies["PatientID"]);

			if (!this._indexies.ContainsKey("PatientName")) { this._indexies.Add("PatientName", record.GetOrdinal("PatientName")); }
			item.PatientName = record.GetValueOrDefault<string>(this._indexies["PatientName"]);

			if (!this._indexies.ContainsKey("PatientComments")) { this._indexies.Add("PatientComments", record.GetOrdinal("PatientComments")); }
			item.PatientComments = record.GetValueOrDefault<string>(this._indexies["PatientComments"]);

			if (!this._indexies.ContainsKey("PatientBirthDate")) { this._indexies.Add("PatientBirthDate", record.GetOrdinal("PatientBirthDate")); }
			// The birth date is kept as the stored text; nothing here parses it into a date.
			item.PatientBirthDate = record.GetValueOrDefault<string>(this._indexies["PatientBirthDate"]);

			if (!this._indexies.ContainsKey("PatientSex")) { this._indexies.Add("PatientSex", record.GetOrdinal("PatientSex")); }
			item.PatientSex = record.GetValueOrDefault<string>(this._indexies["PatientSex"]);

			if (!this._indexies.ContainsKey("PatientAge")) { this._indexies.Add("PatientAge", record.GetOrdinal("PatientAge")); }
			item.PatientAge = record.GetValueOrDefault<string>(this._indexies["PatientAge"]);

			if (!this._indexies.ContainsKey("StudyDescription")) { this._indexies.Add("StudyDescription", record.GetOrdinal("StudyDescription")); }
			item.StudyDescription = record.GetValueOrDefault<string>(this._indexies["StudyDescription"]);

			if (!this._indexies.ContainsKey("StudyID")) { this._indexies.Add("StudyID", record.GetOrdinal("StudyID")); }
			item.StudyID = record.GetValueOrDefault<string>(this._indexies["StudyID"]);

			if (!this._indexies.ContainsKey("StudyDate")) { this._indexies.Add("StudyDate", record.GetOrdinal("StudyDate")); }
			// StudyDate and StudyTime are separate text values and are not combined into one
			// DateTime.
			item.StudyDate = record.GetValueOrDefault<string>(this._indexies["StudyDate"]);

			if (!this._indexies.ContainsKey("StudyTime")) { this._indexies.Add("StudyTime", record.GetOrdinal("StudyTime")); }
			item.StudyTime = record.GetValueOrDefault<string>(this._indexies["StudyTime"]);

			if (!this._indexies.ContainsKey("AccessionNumber")) { this._indexies.Add("AccessionNumber", record.GetOrdinal("AccessionNumber")); }
			item.AccessionNumber = record.GetValueOrDefault<string>(this._indexies["AccessionNumber"]);

			if (!this._indexies.ContainsKey("InstitutionName")) { this._indexies.Add("InstitutionName", record.GetOrdinal("InstitutionName")); }
			item.InstitutionName = record.GetValueOrDefault<string>(this._indexies["InstitutionName"]);

			if (!this._indexies.ContainsKey("SeriesNumber")) { this._indexies.Add("SeriesNumber", record.GetOrdinal("SeriesNumber")); }
			// SeriesNumber is read as int?, so the entity can carry a number or no value.
			item.SeriesNumber = record.GetValueOrDefault<int?>(this._indexies["SeriesNumber"]);

			if (!this._indexies.ContainsKey("SeriesDate")) { this._indexies.Add("SeriesDate", record.GetOrdinal("SeriesDate")); }
			item.SeriesDate = record.GetValueOrDefault<string>(this._indexies["SeriesDate"]);

			if (!this._indexies.ContainsKey("SeriesTime")) { this._indexies.Add("SeriesTime", record.GetOrdinal("SeriesTime")); }
			item.SeriesTime = record.GetValueOrDefault<string>(this._indexies["SeriesTime"]);

			if (!this._indexies.ContainsKey("SeriesDescription")) { this._indexies.Add("SeriesDescription", record.GetOrdinal("SeriesDescription")); }
			item.SeriesDescription = record.GetValueOrDefault<string>(this._indexies["SeriesDescription"]);

			if (!this._indexies.ContainsKey("Modality")) { this._indexies.Add("Modality", record.GetOrdinal("Modality")); }
			item.Modality = record.GetValueOrDefault<string>(this._indexies["Modality"]);

			if (!this._indexies.ContainsKey("BodypartExamined")) { this._indexies.Add("BodypartExamined", record.GetOrdinal("BodypartExamined")); }
			item.BodypartExamined = record.GetValueOrDefault<string>(this._indexies["BodypartExamined"]);

			if (!this._indexies.ContainsKey("ImageType")) { this._indexies.Add("ImageType", record.GetOrdinal("ImageType")); }
			item.ImageType = record.GetValueOrDefault<string>(this._indexies["ImageType"]);

			if (!this._indexies.ContainsKey("InstanceNumber")) { this._indexies.Add("InstanceNumber", record.GetOrdinal("InstanceNumber")); }
			// This is the same column that DefaultOrderBys sorts on.
			item.InstanceNumber = record.GetValueOrDefault<int?>(this._indexies["InstanceNumber"]);

			if (!this._indexies.ContainsKey("PixelSpacing")) { this._indexies.Add("PixelSpacing", record.GetOrdinal("PixelSpacing")); }
			// Spacing, slice and orientation values are kept as whole strings; nothing here splits
			// them or converts them to numbers.
			item.PixelSpacing = record.GetValueOrDefault<string>(this._indexies["PixelSpacing"]);

			if (!this._indexies.ContainsKey("PixelAspectRatio")) { this._indexies.Add("PixelAspectRatio", record.GetOrdinal("PixelAspectRatio")); }
			item.PixelAspectRatio = record.GetValueOrDefault<string>(this._indexies["PixelAspectRatio"]);

			if (!this._indexies.ContainsKey("SliceThickness")) { this._indexies.Add("SliceThickness", record.GetOrdinal("SliceThickness")); }
			item.SliceThickness = record.GetValueOrDefault<string>(this._indexies["SliceThickness"]);

			if (!this._indexies.ContainsKey("SpacingBetweenSlices")) { this._indexies.Add("SpacingBetweenSlices", record.GetOrdinal("SpacingBetweenSlices")); }
			item.SpacingBetweenSlices = record.GetValueOrDefault<string>(this._indexies["SpacingBetweenSlices"]);

			if (!this._indexies.ContainsKey("SliceLocation")) { this._indexies.Add("SliceLocation", record.GetOrdinal("SliceLocation")); }
			item.SliceLocation = record.GetValueOrDefault<string>(this._indexies["SliceLocation"]);

			if (!this._indexies.ContainsKey("PatientOrientation")) { this._indexies.Add("PatientOrientation", record.GetOrdinal("PatientOrientation")); }
			item.PatientOrientation = record.GetValueOrDefault<string>(this._indexies["PatientOrientation"]);

			if (!this._indexies.ContainsKey("ImagePositionPatient")) { this._indexies.Add("ImagePositionPatient", record.GetOrdinal("ImagePositionPatient")); }
			item.ImagePositionPatient = record.GetValueOrDefault<string>(this._indexies["ImagePositionPatient"]);

			if (!this._indexies.ContainsKey("ImageOrientationPatient")) { this._indexies.Add("ImageOrientationPatient", record.GetOrdinal("ImageOrientationPatient")); }
			item.ImageOrientationPatient = record.GetValueOrDefault<string>(this._indexies["ImageOrientationPatient"]);

			if (!this._indexies.ContainsKey("PhotoMatricInterpretation")) { this._indexies.Add("PhotoMatricInterpretation", record.GetOrdinal("PhotoMatricInterpretation")); }
			item.PhotoMatricInterpretation = record.GetValueOrDefault<string>(this._indexies["PhotoMatricInterpretation"]);

			if (!this._indexies.ContainsKey("Width")) { this._indexies.Add("Width", record.GetOrdinal("Width")); }
			// Image dimensions are read as int?.
			item.Width = record.GetValueOrDefault<int?>(this._indexies["Width"]);

			if (!this._indexies.ContainsKey("Height")) { this._indexies.Add("Height", record.GetOrdinal("Height")); }
			item.Height = record.GetValueOrDefault<int?>(this._indexies["Height"]);

			if (!this._indexies.ContainsKey("RescaleIntercept")) { this._indexies.Add("RescaleIntercept", record.GetOrdinal("RescaleIntercept")); }
			// RescaleIntercept is read as int? while RescaleSlope uses double?. A change to either
			// column's type must keep matching these type arguments.
			item.RescaleIntercept = record.GetValueOrDefault<int?>(this._indexies["RescaleIntercept"]);

			if (!this._indexies.ContainsKey("RescaleSlope")) { this._indexies.Add("RescaleSlope", record.GetOrdinal("RescaleSlope")); }
			item.RescaleSlope = record.GetValueOrDefault<double?>(this._indexies["RescaleSlope"]);

			if (!this._indexies.ContainsKey("RescaleType")) { this._indexies.Add("RescaleType", record.GetOrdinal("RescaleType")); }
			item.RescaleType = record.GetValueOrDefault<string>(this._indexies["RescaleType"]);

			if (!this._indexies.ContainsKey("WindowWidth")) { this._indexies.Add("WindowWidth", record.GetOrdinal("WindowWidth")); }
			// Window width and center stay text, like the geometry values above.
			item.WindowWidth = record.GetValueOrDefault<string>(this._indexies["WindowWidth"]);

			if (!this._indexies.ContainsKey("WindowCenter")) { this._indexies.Add("WindowCenter", record.GetOrdinal("WindowCenter")); }
			item.WindowCenter = record.GetValueOrDefault<string>(this._indexies["WindowCenter"]);

			if (!this._indexies.ContainsKey("SamplesPerPixel")) { this._indexies.Add("SamplesPerPixel", record.GetOrdinal("SamplesPerPixel")); }
			// Pixel layout values (samples, planar configuration, bit counts, representation) are
			// all read as int?.
			item.SamplesPerPixel = record.GetValueOrDefault<int?>(this._indexies["SamplesPerPixel"]);

			if (!this._indexies.ContainsKey("PlanarConfiguration")) { this._indexies.Add("PlanarConfiguration", record.GetOrdinal("PlanarConfiguration")); }
			item.PlanarConfiguration = record.GetValueOrDefault<int?>(this._indexies["PlanarConfiguration"]);

			if (!this._indexies.ContainsKey("BitsAllocated")) { this._indexies.Add("BitsAllocated", record.GetOrdinal("BitsAllocated")); }
			item.BitsAllocated = record.GetValueOrDefault<int?>(this._indexies["BitsAllocated"]);

			if (!this._indexies.ContainsKey("BitsStored")) { this._indexies.Add("BitsStored", record.GetOrdinal("BitsStored")); }
			item.BitsStored = record.GetValueOrDefault<int?>(this._indexies["BitsStored"]);

			if (!this._indexies.ContainsKey("HighBit")) { this._indexies.Add("HighBit", record.GetOrdinal("HighBit")); }
			item.HighBit = record.GetValueOrDefault<int?>(this._indexies["HighBit"]);

			if (!this._indexies.ContainsKey("PixelRepresentation")) { this._indexies.Add("PixelRepresentation", record.GetOrdinal("PixelRepresentation")); }
			item.PixelRepresentation = record.GetValueOrDefault<int?>(this._indexies["PixelRepresentation"]);

			if (!this._indexies.ContainsKey("PixelData")) { this._indexies.Add("PixelData", record.GetOrdinal("PixelData")); }
			// PixelData is read as int?, so the entity holds a number for it and not pixel bytes.
			item.PixelData = record.GetValueOrDefault<int?>(this._indexies["PixelData"]);

			if (!this._indexies.ContainsKey("LossyImageCompression")) { this._indexies.Add("LossyImageCompression", record.GetOrdinal("LossyImageCompression")); }
			item.LossyImageCompression = record.GetValueOrDefault<string>(this._indexies["LossyImageCompression"]);

			if (!this._indexies.ContainsKey("FileSize")) { this._indexies.Add("FileSize", record.GetOrdinal("FileSize")); }
			// FileSize uses long and NumberOfFrames uses int, both non-nullable type arguments,
			// unlike the int? columns above.
			item.FileSize = record.GetValueOrDefault<long>(this._indexies["FileSize"]);

			if (!this._indexies.ContainsKey("Created")) { this._indexies.Add("Created", record.GetOrdinal("Created")); }
			// Created goes through GetDateTime directly, so the column must hold a date/time value
			// in every row.
			item.Created = record.GetDateTime(this._indexies["Created"]);

			if (!this._indexies.ContainsKey("NumberOfFrames")) { this._indexies.Add("NumberOfFrames", record.GetOrdinal("NumberOfFrames")); }
			item.NumberOfFrames = record.GetValueOrDefault<int>(this._indexies["NumberOfFrames"]);

			if (!this._indexies.ContainsKey("Sender")) { this._indexies.Add("Sender", record.GetOrdinal("Sender")); }
			item.Sender = record.GetValueOrDefault<string>(this._indexies["Sender"]);

			if (!this._indexies.ContainsKey("Method")) { this._indexies.Add("Method", record.GetOrdinal("Method")); }
			// Method is read with GetInt32 directly, like Created, rather than through
			// GetValueOrDefault.
			item.Method = record.GetInt32(this._indexies["Method"]);

			return item;
		}
	}
}
