/*
 * Turns DICOM directory records (DIRStudy, DIRSeries, DIRImage) into the flat Study, Series and
 * Instance entities by copying their attributes field by field. Each converter returns null when
 * given a null source record. ToStudy and ToSeries read only their own record. ToInstance also
 * takes the owning study and series records and copies patient, study and series attributes onto
 * every instance, so one instance row carries its whole context.
 */
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.Imaging;
using CALVATIA.DSP.Entities;
using System;

namespace DICOMHost
{
	static class Extensions
	{
		/// <summary>
		/// Study sınıfında, <paramref name="value"/>'un property'lerini set eder
		/// </summary>
		/// <param name="value"></param>
		public static Study ToStudy(this DIRStudy value)
		{
			if (value == null)
				return null;

			var entity = new Study();
			entity.AccessionNumber = value.AccessionNumber;
			entity.ModalitiesInStudy = value.ModalitiesInStudy;
			// Multi-valued DICOM attributes separate values with a backslash, and these are turned
			// into spaces, so "CT\MR" is stored as "CT MR"; a null or empty value is kept as it
			// is.
			if (!String.IsNullOrEmpty(entity.ModalitiesInStudy))
			{
				entity.ModalitiesInStudy = entity.ModalitiesInStudy.Replace("\\", " ");
			}
			entity.StudyDate = value.StudyDate;
			entity.StudyDescription = value.StudyDescription;
			entity.StudyID = value.StudyID;
			entity.StudyInstanceUID = value.StudyInstanceUID;
			entity.StudyTime = value.StudyTime;
			// The patient attributes are read through value.DIRPatient without a check, so a study
			// record without a patient record fails here.
			entity.PatientAge = value.DIRPatient.PatientAge;
			entity.PatientBirthDate = value.DIRPatient.PatientBirthDate;
			entity.PatientComments = value.DIRPatient.PatientComments;
			entity.PatientID = value.DIRPatient.PatientID;
			entity.PatientName = value.DIRPatient.PatientName;
			entity.PatientSex = value.DIRPatient.PatientSex;
			entity.SpecificCharacterSet = value.SpecificCharacterSet;
			entity.NumberOfStudyRelatedInstances = (int)value.NumberOfStudyRelatedInstances;
			entity.NumberOfStudyRelatedSeries = (int)value.NumberOfStudyRelatedSeries;
			return entity;
		}

		/// <summary>
		/// Series tablosu , <paramref name="value"/> ile aynı property'lere sahip hale getirilir.
		/// </summary>
		/// <param name="value"></param>
		public static Series ToSeries(this DIRSeries value)
		{
			if (value == null)
				return null;

			// Built from the series record alone; StudyInstanceUID comes from the series itself
			// and links the row back to its study.
			return new Series
			{
				BodypartExamined = value.BodypartExamined,
				Modality = value.Modality,
				NumberOfSeriesRelatedInstances = (int)value.NumberOfSeriesRelatedInstances,
				SeriesDate = value.SeriesDate,
				SeriesDescription = value.SeriesDescription,
				SeriesInstanceUID = value.SeriesInstanceUID,
				SeriesNumber = value.SeriesNumber.ToInt32(),
				SeriesTime = value.SeriesTime,
				SpecificCharacterSet = value.SpecificCharacterSet,
				StudyInstanceUID = value.StudyInstanceUID
			};
		}

		/// <summary>
		/// instance tablosu , <paramref name="value"/> ile aynı property'lere sahip hale getirilir.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="study"></param>
		/// <param name="series"></param>
		public static Instance ToInstance(this DIRImage value, DIRStudy study, DIRSeries series)
		{
			// Only value is null-checked, so study, series and study.DIRPatient must be non-null
			// whenever an image is passed.
			if (value == null)
				return null;

			var entity = new Instance();

			entity.SOPInstanceUID = value.SOPInstanceUID;
			// An image whose own SOPInstanceUID is null or empty falls back to the UID referenced
			// in the file, while the transfer syntax and SOP class always come from the referenced
			// fields.
			if (String.IsNullOrEmpty(entity.SOPInstanceUID))
				entity.SOPInstanceUID = value.ReferencedSOPInstanceUIDInFile;
			entity.TransferSyntaxUID = value.ReferencedTransferSyntaxUIDInFile;
			entity.SOPClassUID = value.ReferencedSOPClassUIDInFile;
			entity.ImageType = value.ImageType;
			entity.SeriesInstanceUID = value.SeriesInstanceUID;
			entity.InstanceNumber = value.InstanceNumber.ToInt32();
			// The study UID comes from the study argument and the series UID from the image, so a
			// study argument that does not own this image gives an instance with mismatched keys.
			entity.StudyInstanceUID = study.StudyInstanceUID;

			// The attributes below are copied as they stand from the study, patient and series
			// records, with SeriesNumber converted to int the same way ToSeries does it.
			entity.AccessionNumber = study.AccessionNumber;
			entity.BodypartExamined = series.BodypartExamined;
			entity.Modality = series.Modality;
			entity.PatientAge = study.DIRPatient.PatientAge;
			entity.PatientBirthDate = study.DIRPatient.PatientBirthDate;
			entity.PatientComments = study.DIRPatient.PatientComments;
			entity.PatientID = study.DIRPatient.PatientID;
			entity.PatientName = study.DIRPatient.PatientName;
			entity.PatientSex = study.DIRPatient.PatientSex;

			entity.SeriesDate = series.SeriesDate;
			entity.SeriesDescription = series.SeriesDescription;
			entity.SeriesNumber = series.SeriesNumber.ToInt32();
			entity.SeriesTime = series.SeriesTime;

			entity.StudyDate = study.StudyDate;
			entity.StudyDescription = study.StudyDescription;
			entity.StudyID = study.StudyID;
			entity.StudyTime = study.StudyTime;

			entity.FileSize = value.FileSize;
			entity.NumberOfFrames = value.NumberOfFrames;

			return entity;
		}
	}
}
