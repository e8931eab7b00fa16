/*
 * Carries the options of an export job: what to export, how to pack it, the owning account, an ISO
 * volume label and whether a viewer is attached.
 */
using CALVATIA.DSP;

namespace CALVATIA.DSP.Entities
{
    public class ExportRequest
    {
        public ExportRequest()
        {
        }

        public ExportType ExportType { get; set; }

        public PackType PackType { get; set; }

        public string Account { get; set; }

        public string IsoVolumeLabel { get; set; }

        public bool AttachViewer { get; set; }
    }
}
