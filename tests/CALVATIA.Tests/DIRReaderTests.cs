using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALVATIA.DICOM3;
using CALVATIA.DICOM3.IO;
using Xunit;

namespace CALVATIA.Tests
{
    public class DIRReaderTests
    {
        /// <summary>
        /// Two patients' studies under IMAGES, as a medium holds them.
        /// </summary>
        public static void MakeMedium(Dcmtk dcmtk)
        {
            Directory.CreateDirectory(dcmtk.Path_("IMAGES"));
            dcmtk.Dump("IMAGES/IM1", Dcmtk.Image(), "+te");
            dcmtk.Dump("IMAGES/IM2", Dcmtk.Image(sop: "1.2.3.4.5.2", instance: 10), "+te");
            dcmtk.Dump("IMAGES/IM3", Dcmtk.Image("ROE^JANE", "PID002", "1.2.9", "1.2.9.1", "1.2.9.1.1", 2), "+te");
        }

        [Fact]
        public void ReadsADicomdirIntoPatientsStudiesSeriesAndImages()
        {
            using (var dcmtk = new Dcmtk())
            {
                MakeMedium(dcmtk);
                Dcmtk.Run("dcmmkdir", "-I +r IMAGES", dcmtk.Folder);

                var dir = DIRReader.Read(dcmtk.Path_("DICOMDIR"));

                Assert.Equal(2, dir.Patients.Length);
                Assert.Equal(new[] { "1.2.3.4", "1.2.9" }, dir.Studies.Select(s => s.StudyInstanceUID).OrderBy(s => s));
                var study = dir.GetStudy("1.2.3.4");
                Assert.Equal("DOE^JOHN", study.DIRPatient.PatientName);
                Assert.Equal("2024/03/15", study.StudyDate);
                Assert.Equal(2u, study.NumberOfStudyRelatedInstances);
                Assert.Equal("OT", study.ModalitiesInStudy);
                var images = dir.GetImageFromSeries("1.2.3.4.5").ToArray();
                Assert.Equal(2, images.Length);
                Assert.All(images, i => Assert.Equal(1, i.NumberOfFrames));
                var image = dir.GetImage("1.2.3.4.5.2");
                Assert.Equal("IMAGES" + Path.DirectorySeparatorChar + "IM2", image.ReferencedFileID);
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dir.FilePath), image.ReferencedFileID)));
            }
        }

        [Fact]
        public void ReadRefusesWhatIsNoDicomdir()
        {
            using (var dcmtk = new Dcmtk())
            {
                var path = dcmtk.Path_("DICOMDIR");
                File.WriteAllText(path, "not a DICOM file");
                Assert.Throws<Exception>(() => DIRReader.Read(path));
                Assert.Null(DIRReader.Read(dcmtk.Path_("missing")));
            }
        }

        [Fact]
        public void ScansAFolderWithProgressAndPathsThatOpen()
        {
            using (var dcmtk = new Dcmtk())
            {
                MakeMedium(dcmtk);
                File.WriteAllText(dcmtk.Path_("README.TXT"), "no DICOM here");
                var steps = new List<Tuple<int, int, Exception>>();

                var root = dcmtk.Folder + Path.DirectorySeparatorChar;
                var dir = DIRReader.ReadFolder(root, true, (total, done, error) => steps.Add(Tuple.Create(total, done, error))).Result;

                Assert.Equal(4, steps.Count);
                Assert.All(steps, s => Assert.Equal(4, s.Item1));
                Assert.Equal(new[] { 1, 2, 3, 4 }, steps.Select(s => s.Item2).OrderBy(n => n));
                Assert.Equal(2, dir.Studies.Length);
                Assert.Equal("ROE^JANE", dir.GetStudy("1.2.9").DIRPatient.PatientName);
                Assert.Equal(2u, dir.GetSeries("1.2.3.4.5").NumberOfSeriesRelatedInstances);
                foreach (var image in dir.Images)
                {
                    Assert.False(Path.IsPathRooted(image.ReferencedFileID));
                    Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dir.FilePath), image.ReferencedFileID)));
                }
                Assert.Null(DIRReader.ReadFolder(dcmtk.Path_("IMAGES/none"), true, (a, b, c) => { }).Result);
            }
        }
    }
}
