/*
 * Plain progress counter for a job: a value between a minimum and a maximum, plus a stage page
 * position out of a stage page count.
 */
namespace CALVATIA.DSP.Entities
{
    public class Progress
    {
        public int StagePages { get; set; }

        public int StagePage { get; set; }

        public int Maximum { get; set; }

        public int Minimum { get; set; }

        public int Value { get; set; }

        public Progress()
        { }
    }
}
