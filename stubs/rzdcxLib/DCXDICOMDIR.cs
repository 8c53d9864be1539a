// Stand-in for the rzdcxLib DICOM toolkit's DICOMDIR writer; it hands the work to dcmtk's dcmmkdir.
using System;

namespace rzdcxLib
{
    public class DCXDICOMDIR
    {
        public void ScanAndCreate(string folder, APPLICATION_PROFILE profile, string fileSetId, bool update)
        {
            throw new NotImplementedException("issue 3: DICOMDIR");
        }
    }
}
