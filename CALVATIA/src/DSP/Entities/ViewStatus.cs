/*
 * Keeps a thread-safe map of Image objects keyed by string, with an Id, owning account and
 * timestamp. Only the public constructor creates the map; the protected one leaves Images null.
 */
using CALVATIA.DICOM3.Imaging;
using System;
using System.Collections.Concurrent;

namespace CALVATIA.DSP.Entities
{
    public class ViewStatus
    {
        protected ViewStatus()
        {
        }

        public ViewStatus(string id)
        {
            Id = id;
            Images = new ConcurrentDictionary<string, Image>();
        }

        public string Id { get; }

        public string Account { get; set; }

        public DateTime Timestamp { get; set; }

        public ConcurrentDictionary<string, Image> Images { get; }
    }
}
