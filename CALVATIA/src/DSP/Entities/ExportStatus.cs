/*
 * Snapshot of one export job's state, keyed by an Id fixed at construction, with owner, numeric
 * status, progress, current step text, running flag, target, name and update time. Only derived
 * types can call the protected constructor directly, and it leaves Id null.
 */
using CALVATIA.ServiceModel;
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;

namespace CALVATIA.DSP.Entities
{
    public class ExportStatus
    {
        protected ExportStatus() { }

        public ExportStatus(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }

        public int Status { get; set; }

        public string Account { get; set; }

        public Progress Progress { get; set; }

        public string Processing { get; set; }

        public bool Running { get; set; }

        public string Target { get; set; }

        public string Name { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
