/*
 * Builds an in-memory DICOM directory model (a DIR holding patient, study, series and image
 * records) in one of two ways: by scanning a folder of DICOM files on a background task, or by
 * parsing the directory record sequence of an existing directory file. Both ways first check a
 * fixed four-byte marker at offset 128, then read elements one after another through ElementReader
 * until the stream ends. The folder scan groups files by study, series and SOP instance UID in
 * dictionaries. The file parser instead attaches each record to the most recently read record of
 * the parent type, so the order of records in the sequence decides the hierarchy.
 */
using CALVATIA.DICOM3.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CALVATIA.DICOM3.IO
{
	public static class DIRReader
	{

		/// <summary>
		/// Scans on a worker thread and calls progress with (total files, files handled so far,
		/// exception or null) after each file. A file whose parsing throws is reported twice: once
		/// with the exception, then again with null. Returns null when the folder does not exist or
		/// when no file held pixel data.
		/// </summary>
		public static Task<DIR> ReadFolder(string folder, bool includeSubFolder, Action<int, int, Exception> progress)
		{
			return Task.Run<DIR>(() =>
			{
				DirectoryInfo folderInfo = new DirectoryInfo(folder);
				if (folderInfo.Exists == false)
					return null;

				// Searching subfolders too makes ReferencedFileID paths include the subfolder
				// part, e.g. "A\1" instead of "1".
				SearchOption option = includeSubFolder ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

				FileInfo[] files = folderInfo.GetFiles("*", option);
				if (files == null)
					return null;

				int numberOfAllFiles = files.Length;

				// One patient is created for each distinct study, so the same person appearing in
				// two studies gets two patient records.
				List<DIRPatient> patientList = new List<DIRPatient>();
				// Keyed by UID, so repeated studies, series and instances across files are merged
				// into one entry each.
				Dictionary<string, DIRStudy> studies = new Dictionary<string, DIRStudy>();
				Dictionary<string, DIRSeries> series = new Dictionary<string, DIRSeries>();
				Dictionary<string, DIRImage> images = new Dictionary<string, DIRImage>();

				// Length of the folder prefix, cut from each file's full name to build its
				// relative ReferencedFileID.
				int idx_folder = folder.Length;
				int readFileCount = 0;
				foreach (var file in files)
				{
					readFileCount++;
					using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						try
						{
							ElementSet set = null;
							// The inner try reports a parse error and then falls through to the
							// null branch below, so a bad file is skipped rather than ending the
							// scan.
							try
							{
								set = ReadElementSet(fs);
							}
							catch (Exception e)
							{
								progress.Invoke(numberOfAllFiles, readFileCount, e);
								set = null;
							}

							if (set == null)
							{
								progress.Invoke(numberOfAllFiles, readFileCount, null);
								continue;
							}

							// Only files with pixel data become images; other DICOM files are
							// skipped but still count toward progress.
							if (set.Contains(Tag.PIXEL_DATA) == false)
							{
								progress.Invoke(numberOfAllFiles, readFileCount, null);
								continue;
							}

							// Fallback character set when the tag is absent or has no values; it
							// is passed to every character-set-aware string read for this file.
							string[] specificCharSet = { "ISO 2022 IR 6" };
							if (set.Contains(Tag.SPECIFIC_CHARACTER_SET))
							{
								string[] tempSCS = Util.DataReader.ReadStringArray(set[Tag.SPECIFIC_CHARACTER_SET]);
								if (tempSCS.Length > 0)
									specificCharSet = tempSCS;
							}


							string studyUID = Util.DataReader.ReadString(set[Tag.STUDY_INSTANCE_UID]);
							DIRStudy std;
							DIRPatient patient;
							// Only the first file seen for a study creates its patient and study
							// from that file's tags; later files of the study reuse them
							// unchanged.
							if (studies.ContainsKey(studyUID))
								std = studies[studyUID];
							else
							{
								patient = new DIRPatient(specificCharSet);
								if (set.Contains(Tag.PATIENT_AGE))
									patient.PatientAge = Util.DataReader.ReadString(set[Tag.PATIENT_AGE]);

								if (set.Contains(Tag.PATIENT_BIRTH_DATE))
									patient.PatientBirthDate = Util.DataReader.ReadDateString(set[Tag.PATIENT_BIRTH_DATE]);

								if (set.Contains(Tag.PATIENT_COMMENTS))
									patient.PatientComments = Util.DataReader.ReadString(set[Tag.PATIENT_COMMENTS], specificCharSet);

								if (set.Contains(Tag.PATIENT_ID))
									patient.PatientID = Util.DataReader.ReadString(set[Tag.PATIENT_ID], specificCharSet);

								if (set.Contains(Tag.PATIENT_NAME))
									patient.PatientName = Util.DataReader.ReadString(set[Tag.PATIENT_NAME], specificCharSet);

								if (set.Contains(Tag.PATIENT_SEX))
									patient.PatientSex = Util.DataReader.ReadString(set[Tag.PATIENT_SEX]);

								std = new DIRStudy(patient, specificCharSet);
								if (set.Contains(Tag.ACCESSION_NUMBER))
									std.AccessionNumber = Util.DataReader.ReadString(set[Tag.ACCESSION_NUMBER], specificCharSet);

								if (set.Contains(Tag.MODALITIES_IN_STUDY))
								{
									std.ModalitiesInStudy = Util.DataReader.ReadString(set[Tag.MODALITIES_IN_STUDY]);
									if (!string.IsNullOrEmpty(std.ModalitiesInStudy))
									{
										// Backslash-separated multiple values become
										// space-separated, e.g. "CT\MR" becomes "CT MR".
										std.ModalitiesInStudy = std.ModalitiesInStudy.Replace("\\", " ");
									}
								}

								if (set.Contains(Tag.STUDY_DATE))
									std.StudyDate = Util.DataReader.ReadDateString(set[Tag.STUDY_DATE]);

								if (set.Contains(Tag.STUDY_DESCRIPTION))
									std.StudyDescription = Util.DataReader.ReadString(set[Tag.STUDY_DESCRIPTION], specificCharSet);

								if (set.Contains(Tag.STUDY_ID))
									std.StudyID = Util.DataReader.ReadString(set[Tag.STUDY_ID], specificCharSet);

								if (set.Contains(Tag.STUDY_INSTANCE_UID))
									std.StudyInstanceUID = studyUID;

								if (set.Contains(Tag.STUDY_TIME))
									std.StudyTime = Util.DataReader.ReadTimeString(set[Tag.STUDY_TIME]);

								studies.Add(studyUID, std);
								patientList.Add(patient);
							}

							string seriesUID = Util.DataReader.ReadString(set[Tag.SERIES_INSTANCE_UID]);
							DIRSeries srs;
							if (series.ContainsKey(seriesUID))
							{
								srs = series[seriesUID];
							}
							else
							{
								srs = new DIRSeries(studyUID, specificCharSet);
								if (set.Contains(Tag.MODALITY))
								{
									srs.Modality = Util.DataReader.ReadString(set[Tag.MODALITY]);
									// A series modality is appended only if the study's list does
									// not already contain it as a substring, e.g. "CT" plus a new
									// "PT" series gives "CT PT", while "MR" added to "CT MR"
									// leaves it as it is.
									if (!string.IsNullOrEmpty(std.ModalitiesInStudy))
									{
										if (!string.IsNullOrEmpty(srs.Modality) && !std.ModalitiesInStudy.Contains(srs.Modality))
										{
											std.ModalitiesInStudy = std.ModalitiesInStudy + " " + srs.Modality;
										}
									}
									else
										std.ModalitiesInStudy = srs.Modality;
								}

								if (set.Contains(Tag.SERIES_DATE))
									srs.SeriesDate = Util.DataReader.ReadDateString(set[Tag.SERIES_DATE]);

								if (set.Contains(Tag.SERIES_DESCRIPTION))
									srs.SeriesDescription = Util.DataReader.ReadString(set[Tag.SERIES_DESCRIPTION], specificCharSet);

								if (set.Contains(Tag.SERIES_INSTANCE_UID))
									srs.SeriesInstanceUID = seriesUID;

								if (set.Contains(Tag.SERIES_NUMBER))
									srs.SeriesNumber = Util.DataReader.ReadString(set[Tag.SERIES_NUMBER]);

								if (set.Contains(Tag.SERIES_TIME))
									srs.SeriesTime = Util.DataReader.ReadTimeString(set[Tag.SERIES_TIME]);

								if (set.Contains(Tag.BODY_PART_EXAMINED))
									srs.BodypartExamined = Util.DataReader.ReadString(set[Tag.BODY_PART_EXAMINED], specificCharSet);

								series.Add(seriesUID, srs);
								// Counted only when a series UID is seen for the first time, so
								// additional files of the same series do not raise the study's
								// series count.
								std.NumberOfStudyRelatedSeries++;
							}

							string uid = Util.DataReader.ReadString(set[Tag.SOP_INSTANCE_UID]);
							// A later file with an already seen SOP instance UID adds nothing and
							// changes no counters, but it is still reported as progress.
							if (!images.ContainsKey(uid))
							{
								DIRImage img = new DIRImage(seriesUID, specificCharSet);

								if (set.Contains(Tag.IMAGE_TYPE))
									img.ImageType = Util.DataReader.ReadString(set[Tag.IMAGE_TYPE]);

								if (set.Contains(Tag.INSTANCE_NUMBER))
									img.InstanceNumber = Util.DataReader.ReadString(set[Tag.INSTANCE_NUMBER]);

								if (set.Contains(Tag.SOP_CLASS_UID))
									img.ReferencedSOPClassUIDInFile = Util.DataReader.ReadString(set[Tag.SOP_CLASS_UID]);

								img.ReferencedSOPInstanceUIDInFile = uid;

								if (set.Contains(Tag.TRANSFER_SYNTAX_UID))
									img.ReferencedTransferSyntaxUIDInFile = Util.DataReader.ReadString(set[Tag.TRANSFER_SYNTAX_UID]);

								img.SOPInstanceUID = uid;
								img.StudyInstanceUID = studyUID;
								// Relative path with leading separators removed, e.g. folder
								// "D:\x" and file "D:\x\A\1" give "A\1".
								img.ReferencedFileID = file.FullName.Substring(idx_folder).TrimStart('\\', '/');

								// Size of the whole file in bytes, taken from the open stream.
								img.FileSize = fs.Length;
								img.NumberOfFrames = 1;
								if (set.Contains(Tag.NUMBER_OF_FRAMES))
									img.NumberOfFrames = Util.DataReader.ReadInt32(set[Tag.NUMBER_OF_FRAMES]) ?? 1;

								images.Add(uid, img);

								std.NumberOfStudyRelatedInstances++;
								srs.NumberOfSeriesRelatedInstances++;
							}

							progress.Invoke(numberOfAllFiles, readFileCount, null);
						}
						catch (Exception e)
						{
							progress.Invoke(numberOfAllFiles, readFileCount, e);
							continue;
						}
					}
				}

				// Returning null here lets callers tell apart "nothing usable found" and an empty
				// directory.
				if (patientList.Count == 0)
					return null;

				// FilePath points to a DICOMDIR inside the scanned folder; nothing is written to
				// disk here. Each scan gets a fresh SOP instance UID.
				DIR dir = new DIR()
				{
					Patients = patientList.ToArray(),
					Studies = studies.Values.ToArray(),
					Series = series.Values.ToArray(),
					Images = images.Values.ToArray(),
					FileSetID = "",
					ImplementationClassUID = "1.2.392.200224.1.2050",
					ImplementationVersionName = "2.0",
					SOPInstanceUID = (string)CreateNewUID(),
					FilePath = Path.Combine(folder, "DICOMDIR"),
				};


				return dir;
			});
			
		}

		/// <summary>
		/// Appends the decimal value of each of the GUID's 16 bytes to a fixed prefix ending in
		/// ".". For example, bytes 0, 0, 7, 200, 0 give "7", "200" and "0", i.e. "72000", because
		/// only zeros directly after the dot are dropped. The result is cut to 64 characters.
		/// </summary>
		private static UID CreateNewUID()
		{
			int key = 1230;
			string str = "1.2.392.200224.1." + key.ToString() + ".";
			Guid guid = System.Guid.NewGuid();
			byte[] byteData = guid.ToByteArray();

			foreach (var b in byteData)
			{
				// A component never starts with 0, so zero bytes right after a dot are skipped.
				if (!(b == 0 && str.EndsWith(".")))
					str += b.ToString();
				// Stops once the string has more than 64 characters; the check below then trims it
				// to exactly 64.
				if (str.Length > 64)
					break;
			}

			if (str.Length > 64)
				str = str.Substring(0, 64);

			return new UID(str);
		}

		/// <summary>
		/// Returns null for a null stream, for a stream shorter than 132 bytes (128 bytes before
		/// the marker plus the 4 marker bytes), or for a marker mismatch. Otherwise it returns
		/// every element up to the end of the stream. Exceptions thrown by the reader reach the
		/// caller, which in ReadFolder reports them through progress.
		/// </summary>
		private static ElementSet ReadElementSet(Stream input)
		{
			ElementSet set = null;
			if (input != null)
			{
				using (ElementReader reader = new ElementReader(input, true))
				{
					if (input.Length < 132)
						return null;

					// Jumps straight to the marker; the 128 bytes before it are not read.
					input.Position = 128;

					// Read Header
					if (((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte()) != 0x4449434D)
						return null;

					long end = input.Length;

					set = new ElementSet();
					// Ends when the reader's reads have moved the position to the stream length;
					// each pass adds one top-level element.
					while (end > input.Position)
					{
						set.Add(reader.Read());
					}
				}
			}

			return set;
		}

		/// <summary>
		/// Returns null when the file does not exist; otherwise the stream overload's exceptions
		/// propagate. The full path of the file read is stored on the result.
		/// </summary>
		public static DIR Read(string file)
		{
			FileInfo info = new FileInfo(file);
			if (info.Exists)
			{
				using (FileStream fs = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					DIR dir = Read(fs);
					if(dir == null)
						return null;

					dir.FilePath = info.FullName;
					return dir;
				}
			}

			return null;
		}

		/// <summary>
		/// Throws on a null stream, on a stream shorter than 132 bytes, on a marker mismatch, or
		/// when the stream ends before a directory record sequence. Returns as soon as that
		/// sequence has been handled, so only header fields that come before it are kept.
		/// </summary>
		public static DIR Read(Stream input)
		{
			if (input == null)
				throw new Exception();

			using (ElementReader reader = new ElementReader(input, true))
			{
				if (input.Length < 132)
					throw new Exception();

				input.Position = 128;

				// Read Header
				if (((input.ReadByte() << 24) + (input.ReadByte() << 16) + (input.ReadByte() << 8) + input.ReadByte()) != 0x4449434D)
					throw new Exception();

				DIR dir = new DIR();

				long end = input.Length;
				while (end > input.Position)
				{
					Element element;
					element = reader.Read();

					switch (element.Tag)
					{
						case Tag.MEDIA_STORAGE_SOP_INSTANCE_UID:
							dir.SOPInstanceUID = Util.DataReader.ReadString(element);
							break;

						case Tag.IMPLEMENTATION_CLASS_UID:
							dir.ImplementationClassUID = Util.DataReader.ReadString(element);
							break;

						case Tag.IMPLEMENTATION_VERSION_NAME:
							dir.ImplementationVersionName = Util.DataReader.ReadString(element);
							break;

						case Tag.FILE_SET_ID:
							dir.FileSetID = Util.DataReader.ReadString(element);
							break;

						case Tag.DIRECTORY_RECORD_SEQUENCE:

							List<DIRPatient> patients = new List<DIRPatient>();
							List<DIRStudy> studies = new List<DIRStudy>();
							List<DIRSeries> series = new List<DIRSeries>();
							List<DIRImage> images = new List<DIRImage>();

							// Records are read in sequence order; items with no nested elements
							// are skipped.
							foreach (var item in reader.Read(element))
							{
								if (item.HasItems)
								{
									ElementSet set = new ElementSet();
									foreach (var element2 in reader.Read(item))
									{
										set.Add(element2);
									}

									// Records without a type are skipped. Types other than the
									// four handled below do nothing in the switch, but they do not
									// break the parent links.
									if (set.Contains(Tag.DIRECTORY_RECORD_TYPE) == false)
										continue;

									string recordType = Util.DataReader.ReadString(set[Tag.DIRECTORY_RECORD_TYPE]);

									string[] specificCharSet = { "ISO 2022 IR 6" };
									if (set.Contains(Tag.SPECIFIC_CHARACTER_SET))
									{
										string[] tempSCS = Util.DataReader.ReadStringArray(set[Tag.SPECIFIC_CHARACTER_SET]);
										if (tempSCS.Length > 0)
											specificCharSet = tempSCS;
									}

									switch (recordType)
									{
										case "PATIENT":
											// Adding a patient makes it the parent for the STUDY
											// records that follow.
											patients.Add(new DIRPatient(specificCharSet));
											DIRPatient patient = patients[patients.Count - 1];
											if (set.Contains(Tag.PATIENT_AGE))
												patient.PatientAge = Util.DataReader.ReadString(set[Tag.PATIENT_AGE]);

											if (set.Contains(Tag.PATIENT_BIRTH_DATE))
												patient.PatientBirthDate = Util.DataReader.ReadDateString(set[Tag.PATIENT_BIRTH_DATE]);

											if (set.Contains(Tag.PATIENT_COMMENTS))
												patient.PatientComments = Util.DataReader.ReadString(set[Tag.PATIENT_COMMENTS], specificCharSet);

											if (set.Contains(Tag.PATIENT_ID))
												patient.PatientID = Util.DataReader.ReadString(set[Tag.PATIENT_ID], specificCharSet);

											if (set.Contains(Tag.PATIENT_NAME))
												patient.PatientName = Util.DataReader.ReadString(set[Tag.PATIENT_NAME], specificCharSet);

											if (set.Contains(Tag.PATIENT_SEX))
												patient.PatientSex = Util.DataReader.ReadString(set[Tag.PATIENT_SEX]);
											break;

										case "STUDY":
											// Attaches the study to the last patient read. A STUDY
											// record before any PATIENT record indexes -1 and
											// throws ArgumentOutOfRangeException out of Read.
											studies.Add(new DIRStudy(patients[patients.Count - 1], specificCharSet));
											DIRStudy study = studies[studies.Count - 1];
											if (set.Contains(Tag.ACCESSION_NUMBER))
												study.AccessionNumber = Util.DataReader.ReadString(set[Tag.ACCESSION_NUMBER], specificCharSet);

											if (set.Contains(Tag.MODALITIES_IN_STUDY))
											{
												study.ModalitiesInStudy = Util.DataReader.ReadString(set[Tag.MODALITIES_IN_STUDY]);
												if (!string.IsNullOrEmpty(study.ModalitiesInStudy))
												{
													study.ModalitiesInStudy = study.ModalitiesInStudy.Replace("\\", " ");
												}
											}

											if (set.Contains(Tag.STUDY_DATE))
												study.StudyDate = Util.DataReader.ReadDateString(set[Tag.STUDY_DATE]);

											if (set.Contains(Tag.STUDY_DESCRIPTION))
												study.StudyDescription = Util.DataReader.ReadString(set[Tag.STUDY_DESCRIPTION], specificCharSet);

											if (set.Contains(Tag.STUDY_ID))
												study.StudyID = Util.DataReader.ReadString(set[Tag.STUDY_ID], specificCharSet);

											if (set.Contains(Tag.STUDY_INSTANCE_UID))
												study.StudyInstanceUID = Util.DataReader.ReadString(set[Tag.STUDY_INSTANCE_UID]);

											if (set.Contains(Tag.STUDY_TIME))
												study.StudyTime = Util.DataReader.ReadTimeString(set[Tag.STUDY_TIME]);
											break;


										case "SERIES":
											// The series takes the StudyInstanceUID of the last
											// study read. If that study had no UID tag, the value
											// passed is whatever DIRStudy holds by default.
											DIRSeries srs = new DIRSeries(studies[studies.Count - 1].StudyInstanceUID, specificCharSet);
											DIRStudy std = studies[studies.Count - 1];
											if (set.Contains(Tag.MODALITY))
											{
												srs.Modality = Util.DataReader.ReadString(set[Tag.MODALITY]);
												if(!string.IsNullOrEmpty(std.ModalitiesInStudy))
												{
													if(!string.IsNullOrEmpty(srs.Modality) && !std.ModalitiesInStudy.Contains(srs.Modality))
													{
														std.ModalitiesInStudy = std.ModalitiesInStudy + " " + srs.Modality;
													}
												}
												else
													std.ModalitiesInStudy = srs.Modality;
											}

											if (set.Contains(Tag.SERIES_DATE))
												srs.SeriesDate = Util.DataReader.ReadDateString(set[Tag.SERIES_DATE]);

											if (set.Contains(Tag.SERIES_DESCRIPTION))
												srs.SeriesDescription = Util.DataReader.ReadString(set[Tag.SERIES_DESCRIPTION], specificCharSet);

											if (set.Contains(Tag.SERIES_INSTANCE_UID))
												srs.SeriesInstanceUID = Util.DataReader.ReadString(set[Tag.SERIES_INSTANCE_UID]);

											if (set.Contains(Tag.SERIES_NUMBER))
												srs.SeriesNumber = Util.DataReader.ReadString(set[Tag.SERIES_NUMBER]);

											if (set.Contains(Tag.SERIES_TIME))
												srs.SeriesTime = Util.DataReader.ReadTimeString(set[Tag.SERIES_TIME]);

											if (set.Contains(Tag.BODY_PART_EXAMINED))
												srs.BodypartExamined = Util.DataReader.ReadString(set[Tag.BODY_PART_EXAMINED], specificCharSet);

											series.Add(srs);
											std.NumberOfStudyRelatedSeries++;
											break;


										case "IMAGE":
											// The image is linked to the last study and the last
											// series read, and it raises both of their instance
											// counts.
											DIRStudy studyOfImage = studies[studies.Count - 1];
											DIRSeries seriesOfImage = series[series.Count - 1];
											// A missing tag leaves the one frame DIRImage starts
											// with.
											DIRImage img = new DIRImage(seriesOfImage.SeriesInstanceUID, specificCharSet);

											if (set.Contains(Tag.IMAGE_TYPE))
												img.ImageType = Util.DataReader.ReadString(set[Tag.IMAGE_TYPE]);

											if (set.Contains(Tag.INSTANCE_NUMBER))
												img.InstanceNumber = Util.DataReader.ReadString(set[Tag.INSTANCE_NUMBER]);

											if (set.Contains(Tag.REFERENCED_FILE_ID))
											{
												img.ReferencedFileID = Util.DataReader.ReadString(set[Tag.REFERENCED_FILE_ID], specificCharSet);
												if(!string.IsNullOrEmpty(img.ReferencedFileID))
												{
													// Leading backslashes are removed and the rest
													// become this system's separator, so read and
													// scanned IDs share one form.
													img.ReferencedFileID = img.ReferencedFileID.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
												}
											}

											if (set.Contains(Tag.REFERENCED_SOP_CLASS_UID_IN_FILE))
												img.ReferencedSOPClassUIDInFile = Util.DataReader.ReadString(set[Tag.REFERENCED_SOP_CLASS_UID_IN_FILE]);

											if (set.Contains(Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE))
												img.ReferencedSOPInstanceUIDInFile = Util.DataReader.ReadString(set[Tag.REFERENCED_SOP_INSTANCE_UID_IN_FILE]);

											if (set.Contains(Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE))
												img.ReferencedTransferSyntaxUIDInFile = Util.DataReader.ReadString(set[Tag.REFERENCED_TRANSFER_SYNTAX_UID_IN_FILE]);

											if (set.Contains(Tag.SOP_INSTANCE_UID))
												img.SOPInstanceUID = Util.DataReader.ReadString(set[Tag.SOP_INSTANCE_UID]);

											if (set.Contains(Tag.NUMBER_OF_FRAMES))
											{
												// An unreadable frame count falls back to 1, as in
												// the folder scan.
												img.NumberOfFrames = Util.DataReader.ReadInt32(set[Tag.NUMBER_OF_FRAMES]) ?? 1;
											}

											img.StudyInstanceUID = studyOfImage.StudyInstanceUID;

											images.Add(img);
											studyOfImage.NumberOfStudyRelatedInstances++;
											seriesOfImage.NumberOfSeriesRelatedInstances++;
											break;
									}
								}
							}

							// Arrays keep record order, which is also the order of the parent
							// links built above.
							dir.Patients = patients.ToArray();
							dir.Studies = studies.ToArray();
							dir.Series = series.ToArray();
							dir.Images = images.ToArray();
							return dir;
					}
				}
			}

			// Reached only when the stream ends without a directory record sequence element.
			throw new Exception();
		} // Read()
	}
}
