/*
 * Snapshot of one send job, returned by DICOMStorage.Find and Request. It is keyed by an Id set at
 * construction and holds the owner, status, success and failure counts, progress, step text,
 * running flag, target and update time.
 */
using System;

namespace CALVATIA.DSP.Entities
{
    public class StorageStatus
    {
        protected StorageStatus()
        {
        }

        public StorageStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        public int SuccessCount { get; set; }

        public int FailedCount { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public string Target { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
