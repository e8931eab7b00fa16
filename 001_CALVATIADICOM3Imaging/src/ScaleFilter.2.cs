using CALVATIA.DICOM3.IO;
using CALVATIA.DICOM3.Network.AssociationParameters.UserInformationItems;

namespace CALVATIA.DICOM3.Imaging
{
    public enum PseudoColor
    {
        Grayscale,
        HotIron,
        PET,
        HotMetalBlue,
        PET20Step
    }

    public enum ImageInterpolation
    {
        NearestNeighbor,
        Bilinear,
        Bicubic
    }
}
