/*
 * Holds the immutable outcome of importing one file: a status and file name, plus an Instance or
 * an Exception depending on the constructor used, with the other left null.
 */
using CALVATIA.DSP.Entities;
using System;

namespace CALVATIA.DSP
{
	public class ImportResult
	{
		protected ImportResult() { }

		public ImportResult(ImportStatus status, string fileName)
		{
			this.Status = status;
			this.FileName = fileName;
		}

		public ImportResult(ImportStatus status, string fileName, Instance instance)
		{
			this.Instance = instance;
			this.Status = status;
			this.FileName = fileName;
		}


		public ImportResult(ImportStatus status, string fileName, Exception ex)
		{
			this.Exception = ex;
			this.Status = status;
			this.FileName = fileName;
		}


		public Instance Instance
		{
			get;
		}

		public ImportStatus Status
		{
			get;
		}

		public string FileName
		{
			get;
		}

		public Exception Exception
		{
			get;
		}
	}
}
