/*
 * Stores DICOM files in a study/series/instance folder tree under a main folder and any number of
 * backup folders. Copies go to {root}/{study}/{series}/{sop}.dcm. Deletes move the file into
 * {root}/Deleted/{study}/{series} and then prune folders left empty. Each public method runs the
 * three UIDs through CheckPathSegments before building paths, so each UID stays a single folder or
 * file name. Backup copies keep going after a folder fails, write an .err record under
 * MainFolder/BackupErrors, and report all failures together in one BackupErrorException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CALVATIA.DSP
{
	public class FileModel
	{
		public FileModel()
		{
		}

		/// <summary>
		/// Root for main copies, for the Deleted tree and for BackupErrors records. It must be set
		/// before any call, because Path.Combine throws on a null segment.
		/// </summary>
		public string MainFolder
		{
			get;
			set;
		}

		/// <summary>
		/// Null or empty makes both backup methods return true without touching disk.
		/// </summary>
		public string[] BackupFolders
		{
			get;
			set;
		}

		/// <summary>
		/// <para>sourceFile -> .../MainFolder/{StudyInstanceUID}/{SeriesInstanceUID}/{SOPInstanceUID}.dcm</para>
		/// </summary>
		public bool CopyMainFolder(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName]string memberName = "")
		{
			// All argument and source checks run before any folder is created, so a rejected call
			// leaves the tree unchanged.
			if (string.IsNullOrEmpty(studyInstanceUID))
			{
				throw new ArgumentNullException(studyInstanceUID);
			}
			if (string.IsNullOrEmpty(seriesInstanceUID))
			{
				throw new ArgumentNullException(seriesInstanceUID);
			}
			if (string.IsNullOrEmpty(sopIntanceUID))
			{
				throw new ArgumentNullException(sopIntanceUID);
			}
			if (!File.Exists(sourceFile))
			{
				throw new FileNotFoundException(nameof(sourceFile));
			}

			CheckPathSegments(studyInstanceUID, seriesInstanceUID, sopIntanceUID);

			// CreateDirectory also creates a missing study folder along with the series folder.
			string seriesFolder = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID);
			if (!Directory.Exists(seriesFolder))
			{
				Directory.CreateDirectory(seriesFolder);
			}

			string destFile = Path.Combine(seriesFolder, sopIntanceUID + ".dcm");
			// An existing copy is overwritten, and the result is only whether the destination
			// exists afterwards.
			File.Copy(sourceFile, destFile, true);
			return File.Exists(destFile);
		}

		public bool DeleteFromMainFolder(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName]string memberName = "")
		{
			// Segments are checked before the existence test. A missing file then returns true, so
			// deleting the same instance twice succeeds.
			CheckPathSegments(studyInstanceUID, seriesInstanceUID, sopIntanceUID);

			string seriesFolder = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID);
			string sourceFile = Path.Combine(seriesFolder, sopIntanceUID + ".dcm");

			if (!File.Exists(sourceFile))
			{
				return true;
			}

			if (string.IsNullOrEmpty(studyInstanceUID))
			{
				throw new ArgumentNullException(studyInstanceUID);
			}
			if (string.IsNullOrEmpty(seriesInstanceUID))
			{
				throw new ArgumentNullException(seriesInstanceUID);
			}
			if (string.IsNullOrEmpty(sopIntanceUID))
			{
				throw new ArgumentNullException(sopIntanceUID);
			}
			if (!File.Exists(sourceFile))
			{
				throw new FileNotFoundException(nameof(sourceFile));
			}

			// The file is copied into the Deleted tree before the original is removed, so a failed
			// copy throws and the original stays in place.
			string deleteSeriesFolder = Path.Combine(MainFolder, "Deleted", studyInstanceUID, seriesInstanceUID);
			if (!Directory.Exists(deleteSeriesFolder))
			{
				Directory.CreateDirectory(deleteSeriesFolder);
			}

			string deleteFile = Path.Combine(deleteSeriesFolder, sopIntanceUID + ".dcm");
			File.Copy(sourceFile, deleteFile, true);
			bool result = File.Exists(deleteFile);

			File.Delete(sourceFile);

			// Pruning runs only when the Deleted copy exists and the original is gone. The series
			// folder is pruned before the study folder, because the study folder can only be empty
			// once its last series folder is removed.
			if (result && !File.Exists(sourceFile))
			{
				this.DeleteNoneItemFolder(seriesFolder);
				string studyFolder = Path.Combine(MainFolder, studyInstanceUID);
				this.DeleteNoneItemFolder(studyFolder);
			}

			return result;
		}

		public bool DeleteFromBackupFolders(string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName]string memberName = "")
		{
			if (string.IsNullOrEmpty(studyInstanceUID))
			{
				throw new ArgumentNullException(studyInstanceUID);
			}
			if (string.IsNullOrEmpty(seriesInstanceUID))
			{
				throw new ArgumentNullException(seriesInstanceUID);
			}
			if (string.IsNullOrEmpty(sopIntanceUID))
			{
				throw new ArgumentNullException(sopIntanceUID);
			}

			if (this.BackupFolders == null || this.BackupFolders.Length == 0)
			{
				return true;
			}
			CheckPathSegments(studyInstanceUID, seriesInstanceUID, sopIntanceUID);
			// A folder without the file is skipped. An exception here escapes at once and leaves
			// the remaining folders untouched, unlike CopyBackupFolders, which collects failures.
			foreach (var folder in this.BackupFolders)
			{
				string seriesFolder = Path.Combine(folder, studyInstanceUID, seriesInstanceUID);
				string sourceFile = Path.Combine(seriesFolder, sopIntanceUID + ".dcm");

				if (File.Exists(sourceFile))
				{
					string deleteSeriesFolder = Path.Combine(folder, "Deleted", studyInstanceUID, seriesInstanceUID);
					if (!Directory.Exists(deleteSeriesFolder))
					{
						Directory.CreateDirectory(deleteSeriesFolder);
					}

					string deleteFile = Path.Combine(deleteSeriesFolder, sopIntanceUID + ".dcm");
					File.Copy(sourceFile, deleteFile, true);
					File.Delete(sourceFile);

					if (File.Exists(deleteFile) && !File.Exists(sourceFile))
					{
						this.DeleteNoneItemFolder(seriesFolder);
						string studyFolder = Path.Combine(folder, studyInstanceUID);
						this.DeleteNoneItemFolder(studyFolder);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Removes the folder only when it has no subfolders and no files; a non-empty folder is
		/// left as it is.
		/// </summary>
		private void DeleteNoneItemFolder(string folder)
		{
			string[] innerFolders = Directory.GetDirectories(folder, "*", SearchOption.TopDirectoryOnly);
			if (innerFolders == null || innerFolders.Length == 0)
			{
				string[] innerFiles = Directory.GetFiles(folder, "*", SearchOption.TopDirectoryOnly);
				if (innerFiles == null || innerFiles.Length == 0)
				{
					Directory.Delete(folder);
				}
			}
		}

		/// <summary>
		/// Null or empty segments are skipped, so callers check emptiness themselves. For example,
		/// ".." trims to "" and throws, "a/b" contains an invalid file-name character and throws,
		/// and "1.2.3" passes.
		/// </summary>
		private static void CheckPathSegments(params string[] segments)
		{
			foreach (var segment in segments)
			{
				if (string.IsNullOrEmpty(segment))
				{
					continue;
				}
				if (segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || segment.Trim('.').Length == 0)
				{
					throw new ArgumentException("Invalid path segment: " + segment);
				}
			}
		}

		/// <summary>
		/// <para>sourceFile -> .../{BackupFolder}/{StudyInstanceUID}/{SeriesInstanceUID}/{SOPInstanceUID}.dcm</para>
		/// </summary>
		public bool CopyBackupFolders(string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "")
		{
			if (string.IsNullOrEmpty(studyInstanceUID))
			{
				throw new ArgumentNullException(studyInstanceUID);
			}
			if (string.IsNullOrEmpty(seriesInstanceUID))
			{
				throw new ArgumentNullException(seriesInstanceUID);
			}
			if (string.IsNullOrEmpty(sopIntanceUID))
			{
				throw new ArgumentNullException(sopIntanceUID);
			}
			if (!File.Exists(sourceFile))
			{
				throw new FileNotFoundException(nameof(sourceFile));
			}

			if (this.BackupFolders == null || this.BackupFolders.Length == 0)
			{
				return true;
			}
			
			CheckPathSegments(studyInstanceUID, seriesInstanceUID, sopIntanceUID);

			var exs = new List<Exception>();
			// A failure in one backup folder is recorded and the loop goes on, so the other
			// folders still receive their copy.
			foreach (var folder in this.BackupFolders)
			{
				try
				{
					string seriesFolder = Path.Combine(folder, studyInstanceUID, seriesInstanceUID);
					if (!Directory.Exists(seriesFolder))
					{
						Directory.CreateDirectory(seriesFolder);
					}

					string destFile = Path.Combine(seriesFolder, sopIntanceUID + ".dcm");
					File.Copy(sourceFile, destFile, true);
				}
				catch (Exception ex)
				{
					exs.Add(ex);
					SaveBackupErrorFile(DateTime.Now.ToString("yyyyMMddHHmmss"), folder, sourceFile, studyInstanceUID, seriesInstanceUID, sopIntanceUID);
				}
			}

			// The method either returns true or throws with every collected failure.
			if (exs.Count > 0)
			{
				throw new BackupErrorException(exs.ToArray());
			}
			return true;
		}

		/// <summary>
		/// Writes MainFolder/BackupErrors/Save-{yyyyMMddHHmmss}-{sop}.err. Lines are appended, so a
		/// second failure for the same SOP within the same second adds to the same file. MainFile
		/// is the computed main path and is not checked for existence.
		/// </summary>
		private void SaveBackupErrorFile(string dateTime, string backupFolder, string sourceFile, string studyInstanceUID, string seriesInstanceUID, string sopIntanceUID)
		{
			var folder = Path.Combine(this.MainFolder, "BackupErrors");
			if (!Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			var fileName = "Save-" + dateTime + "-" + sopIntanceUID + ".err"; 
			var file = Path.Combine(folder, fileName);
			File.AppendAllText(file, ("BackupFolder=" + backupFolder) + Environment.NewLine);
			var mainFile = Path.Combine(MainFolder, studyInstanceUID, seriesInstanceUID, sopIntanceUID + ".dcm");
			File.AppendAllText(file, ("MainFile=" + mainFile) + Environment.NewLine);
			File.AppendAllText(file, ("TempFile=" + sourceFile) + Environment.NewLine);
		}
	}
}
